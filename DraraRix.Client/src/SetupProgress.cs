namespace DraraRix.Client;

/// <summary>One step of setup, carrying both its names — the machine's and the person's.</summary>
public sealed record SetupStep(string Key, string Title, string Detail, bool Done, string Route, string Template, IReadOnlyDictionary<string, string> Args);

/// <summary>
/// Trial window for setup: when it ends, and the whole days still remaining before that end.
/// </summary>
public sealed record SetupTrial(string EndsOn, int DaysLeft);

/// <summary>A class or a section — the choices to make inside a step.</summary>
public sealed record SetupClass(string Id, string Name);
/// <summary>
/// A section choice, named by its label and its medium of instruction.
/// </summary>
public sealed record SetupSection(string Label, string Medium);
