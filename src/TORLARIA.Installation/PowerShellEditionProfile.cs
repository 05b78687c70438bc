namespace TORLARIA.Runtime;

/// <summary>One PowerShell edition and its current-user profile script; a null path means the edition's profile cannot be located.</summary>
public sealed record PowerShellEditionProfile(string Edition, string? ProfilePath);
