/*
 * Appends setup events to a log file as JSON Lines, one serialized object per line holding a UTC
 * timestamp, level, message and optional percent. Every write is taken under one lock and flushed
 * at once, and the InstallProgress overload maps its fields straight onto the string overload.
 * TryWrite turns write failures into a false result, and disposal ignores I/O errors.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using TORLARIA.Installation;

namespace TORLARIA.Setup.UI.Services;

public sealed class SetupLog : IDisposable
{
    private readonly StreamWriter writer;
    private readonly object gate = new();

    public string Path { get; }

    public SetupLog(string? requestedPath, bool uninstall)
    {
        // Without a requested path, the file goes under local application data, and its name joins
        // the mode, the UTC start time and a GUID so runs get distinct files.
        var path = requestedPath ?? System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TORLARIA", "SetupLogs",
            $"{(uninstall ? "uninstall" : "setup")}-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.jsonl");
        Path = System.IO.Path.GetFullPath(path);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        // Append mode with FileShare.ReadWrite lets other handles keep using the file while this
        // one is open.
        writer = new StreamWriter(
            new FileStream(Path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite),
            new UTF8Encoding(false)) { AutoFlush = true };
    }

    public void Write(InstallProgress progress) => Write(progress.Level.ToString(), progress.Message, progress.Percent);

    public void Write(string level, string message, int? percent = null)
    {
        lock (gate)
        {
            // Each line seeks to the end first, because another handle sharing the file may have
            // extended it since the last write.
            writer.BaseStream.Seek(0, SeekOrigin.End);
            writer.WriteLine(JsonSerializer.Serialize(new
            {
                timestamp = DateTimeOffset.UtcNow, level, message, percent
            }));
        }
    }

    public bool TryWrite(string level, string message, int? percent = null)
    {
        try { Write(level, message, percent); return true; }
        catch (Exception) { return false; }
    }

    public void Dispose()
    {
        // Errors from closing the file are swallowed so that teardown never throws from these
        // cases.
        lock (gate)
            try { writer.Dispose(); } catch (IOException) { } catch (UnauthorizedAccessException) { } catch (ObjectDisposedException) { }
    }
}
