using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;

namespace Dalvidex.PcClient.Service;

/// <summary>
/// Receives a setup the cashier pushes to this PC in chunks, checks its size and
/// sha256, and runs it silently once the PC is idle: not in a setup hold, and
/// either unclaimed or locked. Nothing is downloaded here; the cashier sends it.
/// Setups are limited to 512 MB.
/// </summary>
public sealed class Updater
{
    private const long MaxSetupBytes = 512L * 1024 * 1024;

    private readonly ILogger<Updater> _log;
    private readonly LockState _state;
    private readonly Version _installedVersion;

    // All pending state lives under _pendingGate: the re-check, the launch and a
    // Begin that asks about the queued setup all read it.
    private readonly object _pendingGate = new();
    private string? _pendingSetupPath;
    private Version? _pendingVersion;
    private string? _pendingSha256;
    private bool _toldWaiting;

    // The transfer in flight. One cashier talks to this PC at a time.
    private readonly object _incomingGate = new();
    private Version? _incomingVersion;
    private string? _incomingSha256;
    private long _incomingSize;

    /// <summary>Ticks of the last announce or chunk that arrived.</summary>
    private long _lastChunkAtTicks;

    /// <summary>Ticks of the last setup launch.</summary>
    private long _launchedAtTicks;

    private static readonly TimeSpan ReceivingGrace = TimeSpan.FromMinutes(2);

    public Updater(ILogger<Updater> log, LockState state)
    {
        _log = log;
        _state = state;
        _installedVersion = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version
            ?? System.Reflection.Assembly.GetExecutingAssembly().GetName().Version
            ?? new Version(0, 0, 0, 0);

        // Locking the PC is what lets a queued setup run.
        _state.Changed += (_, snapshot) =>
        {
            if (snapshot.Locked)
            {
                // Run off the thread raising Changed, since the check may go on to launch the
                // setup.
                _ = Task.Run(InstallPendingIfIdle);
            }
        };

        _log.LogInformation("updater ready — installed {Version}, updates arrive from the cashier", _installedVersion);
    }

    public string InstalledVersion =>
        $"{_installedVersion.Major}.{_installedVersion.Minor}.{_installedVersion.Build}";

    /// <summary>
    /// True while an announce or chunk arrived within the last two minutes.
    /// </summary>
    public bool IsReceiving => DateTime.UtcNow.Ticks - Interlocked.Read(ref _lastChunkAtTicks) < ReceivingGrace.Ticks;

    /// <summary>
    /// True while a queued setup is due on this idle PC, a setup was launched
    /// within the last 30 seconds, or a setup process is still running.
    /// </summary>
    public bool IsInstalling =>
        InstallIsDue || DateTime.UtcNow.Ticks - Interlocked.Read(ref _launchedAtTicks) < LaunchGrace.Ticks || SetupProcess.IsRunning();

    private static readonly TimeSpan LaunchGrace = TimeSpan.FromSeconds(30);

    private bool InstallIsDue
    {
        get
        {
            lock (_pendingGate) return _pendingSetupPath != null && PcIsIdle();
        }
    }

    private static string IncomingPath(Version version) =>
        Path.Combine(Path.GetTempPath(), $"BelmeRaSetup-{version}.exe.part");

    private static string SetupPath(Version version) =>
        Path.Combine(Path.GetTempPath(), $"BelmeRaSetup-{version}.exe");

    // --- Receiving (pushed by the cashier) ---

    /// <summary>
    /// Announces a transfer. The same package announced again resumes with the
    /// byte count already on disk; one for the setup already queued is accepted
    /// as complete so it is not sent again.
    /// </summary>
    public UpdateTransferResult Begin(string? rawVersion, long size, string? sha256)
    {
        var version = ParseVersion(rawVersion);
        if (version == null) return UpdateTransferResult.Refused("bad_version", 0);
        // Version compares component by component, and an absent part sorts below zero. An
        // announced 8.6.34 (three parts) is therefore not newer than an installed 8.6.34.0.
        if (version <= _installedVersion) return UpdateTransferResult.Refused("not_newer", 0);
        if (size <= 0 || size > MaxSetupBytes) return UpdateTransferResult.Refused("bad_size", 0);
        if (string.IsNullOrWhiteSpace(sha256)) return UpdateTransferResult.Refused("missing_sha256", 0);

        // Normalised to lowercase so the == comparisons here and in Commit match the lowercase hex
        // from Sha256File.
        sha256 = sha256.Trim().ToLowerInvariant();

        // This check runs before _incomingGate is taken. Reporting the full size lets the cashier
        // go straight to Commit for a setup that is already queued.
        if (IsAlreadyPending(version, sha256))
        {
            return UpdateTransferResult.Accepted(size);
        }

        lock (_incomingGate)
        {
            MarkReceiving();
            var partPath = IncomingPath(version);
            // Resuming needs version, sha256 and size all unchanged plus the part file. Any
            // difference discards the old part and restarts at zero.
            var resuming = _incomingVersion == version
                && _incomingSha256 == sha256
                && _incomingSize == size
                && File.Exists(partPath);
            if (resuming)
            {
                var onDisk = new FileInfo(partPath).Length;
                // More on disk than offered can't belong to this package: start
                // it from zero instead.
                if (onDisk <= size) return UpdateTransferResult.Accepted(onDisk);
            }

            DiscardIncoming();
            // Creates or truncates the part file so AppendChunk finds it and the first chunk must
            // come at offset 0.
            File.WriteAllBytes(partPath, Array.Empty<byte>());
            _incomingVersion = version;
            _incomingSha256 = sha256;
            _incomingSize = size;
            _log.LogInformation("receiving update {Version} ({Bytes} bytes) from the cashier", version, size);
            return UpdateTransferResult.Accepted(0);
        }
    }

    /// <summary>
    /// Appends one chunk. The offset has to match the bytes on disk; a mismatch
    /// is refused with the current length so the cashier can continue from there.
    /// </summary>
    public UpdateTransferResult AppendChunk(string? rawVersion, long offset, string? chunkBase64)
    {
        var version = ParseVersion(rawVersion);
        if (string.IsNullOrEmpty(chunkBase64)) return UpdateTransferResult.Refused("missing_chunk", 0);

        lock (_incomingGate)
        {
            if (version == null || version != _incomingVersion)
            {
                return UpdateTransferResult.Refused("no_transfer", 0);
            }

            var partPath = IncomingPath(version);
            if (!File.Exists(partPath))
            {
                return UpdateTransferResult.Refused("no_transfer", 0);
            }

            using var stream = new FileStream(partPath, FileMode.Open, FileAccess.Write, FileShare.Read);
            // With 1,048,576 bytes on disk, a chunk at offset 0 is refused and 1,048,576 is
            // returned as the place to continue.
            if (offset != stream.Length)
            {
                return UpdateTransferResult.Refused("offset_mismatch", stream.Length);
            }

            var bytes = Convert.FromBase64String(chunkBase64);
            // With size 100 and 90 bytes on disk, a 20-byte chunk is refused and 90 is returned.
            if (stream.Length + bytes.Length > _incomingSize)
            {
                return UpdateTransferResult.Refused("too_large", stream.Length);
            }

            // FileMode.Open leaves the position at 0. Without this seek the chunk would overwrite
            // the start of the file instead of appending.
            stream.Seek(0, SeekOrigin.End);
            stream.Write(bytes, 0, bytes.Length);
            MarkReceiving();
            return UpdateTransferResult.Accepted(stream.Length);
        }
    }

    /// <summary>
    /// Closes the transfer: size and sha256 both have to check out, then the
    /// setup is queued for install. A file that fails the checksum is discarded.
    /// </summary>
    public UpdateTransferResult Commit(string? rawVersion, string? sha256)
    {
        var version = ParseVersion(rawVersion);
        if (version == null) return UpdateTransferResult.Refused("bad_version", 0);
        // A null sha256 becomes "", which matches neither a pending nor an incoming checksum.
        var sha = (sha256 ?? "").Trim().ToLowerInvariant();

        if (IsAlreadyPending(version, sha))
        {
            InstallPendingIfIdle();
            return UpdateTransferResult.Accepted(0);
        }

        string setupPath;
        lock (_incomingGate)
        {
            if (version != _incomingVersion || sha != _incomingSha256)
            {
                return UpdateTransferResult.Refused("no_transfer", 0);
            }

            var partPath = IncomingPath(version);
            if (!File.Exists(partPath))
            {
                return UpdateTransferResult.Refused("no_transfer", 0);
            }

            // The size check comes before hashing, so an unfinished file is never hashed. The
            // length returned tells the cashier where to continue.
            var size = new FileInfo(partPath).Length;
            if (size != _incomingSize)
            {
                return UpdateTransferResult.Refused("incomplete", size);
            }

            // Hashing runs under _incomingGate, so announces and chunks wait until up to 512 MB
            // has been read.
            var actual = Sha256File(partPath);
            if (!string.Equals(actual, sha, StringComparison.OrdinalIgnoreCase))
            {
                _log.LogWarning("update {Version} failed checksum verification (got {Got}, expected {Expected}) — discarding",
                    version, actual[..8], sha[..Math.Min(8, sha.Length)]);
                DiscardIncoming();
                return UpdateTransferResult.Refused("checksum_mismatch", 0);
            }

            setupPath = SetupPath(version);
            // Dropping ".part" marks the file as complete. An earlier copy of the same version is
            // replaced.
            File.Move(partPath, setupPath, overwrite: true);
            _incomingVersion = null;
            _incomingSha256 = null;
            _incomingSize = 0;
        }

        _log.LogInformation("update {Version} received and verified ({Path})", version, setupPath);
        // Runs outside _incomingGate. QueueInstall replaces any setup queued earlier and resets
        // _toldWaiting so the new one logs once.
        QueueInstall(setupPath, version, sha);
        return UpdateTransferResult.Accepted(new FileInfo(setupPath).Length);
    }

    private void MarkReceiving() => Interlocked.Exchange(ref _lastChunkAtTicks, DateTime.UtcNow.Ticks);

    /// <summary>
    /// Callers hold _incomingGate. A failed delete is ignored and the fields are cleared anyway.
    /// </summary>
    private void DiscardIncoming()
    {
        if (_incomingVersion is { } version)
        {
            try { File.Delete(IncomingPath(version)); } catch { }
        }
        _incomingVersion = null;
        _incomingSha256 = null;
        _incomingSize = 0;
    }

    private bool IsAlreadyPending(Version version, string sha256)
    {
        lock (_pendingGate)
        {
            return _pendingSetupPath != null && _pendingVersion == version
                && _pendingSha256 == sha256 && File.Exists(_pendingSetupPath);
        }
    }

    private void QueueInstall(string setupPath, Version version, string sha256)
    {
        lock (_pendingGate)
        {
            _pendingSetupPath = setupPath;
            _pendingVersion = version;
            _pendingSha256 = sha256;
            _toldWaiting = false;
        }
        InstallPendingIfIdle();
    }

    /// <summary>
    /// Idle means no setup hold, and either no one has claimed the PC or it is locked.
    /// </summary>
    private bool PcIsIdle() => !_state.InSetupHold && (!_state.IsClaimed || _state.IsLocked);

    private void InstallPendingIfIdle()
    {
        string setupPath;
        // Pending state is cleared and the launch time stamped under the same lock. A lock event
        // and a QueueInstall racing here can then launch only once, and IsInstalling stays true
        // until the process shows up.
        lock (_pendingGate)
        {
            if (_pendingSetupPath == null) return;
            if (!PcIsIdle())
            {
                if (!_toldWaiting)
                {
                    _log.LogInformation("update {Version} ready — installing once this PC is locked", _pendingVersion);
                }
                _toldWaiting = true;
                return;
            }
            setupPath = _pendingSetupPath;
            Interlocked.Exchange(ref _launchedAtTicks, DateTime.UtcNow.Ticks);
            _pendingSetupPath = null;
            _pendingVersion = null;
            _pendingSha256 = null;
        }

        // Pending is already cleared, so a missing file drops this setup until it is committed
        // again.
        if (!File.Exists(setupPath))
        {
            _log.LogWarning("received setup {Path} is gone — the cashier sends it again", setupPath);
            return;
        }

        try
        {
            LaunchSetup(setupPath);
        }
        catch (Exception e)
        {
            _log.LogWarning(e, "could not launch the received setup");
        }
    }

    private void LaunchSetup(string setupPath)
    {
        // Runs the setup silently and waits for it, then re-enables the
        // keep-alive task and starts the service again.
        var setup = "start \"\" /belownormal /wait \"" + setupPath + "\" --silent";
        var keepAlive = "schtasks.exe /change /tn \"BelmeRaKeepAlive\" /enable";
        var service = "sc.exe start BelmeRa";
        var info = new System.Diagnostics.ProcessStartInfo("cmd.exe", $"/c \"{setup} & {keepAlive} & {service}\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        System.Diagnostics.Process.Start(info);
        _log.LogInformation("launched setup --silent — it will stop, replace, and restart the service");
    }

    /// <summary>
    /// Reads a version such as `8.6.34`, `v8.6.34` or `pc-client-v8.6.34`;
    /// anything from the first dash on is dropped.
    /// </summary>
    private static Version? ParseVersion(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var text = raw.Trim();
        if (text.StartsWith("pc-client-v", StringComparison.OrdinalIgnoreCase))
        {
            text = text["pc-client-v".Length..];
        }
        else if (text.StartsWith("v", StringComparison.OrdinalIgnoreCase))
        {
            text = text[1..];
        }
        // Only a dash after the first character cuts. "8.6.34-beta" becomes "8.6.34", while "-1.0"
        // stays as it is and fails to parse.
        var dash = text.IndexOf('-');
        if (dash > 0) text = text[..dash];
        // TryParse needs two to four numeric parts, so "8" alone yields null.
        return Version.TryParse(text, out var version) ? version : null;
    }

    private static string Sha256File(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
}
