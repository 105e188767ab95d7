/*
 * Wraps a settings bank account and formats its branch, account and IBAN as display strings.
 */
using System.Linq;
using DraraRix.Client;

namespace DraraRix.Desktop.ViewModels
{
    public sealed record BankRow(SettingsBankAccount B)
    {
        /// <summary>
        /// Each part drops out when its field is null or empty, so a row with neither gives "".
        /// </summary>
        public string Where => (string.IsNullOrEmpty(B.BranchName) ? "" : " · " + B.BranchName) +
                               (string.IsNullOrEmpty(B.BranchCode) ? "" : $" ({B.BranchCode})");
        public string Account => B.AccountTitle + " · " + B.AccountNo;
        /// <summary>
        /// Splits the IBAN into groups of four with a shorter last group, so "ABCDEFGHIJ" becomes
        /// "ABCD EFGH IJ".
        /// </summary>
        public string Iban => string.IsNullOrEmpty(B.Iban) ? "" : string.Join(' ',
            B.Iban.Chunk(4).Select(c => new string(c)));
    }
}
