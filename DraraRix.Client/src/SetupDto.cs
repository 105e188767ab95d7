/*
 * Records for setup data: a page, a bank account to add, and a save result that carries a page.
 */
using System.Collections.Generic;

namespace DraraRix.Client;

public sealed record SetupPage(
    IReadOnlyList<SetupStep> Steps,
    int Done,
    SetupTrial Trial,
    IReadOnlyList<SetupClass> Classes,
    IReadOnlyList<SetupSection> Sections,
    SetupBank Bank);

/// <summary>
/// Branch name, branch code and IBAN may be left out and are then null.
/// </summary>
public sealed record NewSetupBank(
    string BankName,
    string AccountTitle,
    string AccountNo,
    string? BranchName = null,
    string? BranchCode = null,
    string? Iban = null);

public sealed record SetupSaved(string Id, string Message, string Template, IReadOnlyDictionary<string, string> Args, SetupPage Page);
