using System.Diagnostics;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Dalvidex.PcClient.Service;
using Dalvidex.PcClient.Shared;

namespace Dalvidex.PcClient.Tests;

/// <summary>
/// Sleep, shutdown and restart (which must never act on this Linux machine: each answers why it
/// can't), auto-sleep, the logs the POS collects, the update transfer, and the power and boot rules
/// around them.
/// </summary>
[Collection("Config")]
public sealed class PowerAndLogsTests
{
    /// <summary>
    /// These tests run on Linux, so every power action that gets past the rules fails with this.
    /// </summary>
    private const string NotWindows = "power control needs Windows";

    [Fact]
    public void SleepIsRefusedWhileABillIsOpenAndOtherwiseAnswersWhyItCannot()
    {
        using var h = new ServiceHarness();
        // Locked first, so the refusal below comes from the bill alone.
        h.FromPos("lock");
        h.FromPos("set-bill", new() { BillJson = """{"open":true}""", Sha256 = "b1" });

        Assert.Equal("bill_open", h.FromPos("sleep").Error);

        h.FromPos("set-bill", new() { BillJson = """{"open":false}""", Sha256 = "b2" });
        // With the bill closed, sleep gets as far as the power call.
        Assert.Equal("sleep failed: " + NotWindows, h.FromPos("sleep").Error);
    }

    [Fact]
    public void ShutdownAndRestartAreRefusedOnAnUnlockedPcFromThisPcOnly()
    {
        using var h = new ServiceHarness();
        h.FromPos("unlock");

        // From this PC, shutdown and restart need a locked PC. The POS may ask at any time.
        Assert.Equal("shutdown from this PC is allowed only while locked", h.Local("shutdown").Error);
        Assert.Equal("restart from this PC is allowed only while locked", h.Local("restart").Error);
        Assert.Equal("shutdown failed: " + NotWindows, h.FromPos("shutdown").Error);
        Assert.Equal("restart failed: " + NotWindows, h.FromPos("restart").Error);

        h.FromPos("lock");
        // Once locked, a restart from this PC passes the rule.
        Assert.Equal("restart failed: " + NotWindows, h.Local("restart").Error);
    }

    [Fact]
    public void SetSleepIsKeptAndEchoed()
    {
        using var h = new ServiceHarness();
        Assert.Equal(0, h.FromPos("ping").SleepAfterMinutes); // never, until the POS says otherwise

        Assert.Equal(20, h.FromPos("set-sleep", new() { SleepAfterMinutes = 20 }).SleepAfterMinutes);
        // A negative value counts as missing and leaves the stored 20.
        Assert.Equal("missing sleep_after_minutes", h.FromPos("set-sleep", new() { SleepAfterMinutes = -1 }).Error);
        Assert.Equal(20, SleepPref.AfterMinutes);
        Assert.Equal(0, h.FromPos("set-sleep", new() { SleepAfterMinutes = 0 }).SleepAfterMinutes);
    }

    [Fact]
    public void GetLogsHandsThePosTheRecentLogsAndSetupLog()
    {
        using var h = new ServiceHarness();
        // Written through a provider of its own, closed before get-logs reads the file.
        using (var provider = new FileLoggerProvider())
            provider.CreateLogger("Dalvidex.PcClient.Service.Probe").LogWarning("marker {Value}", 42);
        var trayLog = Path.Combine(FileLoggerProvider.LogDirectory, "tray.log");
        File.WriteAllText(trayLog, "old tray line");
        // Ten days old, beyond the three days asked for.
        File.SetLastWriteTime(trayLog, DateTime.Now.AddDays(-10));
        File.WriteAllText(Path.Combine(DeviceIdentity.ConfigDirectory, "setup.log"), "wizard: done");

        Assert.Equal("get-logs is accepted from the POS only", h.Local("get-logs").Error);
        var logs = h.FromPos("get-logs", new() { Days = 3 }).Logs!;

        var service = Assert.Single(logs, l => l.Name == $"service-{DateTime.Today:yyyy-MM-dd}.log");
        // The entry carries the level as WRN and the category's last segment only.
        Assert.Contains("WRN Probe: marker 42", service.Content);
        Assert.Equal("wizard: done", Assert.Single(logs, l => l.Name == "setup.log").Content);
        Assert.DoesNotContain(logs, l => l.Name == "tray.log"); // older than the days asked for
        // One entry holds the installed version.
        Assert.Contains(logs, l => l.Content == h.Get<Updater>().InstalledVersion);
    }

    [Fact]
    public void UpdateTransferChecksOffsetsAndChecksumAndAcceptsAWholeSetup()
    {
        using var h = new ServiceHarness();
        DeleteReceivedSetups();
        try
        {
            // 3000 random bytes, sent below as 1000 + 2000.
            var setup = RandomNumberGenerator.GetBytes(3000);
            var sha = Convert.ToHexString(SHA256.HashData(setup)).ToLowerInvariant();
            // A well-formed hex string of SHA-256 length that does not match the bytes.
            var wrongSha = new string('0', 64);
            PcRequestPayload Begin(string s) => new() { UpdateVersion = "99.0.0", UpdateSize = setup.Length, Sha256 = s };
            PcRequestPayload Chunk(long offset, int from, int to) =>
                new() { UpdateVersion = "99.0.0", UpdateOffset = offset, UpdateChunkBase64 = Convert.ToBase64String(setup[from..to]) };
            PcRequestPayload Commit(string s) => new() { UpdateVersion = "99.0.0", Sha256 = s };

            h.FromPos("set-image", new() { ImageBase64 = "" }); // pairs the POS: only it may send a setup
            Assert.Equal("not_pos", h.Local("update-begin", Begin(sha)).Error);

            // The package announced does not match its bytes: discarded at commit.
            Assert.Equal(0, h.FromPos("update-begin", Begin(wrongSha)).UpdateReceivedBytes);
            h.FromPos("update-chunk", Chunk(0, 0, setup.Length));
            Assert.Equal("checksum_mismatch", h.FromPos("update-commit", Commit(wrongSha)).Error);

            // Announced with another hash, the transfer starts over at 0.
            Assert.Equal(0, h.FromPos("update-begin", Begin(sha)).UpdateReceivedBytes);
            Assert.Equal(1000, h.FromPos("update-chunk", Chunk(0, 0, 1000)).UpdateReceivedBytes);
            // Offset 500 where 1000 is expected is refused and writes nothing.
            var mismatch = h.FromPos("update-chunk", Chunk(500, 500, 1500));
            Assert.Equal("offset_mismatch", mismatch.Error);
            Assert.Equal(1000, mismatch.UpdateReceivedBytes); // where the cashier resumes
            Assert.Equal(1000, h.FromPos("update-begin", Begin(sha)).UpdateReceivedBytes); // announced again: resumes
            Assert.Equal(3000, h.FromPos("update-chunk", Chunk(1000, 1000, 3000)).UpdateReceivedBytes);

            var done = h.FromPos("update-commit", Commit(sha));

            Assert.True(done.Ok);
            Assert.Equal(3000, done.UpdateReceivedBytes);
            // The committed setup is kept in the temp folder as BelmeRaSetup-<version>.exe.
            Assert.Equal(setup, File.ReadAllBytes(Path.Combine(Path.GetTempPath(), "BelmeRaSetup-99.0.0.exe")));
        }
        finally
        {
            DeleteReceivedSetups();
        }
    }

    [Fact]
    public async Task ShutdownDuringAnInstallWaitsAcrossTheServiceRestartForTheSetupToEnd()
    {
        using var h = new ServiceHarness();
        var state = h.Get<LockState>();
        h.FromPos("lock");
        Assert.False(SetupProcess.IsRunning());

        // A received setup that is still running, as far as the process list tells.
        var dir = Directory.CreateTempSubdirectory();
        var fakeSetup = Path.Combine(dir.FullName, "BelmeRaSetup-9.9.9.exe");
        // A copy of sleep under a setup's file name, so the process list shows a setup running.
        File.Copy("/bin/sleep", fakeSetup);
        using var running = Process.Start(fakeSetup, "60");
        using var loggers = LoggerFactory.Create(b => b.AddProvider(new FileLoggerProvider()));
        PowerAfterUpdate? restarted = null;
        try
        {
            Assert.True(SetupProcess.IsRunning());
            Assert.True(h.Get<Updater>().IsInstalling);
            Assert.True(h.FromPos("shutdown").Ok); // deferred, not attempted

            // The service that the install restarts: a new Updater, the same request file.
            restarted = new PowerAfterUpdate(new Updater(NullLogger<Updater>.Instance, state), state, loggers.CreateLogger<PowerAfterUpdate>());
            await restarted.StartAsync(default);
            // For 2.5 s, with the setup still running, no shutdown is tried.
            await Task.Delay(2500);
            Assert.DoesNotContain("shutdown after the update", ServiceLog());

            running.Kill();
            await running.WaitForExitAsync();
            // Once the setup exits, the deferred shutdown is tried within 8 s and fails here for
            // want of Windows.
            Assert.True(SpinWait.SpinUntil(() => ServiceLog().Contains("shutdown after the update failed: " + NotWindows), 8000));
        }
        finally
        {
            // Runs when an assertion failed before the kill above.
            if (!running.HasExited) running.Kill();
            if (restarted is not null) await restarted.StopAsync(default);
            dir.Delete(true);
        }
    }

    [Fact]
    public async Task ABootLocksAnUnlockedPcButAServiceRestartKeepsItsSession()
    {
        using var h = new ServiceHarness();
        var state = h.Get<LockState>();
        h.FromPos("unlock");

        // No boot on record yet: this start is the first of a boot.
        await new StartupGuard(state, NullLogger<StartupGuard>.Instance).StartAsync(default);
        Assert.True(state.IsLocked);

        h.FromPos("unlock");
        // A second start in the same boot keeps the session unlocked.
        await new StartupGuard(state, NullLogger<StartupGuard>.Instance).StartAsync(default);
        Assert.False(state.IsLocked);
    }

    private static string ServiceLog()
    {
        var path = Path.Combine(FileLoggerProvider.LogDirectory, $"service-{DateTime.Today:yyyy-MM-dd}.log");
        // The service may hold the file while writing; an empty answer lets the caller retry.
        try { return File.Exists(path) ? File.ReadAllText(path) : ""; }
        catch (IOException) { return ""; }
    }

    private static void DeleteReceivedSetups()
    {
        // The trailing * also removes files that only begin with the setup's name.
        foreach (var f in Directory.GetFiles(Path.GetTempPath(), "BelmeRaSetup-99.0.0.exe*")) File.Delete(f);
    }
}
