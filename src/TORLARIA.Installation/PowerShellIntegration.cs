/*
 * Pairs an integration result with a rollback action and a held lock; Commit keeps the change,
 * while Dispose without a prior Commit undoes it, and both release the lock once.
 */
using System;
using System.Collections.Generic;

namespace TORLARIA.Installation;

public sealed record PowerShellIntegrationResult(
    bool Changed,
    IReadOnlyList<string> Diagnostics,
    PowerShellIntegrationStatus Status);

public sealed class PowerShellIntegrationChange : IDisposable
{
    private Action? rollback;
    private IDisposable? operationLock;

    internal PowerShellIntegrationChange(
        PowerShellIntegrationResult result,
        Action rollback,
        IDisposable operationLock)
    {
        Result = result;
        this.rollback = rollback;
        this.operationLock = operationLock;
    }

    public PowerShellIntegrationResult Result { get; }

    public void Commit()
    {
        // Clearing this makes a later Dispose a no-op.
        rollback = null;
        operationLock?.Dispose();
        operationLock = null;
    }

    public void Dispose()
    {
        try
        {
            // If rollback throws, finally still frees the lock and the exception propagates.
            rollback?.Invoke();
        }
        finally
        {
            rollback = null;
            operationLock?.Dispose();
            operationLock = null;
        }
    }
}
