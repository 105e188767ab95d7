/*
 * Immutable bank account details held as a positional record, so two instances with equal fields
 * compare equal.
 */
namespace DraraRix.Client;

public sealed record SetupBank(string Id, string BankName, string BranchName, string BranchCode, string AccountTitle, string AccountNo, string Iban);
