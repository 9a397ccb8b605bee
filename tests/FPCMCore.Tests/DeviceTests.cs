/*
 * Drives FpcmProgrammer and FpcmController directly against a StandInModule that starts with
 * firmware 1.0.15. The tests cover flashing with good and bad keys, tuning reads and writes with
 * EEPROM saves, telemetry snapshots, and a backup, flash and restore cycle through
 * SettingsPreservation. The constructor opens one programmer per test, and Dispose closes it
 * before ending the module. Controllers are built on the programmer's underlying port, so the
 * programmer must already be open when Controller() runs.
 */
using System.IO.Ports;

namespace FPCMCore.Tests;

/// <summary>The device jobs through the library, against the stand-in module.</summary>
public class DeviceTests : IDisposable
{
    private readonly StandInModule _module = new("1.0.15");
    /// <summary>
    /// Opened in the constructor and shared by every step of a test, including the controllers
    /// built on its port.
    /// </summary>
    private readonly FpcmProgrammer _programmer;

    public DeviceTests()
    {
        _programmer = new FpcmProgrammer(_module.PortPath);
        _programmer.Open();
    }

    public void Dispose()
    {
        _programmer.Dispose();
        _module.Dispose();
    }

    private FpcmController Controller()
    {
        // The controller uses the port the programmer has already opened, and Start is called
        // before the controller is handed out.
        var c = new FpcmController(_programmer.UnderlyingPort!);
        c.Start();
        return c;
    }

    [Fact]
    public void FlashFirmware_FromTheRunningApplicationInstallsTheNewVersion()
    {
        var progress = new List<int>();
        // The key callback ignores its argument and returns BootloaderSeedKey.Bytes; progress
        // values are collected into a list.
        Assert.True(_programmer.FlashFirmware(_module.Package("1.0.17"), new Progress<int>(progress.Add), _ => BootloaderSeedKey.Bytes));
        Assert.Equal("FPCM:1.0.17", StandInModule.Ask(_programmer, "ID?", "FPCM:"));
        // The serial parsed from the banner must still be the module's serial after the flash.
        Assert.Equal(StandInModule.Serial, FpcmProgrammer.ParseSerialFromBanner(_programmer.LastBanner));
    }

    [Fact]
    public void FlashFirmware_WithAnotherFirmwareKeyLeavesTheModuleInItsBootloader()
    {
        // This package is built with a different 32-byte firmware key. The flash result is
        // ignored; afterwards RUN must get an ERR reply while HELLO still gets a bootloader reply.
        var otherKey = Enumerable.Repeat((byte)7, 32).ToArray();
        _programmer.FlashFirmware(_module.Package("1.0.17", otherKey), null, _ => BootloaderSeedKey.Bytes);
        Assert.StartsWith("ERR", StandInModule.Ask(_programmer, "RUN", "ERR"));
        Assert.StartsWith("BL:3208", StandInModule.Ask(_programmer, "HELLO", "BL:"));
    }

    [Fact]
    public void FlashFirmware_WithAWrongDeviceKeyAbortsBeforeErase()
    {
        var log = new List<string>();
        _programmer.Log += log.Add;
        // A wrong 32-byte key from the callback must make FlashFirmware return false, with
        // "Authentication failed" logged and no ERASE command sent.
        Assert.False(_programmer.FlashFirmware(_module.Package("1.0.17"), null, _ => Enumerable.Repeat((byte)1, 32).ToArray()));
        Assert.Contains(log, l => l.Contains("Authentication failed"));
        Assert.DoesNotContain(log, l => l.StartsWith("> ERASE"));
        // The old application is still there to run.
        Assert.Equal("OK", StandInModule.Ask(_programmer, "RUN", "OK"));
        Assert.Equal("FPCM:1.0.15", StandInModule.Ask(_programmer, "ID?", "FPCM:"));
    }

    [Fact]
    public void Controller_ReadsWritesAndSavesTheTuningAfterAuthenticating()
    {
        using var c = Controller();
        // Before Authenticate, reads return null with LastReadError "needs_auth2", and writes are
        // refused.
        Assert.Null(c.ReadCalParams());
        Assert.Equal("needs_auth2", c.LastReadError);
        Assert.False(c.WriteCalScalar("KP", 1));

        Assert.True(c.Authenticate());
        var map = c.ReadFfMap()!;
        Assert.Equal(10, map.Cols);
        // Each value is shifted (axis +1, duty −5, pressure +2), so the read-back only matches if
        // the writes reached the module.
        var axis = map.MapAxisPsi.Select(a => a + 1).ToArray();
        var duty = map.Duty.Select(d => d - 5).ToArray();
        var des = c.ReadDesPressTable()!.Cells.Select(v => v + 2).ToArray();
        // The && chain short-circuits, so a failed write skips the EEPROM save that follows it.
        Assert.True(c.WriteFfMapAxis(axis) && c.WriteFfCurve(duty) && c.SaveFfToEeprom());
        Assert.True(c.WriteDesPressTable(des) && c.SaveDesPressToEeprom());
        Assert.True(c.WriteCalScalar("KP", 1.25f) && c.WriteCalScalar("NPUMPS", 3) && c.SaveCalToEeprom());

        var back = c.ReadFfMap()!;
        Assert.Equal(axis, back.MapAxisPsi);
        Assert.Equal(duty, back.Duty);
        Assert.Equal(des, c.ReadDesPressTable()!.Cells);
        var cal = c.ReadCalParams()!;
        Assert.Equal(1.25f, cal.Kp);
        Assert.Equal(3f, cal.NumPumps);
        // BasePressPsi is never written, so 58 is the value the module started with.
        Assert.Equal(58f, cal.BasePressPsi);

        // An out-of-range KP of 50, an unknown key and a 4-point curve where 10 are expected must
        // all be refused, and KP must stay at 1.25.
        Assert.False(c.WriteCalScalar("KP", 50));
        Assert.False(c.WriteCalScalar("NOSUCH", 1));
        Assert.False(c.WriteFfCurve(duty.Take(4).ToList()));
        Assert.Equal(1.25f, c.ReadCalParams()!.Kp);
    }

    [Fact]
    public void Controller_DeliversSnapshotsWithTheAdaptationTable()
    {
        using var c = Controller();
        var got = new TaskCompletionSource<TelemetrySnapshot>();
        c.SnapshotReceived += s => got.TrySetResult(s);
        // Waits up to 3 s for the first snapshot; Latest must then hold that same snapshot.
        Assert.True(got.Task.Wait(3000));
        var snap = got.Task.Result;
        Assert.Equal(10, snap.AdaptTableRowMajor.Length);
        Assert.Equal(0.5f, snap.KpLive);
        Assert.Equal(snap, c.Latest);
    }

    [Fact]
    public void BackupAndRestore_BringTheSettingsBackAfterAnUpdate()
    {
        TuningProfile backup;
        using (var c = Controller())
        {
            Assert.True(c.Authenticate());
            Assert.True(c.WriteCalScalar("KP", 2.5f) && c.WriteCalScalar("STAGEON", 75) && c.SaveCalToEeprom());
            // The profile is captured against the running 1.0.15, and the using block disposes the
            // controller before the flash.
            backup = SettingsPreservation.Capture(c, "1.0.15")!;
        }
        Assert.Equal(2.5f, backup.Kp);

        Assert.True(_programmer.FlashFirmware(_module.Package("1.0.17"), null, _ => BootloaderSeedKey.Bytes));

        using (var c = Controller())
        {
            Assert.True(c.Authenticate());
            // KP reads 0.5 here, the value that was there before it was written as 2.5.
            Assert.Equal(0.5f, c.ReadCalParams()!.Kp);   // the update reset the settings
            // The first restore against 1.0.17's capabilities writes the backup with no resets;
            // the second call finds nothing to write and reports NothingToDo.
            var report = SettingsPreservation.RestoreIfReset(c, backup, FirmwareCapabilities.For(new FirmwareVersionInfo(1, 0, 17)));
            Assert.Equal(SettingsPreservation.RestoreResult.Restored, report.Result);
            Assert.Empty(report.Resets);
            var cal = c.ReadCalParams()!;
            Assert.Equal(2.5f, cal.Kp);
            Assert.Equal(75f, cal.StageOnPct);
            Assert.Equal(SettingsPreservation.RestoreResult.NothingToDo, SettingsPreservation.RestoreIfReset(c, backup, FirmwareCapabilities.For(new FirmwareVersionInfo(1, 0, 17))).Result);
        }
    }
}
