namespace TORLARIA.Setup.UI.ViewModels;

/// <summary>One line of the progress list: its text and the progress level it was reported with.</summary>
public sealed record LogEntry(string Text, string Level);
