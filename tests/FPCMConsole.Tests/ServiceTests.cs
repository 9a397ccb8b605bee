/*
 * Runs ConnectionService, TelemetryService, TuningService and UpdateService together against a
 * StandInModule reached through its pseudo-terminal path, checking state, identity and
 * RecordingLog entries. Each test connects first. The other services are then handed
 * connection.Programmer, or the controller that telemetry creates, so they depend on that connect
 * having finished. Tests then check the module's state, the identity it reports and what was
 * written to RecordingLog.
 */
using FPCMConsole.Models;
using FPCMConsole.Services;
using FPCMCore;
using FPCMCore.Tests;

namespace FPCMConsole.Tests;

/// <summary>The console's services as the program joins them, against the stand-in module.</summary>
public class ServiceTests
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test starts with an empty log.
    /// </summary>
    private readonly RecordingLog _log = new();

    [Fact]
    public async Task Connect_StartsTheApplicationThroughTheBootloaderAndReadsTheIdentity()
    {
        using var module = new StandInModule("1.0.15");
        using var connection = new ConnectionService(_log);
        await connection.ConnectAsync(module.PortPath);

        Assert.Equal(ModuleSessionState.Application, connection.State);
        Assert.Equal(StandInModule.Serial, connection.DeviceSerial);
        Assert.Equal("1.0.15", connection.FirmwareVersion);
        Assert.True(connection.StayConnected);
        Assert.True(_log.Has("OK", "Connected"));

        connection.Disconnect();
        Assert.Equal(ModuleSessionState.Disconnected, connection.State);
        Assert.False(connection.IsOpen);
        Assert.Null(connection.FirmwareVersion);
    }

    [Fact]
    public async Task Connect_ToAModuleWithAnotherDeviceKeyStaysInTheBootloader()
    {
        var files = new TestFiles();
        var userrow = files.Path("userrow.hex");
        // The module is started with the device key of a freshly created provisioning, so the
        // connect cannot start the application and stays in the bootloader with a warning;
        // RunApplicationAsync then fails as well.
        File.WriteAllText(userrow, Provisioning.CreateNew().UserrowHex);
        using var module = new StandInModule("1.0.15", "--device-key " + userrow);
        using var connection = new ConnectionService(_log);
        await connection.ConnectAsync(module.PortPath);

        Assert.Equal(ModuleSessionState.Bootloader, connection.State);
        Assert.True(_log.Has("WARN", "could not start"));
        Assert.False(await connection.RunApplicationAsync());
        files.Dispose();
    }

    [Fact]
    public async Task Telemetry_DeliversSnapshotsAndTuningAuthUnlocksTheController()
    {
        using var module = new StandInModule("1.0.15");
        using var connection = new ConnectionService(_log);
        await connection.ConnectAsync(module.PortPath);
        using var telemetry = new TelemetryService();
        var got = new TaskCompletionSource<TelemetrySnapshot>();
        // TrySetResult ignores every snapshot after the first one that completes the task.
        telemetry.SnapshotReceived += s => got.TrySetResult(s);
        telemetry.Start(connection.Programmer!);

        Assert.True(got.Task.Wait(3000));
        Assert.NotNull(telemetry.LastSnapshotUtc);
        // ReadCalParams is only expected to return data after EnsureAuthAsync has authenticated
        // the controller.
        Assert.True(await new TuningService(_log).EnsureAuthAsync(telemetry.Controller!));
        Assert.True(telemetry.Controller!.IsAuthenticated);
        Assert.NotNull(telemetry.Controller.ReadCalParams());
    }

    [Fact]
    public async Task Update_FlashesThePackageRecordsItAndTheNextConnectReportsTheNewVersion()
    {
        using var module = new StandInModule("1.0.15");
        using var connection = new ConnectionService(_log);
        await connection.ConnectAsync(module.PortPath);
        var updates = new UpdateService(_log);

        // A missing package file fails without adding a History entry and logs an error containing
        // "not found".
        Assert.False(await updates.FlashLocalFpkAsync(connection.Programmer!, module.Files.Path("missing.fpk"), null));
        Assert.Empty(updates.History);
        Assert.True(_log.Has("ERR", "not found"));

        var package = module.Package("1.0.17");
        Assert.True(await updates.FlashLocalFpkAsync(connection.Programmer!, package, new Progress<int>()));
        var entry = Assert.Single(updates.History);
        Assert.Equal(Path.GetFileName(package), entry.VersionOrFile);
        Assert.True(entry.Success);
        // Exactly one "Update complete." detail line must be logged; the list is read under its
        // own lock.
        lock (_log.Entries) Assert.Single(_log.Entries, e => e == "DETAIL Update complete.");

        // Reconnecting reads the identity again, so the reported version must now be the flashed
        // 1.0.17.
        connection.Disconnect();
        await connection.ConnectAsync(module.PortPath);
        Assert.Equal(ModuleSessionState.Application, connection.State);
        Assert.Equal("1.0.17", connection.FirmwareVersion);
    }
}
