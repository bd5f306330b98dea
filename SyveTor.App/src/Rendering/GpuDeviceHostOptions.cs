/*
 * Configures a GPU device host: the starting VRAM budget, device options or a factory that builds
 * the device, the number of recovery attempts (default 3), and the initial retry delay (default
 * 150 ms). The event args report the outcome of a recovery.
 */
using System;
using SyveTor.Core.Config.Models;

namespace SyveTor.App.Rendering;

public sealed record GpuDeviceHostOptions
{
    public const int DefaultMaxRecoveryAttempts = 3;
    public static readonly TimeSpan DefaultInitialRetryDelay = TimeSpan.FromMilliseconds(150);

    public int InitialVramBudgetMb { get; init; } = GlobalConfig.DefaultVramBudgetMb;

    public D3D11DeviceOptions DeviceOptions { get; init; }

    public Func<D3D11Device> DeviceFactory { get; init; }

    public int MaxRecoveryAttempts { get; init; } = DefaultMaxRecoveryAttempts;

    public TimeSpan InitialRetryDelay { get; init; } = DefaultInitialRetryDelay;
}

/// <summary>
/// Carries whether recovery succeeded, the running counts, the device generation, the adapter and
/// any error. All values are fixed at construction.
/// </summary>
public sealed class GpuDeviceRecoveryEventArgs : EventArgs
{
    public GpuDeviceRecoveryEventArgs(
        bool succeeded,
        int recoveryCount,
        long deviceGeneration,
        int recoveredTargetCount,
        int attemptsUsed,
        GraphicsAdapterInfo adapterInfo,
        Exception error = null)
    {
        Succeeded = succeeded;
        RecoveryCount = recoveryCount;
        DeviceGeneration = deviceGeneration;
        RecoveredTargetCount = recoveredTargetCount;
        AttemptsUsed = attemptsUsed;
        AdapterInfo = adapterInfo;
        Error = error;
    }

    public bool Succeeded { get; }

    public int RecoveryCount { get; }

    public long DeviceGeneration { get; }

    public int RecoveredTargetCount { get; }

    public int AttemptsUsed { get; }

    public GraphicsAdapterInfo AdapterInfo { get; }

    public Exception Error { get; }
}
