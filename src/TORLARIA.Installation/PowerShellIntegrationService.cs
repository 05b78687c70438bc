/*
 * Keeps a marker-delimited block in each PowerShell profile that imports the module only if its
 * file exists. Profiles come from an injected resolver or from the Documents folder. Each profile
 * is decoded by its byte order mark, edited as text, and written back in the same encoding through
 * a temporary file that replaces it. Enable, Disable and BeginDisable each run under an exclusive
 * lock file; BeginDisable passes the lock and the original bytes to the returned change so the
 * caller can roll back later. Status reads every profile again.
 */
using System.Text;
using TORLARIA.Runtime;

namespace TORLARIA.Installation;

public sealed record PowerShellEditionStatus(string Edition, string? ProfilePath, bool Enabled);

public sealed record PowerShellIntegrationStatus(IReadOnlyList<PowerShellEditionStatus> Editions);

/// <summary>Adds or removes a guarded loader block for the TORLARIA module in each edition's current-user profile.</summary>
public sealed class PowerShellIntegrationService(InstallationEnvironment env)
{
    private const string BeginMarker = "# >>> TORLARIA PowerShell Integration >>>";
    private const string EndMarker = "# <<< TORLARIA PowerShell Integration <<<";
    /// <summary>
    /// No preamble is emitted, and invalid bytes throw. That throw is what makes Decode fall back
    /// to Latin-1 for profiles that are not UTF-8.
    /// </summary>
    private static readonly Encoding Utf8 = new UTF8Encoding(false, true);

    public PowerShellIntegrationStatus Status(string modulePath)
    {
        // An edition whose profile cannot be located, or whose file does not exist, reports
        // Enabled as false.
        return new(Profiles().Select(profile => new PowerShellEditionStatus(
            profile.Edition,
            profile.ProfilePath,
            profile.ProfilePath is { } path && File.Exists(path) && Holds(Decode(File.ReadAllBytes(path)).Text, modulePath))).ToList());
    }

    public PowerShellIntegrationResult Enable(string modulePath, bool requireModule)
    {
        using (Lock())
        {
            return Apply(modulePath, requireModule, true, null);
        }
    }

    public PowerShellIntegrationResult Disable(string modulePath, bool requireModule)
    {
        using (Lock())
        {
            return Apply(modulePath, requireModule, false, null);
        }
    }

    public PowerShellIntegrationChange BeginDisable(string modulePath, bool requireModule)
    {
        // On success the lock belongs to the returned change and is released only when the caller
        // disposes it.
        IDisposable operationLock = Lock();
        var originals = new List<(string Path, byte[] Bytes)>();
        // Rollback writes back the saved bytes of each profile Apply changed, in the order they
        // were changed.
        Action rollback = () =>
        {
            foreach (var (path, bytes) in originals)
            {
                Write(path, bytes);
            }
        };
        try
        {
            // Apply records a profile's original bytes just before overwriting it, so only changed
            // profiles end up in the rollback list.
            return new PowerShellIntegrationChange(Apply(modulePath, requireModule, false, originals), rollback, operationLock);
        }
        catch
        {
            // On failure, the profiles already written are restored before the lock is released,
            // and the finally releases the lock even if restoring throws.
            try
            {
                rollback();
            }
            finally
            {
                operationLock.Dispose();
            }
            throw;
        }
    }

    private PowerShellIntegrationResult Apply(string modulePath, bool requireModule, bool enable, List<(string Path, byte[] Bytes)>? originals)
    {
        // The module's presence is checked once, before any profile is touched.
        bool moduleExists = File.Exists(modulePath);
        if (requireModule && !moduleExists)
        {
            throw new FileNotFoundException("The TORLARIA PowerShell module was not found.", modulePath);
        }
        var diagnostics = new List<string>();
        if (enable && !moduleExists)
        {
            diagnostics.Add($"The TORLARIA PowerShell module does not exist yet ({modulePath}); the profile loader skips it until it does.");
        }
        bool changed = false;
        foreach (PowerShellEditionProfile profile in Profiles())
        {
            if (profile.ProfilePath is not { } path)
            {
                diagnostics.Add($"The {profile.Edition} profile cannot be located; its TORLARIA loader was not {(enable ? "added" : "removed")}.");
                continue;
            }
            // Removing from a profile that does not exist is a no-op, so Disable never creates an
            // empty profile.
            if (!enable && !File.Exists(path))
            {
                continue;
            }
            // A new profile starts with a UTF-8 byte order mark so Windows PowerShell reads a non-ASCII path correctly.
            byte[] bytes = File.Exists(path) ? File.ReadAllBytes(path) : Encoding.UTF8.Preamble.ToArray();
            var (text, encoding) = Decode(bytes);
            // A profile read as Latin-1 keeps its bytes, so it cannot hold a module path with characters beyond that code page.
            if (enable && encoding == Encoding.Latin1 && Loader(modulePath).Any(c => c > '\u00FF'))
            {
                diagnostics.Add($"The {profile.Edition} profile is not saved as UTF-8 and cannot name the module path ({modulePath}); its TORLARIA loader was not added.");
                continue;
            }
            // Disable removes only the blocks for this module path. Enable leaves a profile that
            // already holds this path's block alone; otherwise it strips every marker block,
            // including one for an older path, and appends a single block for the new path.
            string updated = !enable ? Remove(text, modulePath) : Holds(text, modulePath) ? text : Append(Remove(text, null), modulePath);
            // An existing profile without that mark gets one too, once its loader names a non-ASCII path.
            if (enable && encoding == Utf8 && !text.StartsWith('\uFEFF') && !Ascii.IsValid(Loader(modulePath)))
            {
                updated = "\uFEFF" + updated;
            }
            // An unchanged profile is neither written nor added to the rollback list.
            if (updated == text)
            {
                continue;
            }
            // The original bytes are saved before the write, so a failure inside Write still
            // leaves this profile in the rollback list.
            originals?.Add((path, bytes));
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            Write(path, encoding.GetBytes(updated));
            changed = true;
        }
        // The result's status is read back from disk, not inferred from what this loop wrote.
        return new PowerShellIntegrationResult(changed, diagnostics, Status(modulePath));
    }

    private IReadOnlyList<PowerShellEditionProfile> Profiles()
    {
        if (env.PowerShellProfileResolver is { } resolver)
        {
            return resolver();
        }
        // GetFolderPath returns an empty string when the Documents folder cannot be resolved, and
        // Profile then gives a null path for both editions.
        string documents = env.IsIsolated
            ? Path.Combine(env.IsolatedRoot!, "Documents")
            : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        string? Profile(string folder) => documents.Length == 0 ? null : Path.Combine(documents, folder, "Microsoft.PowerShell_profile.ps1");
        return [new("Windows PowerShell", Profile("WindowsPowerShell")), new("PowerShell 7", Profile("PowerShell"))];
    }

    private IDisposable Lock()
    {
        Directory.CreateDirectory(env.SettingsRoot);
        try
        {
            // FileShare.None makes a second opener fail with IOException while this stream is
            // open, and DeleteOnClose removes the lock file when the stream is disposed.
            return new FileStream(Path.Combine(env.SettingsRoot, "powershell-integration.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
        }
        catch (IOException ex)
        {
            throw new IOException("Another TORLARIA setup operation is changing PowerShell profiles.", ex);
        }
    }

    private static string Loader(string modulePath)
    {
        // Callers join the module path with either separator; single-quoted PowerShell strings also end at typographic quotes, each quote is doubled.
        string quoted = "'" + string.Concat(Path.GetFullPath(modulePath).Select(c => "'\u2018\u2019\u201A\u201B".Contains(c) ? $"{c}{c}" : c.ToString())) + "'";
        // The doubled braces put literal braces into the script. For example, the path
        // C:\Tools\O'Neil\m.psm1 is written as 'C:\Tools\O''Neil\m.psm1' in both the Test-Path and
        // the Import-Module call.
        return $"if (Test-Path -LiteralPath {quoted}) {{ Import-Module -Name {quoted} }}";
    }

    /// <summary>
    /// Holds is true when removing this path's blocks would change the text.
    /// </summary>
    private static bool Holds(string text, string modulePath) => Remove(text, modulePath) != text;

    // Appending to a profile without a final newline adds one before the block and none after it, so removal restores the original.
    private static string Append(string text, string modulePath)
    {
        string block = BeginMarker + "\r\n" + Loader(modulePath) + "\r\n" + EndMarker;
        // Examples: "a\r\n" becomes "a\r\n" + block + "\r\n", and "a" becomes "a\r\n" + block. A
        // new profile that holds only the byte order mark counts as empty.
        return text.Length == 0 || text == "\uFEFF" || text.EndsWith('\n') ? text + block + "\r\n" : text + "\r\n" + block;
    }

    // Removes the loader blocks for modulePath, or every loader block when modulePath is null.
    private static string Remove(string text, string? modulePath)
    {
        // Each pass finds the next begin marker and the first end marker after it; a begin marker
        // with no end marker after it stops the loop.
        int from = 0;
        while (text.IndexOf(BeginMarker, from, StringComparison.Ordinal) is var start and >= 0
            && text.IndexOf(EndMarker, start, StringComparison.Ordinal) is var end and >= 0)
        {
            end += EndMarker.Length;
            // The line break after the block is removed with it. When the block ends the text, the
            // break before it is removed instead, which undoes the second form of Append: "a\r\n"
            // + block shrinks back to "a".
            if (text.AsSpan(end).StartsWith("\r\n"))
            {
                end += 2;
            }
            else if (text.AsSpan(end).StartsWith("\n"))
            {
                end++;
            }
            else if (end == text.Length)
            {
                start -= text.AsSpan(0, start).EndsWith("\r\n") ? 2 : text.AsSpan(0, start).EndsWith("\n") ? 1 : 0;
            }
            // A block is removed only if it contains the exact loader text for this path; any
            // other block is skipped by moving the search past its end.
            if (modulePath is null || text[start..end].Contains(Loader(modulePath)))
            {
                text = text[..start] + text[end..];
                // The search resumes at the cut point, so a block that directly follows a removed
                // one is checked too.
                from = start;
            }
            else
            {
                from = end;
            }
        }
        return text;
    }

    // Decoding keeps the byte order mark as a character, so re-encoding the untouched text gives back the same bytes.
    private static (string Text, Encoding Encoding) Decode(byte[] bytes)
    {
        // FF FE selects UTF-16 little endian and FE FF selects big endian. Everything else,
        // including UTF-8 with or without its EF BB BF mark, is tried as strict UTF-8.
        Encoding encoding = bytes is [0xFF, 0xFE, ..] ? Encoding.Unicode : bytes is [0xFE, 0xFF, ..] ? Encoding.BigEndianUnicode : Utf8;
        try
        {
            return (encoding.GetString(bytes), encoding);
        }
        catch (DecoderFallbackException)
        {
            // Latin-1 maps every byte to one character and back, so this fallback cannot fail and
            // re-encoding restores the same bytes.
            return (Encoding.Latin1.GetString(bytes), Encoding.Latin1);
        }
    }

    private static void Write(string path, byte[] bytes)
    {
        // The bytes are flushed to disk in a sibling temporary file before it replaces the
        // profile, so a crash leaves either the old or the new content, never a partial file.
        string temp = path + ".tmp";
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(bytes);
            stream.Flush(true);
        }
        File.Move(temp, path, true);
    }
}
