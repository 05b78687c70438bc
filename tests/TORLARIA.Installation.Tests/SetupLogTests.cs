/*
 * Tests SetupLog, a JSON-lines log with one object per event holding level, message and percent.
 * It also covers appending from a second instance on the same file. RequiredLogProgress is tested
 * to show that a failed log write stops the report before it reaches the wrapped progress.
 */
using System.Text.Json;
using TORLARIA.Setup.UI.Services;
using Xunit;

namespace TORLARIA.Installation.Tests;

public sealed class SetupLogTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "torlaria-log-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void WritesOneJsonLinePerEvent()
    {
        var path = Path.Combine(root, "logs", "setup.jsonl");
        using (var log = new SetupLog(path, false))
        {
            // The progress overload takes percent and level from InstallProgress. The string
            // overload on the next line gives no percent, which is written as JSON null.
            log.Write(new InstallProgress(40, "Copying application files", ProgressLevel.Info));
            log.Write("Warning", "Preserved modified file: notes.txt");
        }

        var lines = File.ReadAllLines(path).Select(line => JsonDocument.Parse(line).RootElement).ToList();
        Assert.Equal(2, lines.Count);
        Assert.Equal("Info", lines[0].GetProperty("level").GetString());
        Assert.Equal("Copying application files", lines[0].GetProperty("message").GetString());
        Assert.Equal(40, lines[0].GetProperty("percent").GetInt32());
        Assert.Equal("Warning", lines[1].GetProperty("level").GetString());
        Assert.Equal(JsonValueKind.Null, lines[1].GetProperty("percent").ValueKind);
    }

    [Fact]
    public void AnElevatedChildAppendingToTheSameLogKeepsItsLines()
    {
        var path = Path.Combine(root, "shared.jsonl");
        using var parent = new SetupLog(path, false);
        parent.Write("Info", "Requesting administrator permission");
        // Both instances hold the file open at once, as an elevated child does while its parent
        // waits. Lines from both must stay in the order they were written.
        using (var child = new SetupLog(path, false))
        {
            child.Write("Info", "child 1");
            child.Write("Success", "child 2", 100);
        }

        parent.Write("Info", "The administrator setup process ended with exit code 0.");

        var messages = ReadShared(path).Select(line => JsonDocument.Parse(line).RootElement.GetProperty("message").GetString());
        Assert.Equal(["Requesting administrator permission", "child 1", "child 2", "The administrator setup process ended with exit code 0."], messages);
    }

    [Fact]
    public void AFailingLogWriteStopsTheOperationWithoutReportingIt()
    {
        var log = new SetupLog(Path.Combine(root, "gone.jsonl"), false);
        // A disposed log makes the next write fail.
        log.Dispose();
        var reported = false;
        // The Recorder flags whether the wrapped progress ran. It must not, because the log write
        // comes first and throws.
        var progress = new RequiredLogProgress(log, new Recorder(_ => reported = true));

        var error = Assert.Throws<IOException>(() => progress.Report(new InstallProgress(5, "Copying", ProgressLevel.Info)));

        // The message names the /log option and the log path, and the original failure is kept as
        // the inner exception.
        Assert.Contains("/log", error.Message);
        Assert.Contains(log.Path, error.Message);
        Assert.NotNull(error.InnerException);
        Assert.False(reported);
    }

    private static string[] ReadShared(string path)
    {
        // FileShare.ReadWrite lets this read open the file while the parent log still holds it
        // open for writing.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(stream);
        // Splitting on LF and dropping empty entries keeps the final newline from adding a blank
        // line.
        return reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
    }

    private sealed class Recorder(Action<InstallProgress> report) : IProgress<InstallProgress>
    {
        public void Report(InstallProgress value) => report(value);
    }
}
