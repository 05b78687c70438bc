using System;
using System.IO;
using TORLARIA.Installation;

namespace TORLARIA.Setup.UI.Services;

/// <summary>Writes each persistent progress event to the required log before sending it to the user interface.</summary>
/// <remarks>Keeps the recovery record complete and prevents window latency from deciding what is recorded.</remarks>
internal sealed class RequiredLogProgress : IProgress<InstallProgress>
{
    private readonly SetupLog _log;
    private readonly IProgress<InstallProgress> _presentation;

    /// <summary>Initializes the required logging progress adapter.</summary>
    public RequiredLogProgress(SetupLog log, IProgress<InstallProgress> presentation)
    {
        _log = log;
        _presentation = presentation;
    }

    /// <summary>Records and then reports one progress event.</summary>
    public void Report(InstallProgress value)
    {
        try
        {
            _log.Write(value);
        }
        catch (Exception exception)
        {
            // Any logging failure, not only I/O, becomes an IOException naming the log path that
            // stops the caller; the original error stays as the inner exception.
            throw new IOException(
                $"Could not write the installation log '{_log.Path}'. Check available space and file permissions, or choose another log with /log. The operation has stopped.",
                exception);
        }

        // Reached only after the log write succeeds, so the interface never shows an event the log
        // lacks.
        _presentation.Report(value);
    }
}
