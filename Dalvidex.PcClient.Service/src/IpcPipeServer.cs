using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Dalvidex.PcClient.Shared;

namespace Dalvidex.PcClient.Service;

/// <summary>
/// The service's end of the pipe to the tray: one JSON <see cref="IpcMessage"/> per line each way,
/// any number of trays at once. The service runs in session 0 and cannot draw on the user's desktop,
/// so everything the user sees (the overlay, the HUD, the toasts, a screen capture) goes through here.
/// </summary>
public sealed class IpcPipeServer : BackgroundService
{
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);

    private readonly LockState _state;
    private readonly ILogger<IpcPipeServer> _log;
    private readonly object _gate = new();
    private readonly List<Channel<string>> _trays = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource<ScreenDto?>> _screenRequests = new();

    // The last of each message a tray that connects later still needs, so it starts up to date.
    private IpcMessage? _lastTimer;
    private IpcMessage? _lastCustomer;
    private IpcMessage? _lastUsb;

    /// <summary>The tray read the free space of the phones plugged in (the service can't see WPD storage).</summary>
    public event EventHandler<List<PhoneStorageReport>>? PhoneStorageReported;

    public IpcPipeServer(LockState state, ILogger<IpcPipeServer> log)
    {
        _state = state;
        _log = log;
        _state.Changed += (_, snap) =>
        {
            // A lock ends the session: a tray that connects later gets nothing of the previous customer.
            if (snap.Locked) lock (_gate) { _lastTimer = null; _lastCustomer = null; }
            BroadcastCurrentState();
        };
    }

    /// <summary>Sends a message to every tray connected now.</summary>
    public void Broadcast(IpcMessage msg)
    {
        var line = JsonSerializer.Serialize(msg, LocalCommand.Json);
        lock (_gate)
        {
            switch (msg.Type)
            {
                case IpcMessageType.TimerState: _lastTimer = msg; break;
                case IpcMessageType.CustomerChanged: _lastCustomer = msg; break;
                case IpcMessageType.UsbStatus: _lastUsb = msg; break;
            }
            foreach (var tray in _trays) tray.Writer.TryWrite(line);
        }
    }

    /// <summary>Tells every tray whether to show the lock screen now. Read under the gate, so of two
    /// changes racing the later state is the one the trays keep.</summary>
    public void BroadcastCurrentState() { lock (_gate) Broadcast(CurrentState()); }

    /// <summary>
    /// Asks the tray for a capture of the user's screen. Null when no tray is connected or none
    /// answers within <paramref name="timeout"/>.
    /// </summary>
    public async Task<ScreenDto?> RequestScreenshotAsync(int maxWidth, TimeSpan timeout)
    {
        lock (_gate)
        {
            if (_trays.Count == 0) return null;
        }
        var id = Guid.NewGuid().ToString("N");
        var reply = new TaskCompletionSource<ScreenDto?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _screenRequests[id] = reply;
        try
        {
            Broadcast(new IpcMessage { Type = IpcMessageType.ScreenRequest, RequestId = id, MaxWidth = maxWidth });
            return await reply.Task.WaitAsync(timeout).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            return null;
        }
        finally
        {
            _screenRequests.TryRemove(id, out _);
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var warned = false;
        while (!stoppingToken.IsCancellationRequested)
        {
            NamedPipeServerStream pipe;
            try
            {
                pipe = CreatePipe();
            }
            catch (Exception ex)
            {
                if (!warned) _log.LogWarning(ex, "tray pipe {Pipe} could not be opened; retrying", IpcClient.PipeName);
                warned = true;
                await Task.Delay(RetryDelay, stoppingToken).ConfigureAwait(false);
                continue;
            }

            try
            {
                await pipe.WaitForConnectionAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (Exception)
            {
                await pipe.DisposeAsync().ConfigureAwait(false);
                if (stoppingToken.IsCancellationRequested) return;
                continue;
            }
            _ = ServeAsync(pipe, stoppingToken);
        }
    }

    private static NamedPipeServerStream CreatePipe()
    {
        if (OperatingSystem.IsWindows())
        {
            // The service runs as SYSTEM and the tray as the user: without this only SYSTEM could open it.
            var security = new PipeSecurity();
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                PipeAccessRights.ReadWrite, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                PipeAccessRights.FullControl, AccessControlType.Allow));
            return NamedPipeServerStreamAcl.Create(IpcClient.PipeName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
        }
        return new NamedPipeServerStream(IpcClient.PipeName, PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    }

    /// <summary>One tray: its outbox is written in order by one loop while this one reads its lines.</summary>
    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken stoppingToken)
    {
        var outbox = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });
        lock (_gate)
        {
            // Queued under the gate, so no broadcast can land between these and be overtaken by them.
            foreach (var msg in WelcomeMessages()) outbox.Writer.TryWrite(JsonSerializer.Serialize(msg, LocalCommand.Json));
            _trays.Add(outbox);
        }
        _log.LogInformation("tray connected");

        var writing = WriteAsync(pipe, outbox.Reader, stoppingToken);
        try
        {
            using var reader = new StreamReader(pipe, Encoding.UTF8);
            while (await reader.ReadLineAsync(stoppingToken).ConfigureAwait(false) is { } line)
            {
                IpcMessage? msg;
                try { msg = JsonSerializer.Deserialize<IpcMessage>(line); }
                catch (JsonException) { continue; }
                if (msg is not null) Handle(msg);
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException)
        {
            // The tray went away (logoff, crash) or the service is stopping.
        }
        finally
        {
            lock (_gate) _trays.Remove(outbox);
            outbox.Writer.TryComplete();
            try { await writing.ConfigureAwait(false); } catch (Exception) { }
            await pipe.DisposeAsync().ConfigureAwait(false);
            _log.LogInformation("tray disconnected");
        }
    }

    private static async Task WriteAsync(Stream pipe, ChannelReader<string> outbox, CancellationToken stoppingToken)
    {
        await foreach (var line in outbox.ReadAllAsync(stoppingToken).ConfigureAwait(false))
        {
            await pipe.WriteAsync(Encoding.UTF8.GetBytes(line + "\n"), stoppingToken).ConfigureAwait(false);
            await pipe.FlushAsync(stoppingToken).ConfigureAwait(false);
        }
    }

    private void Handle(IpcMessage msg)
    {
        switch (msg.Type)
        {
            case IpcMessageType.PhoneStorageReport:
                PhoneStorageReported?.Invoke(this, msg.PhoneStorage ?? []);
                break;
            case IpcMessageType.ScreenReply when msg.RequestId is not null:
                if (_screenRequests.TryGetValue(msg.RequestId, out var reply)) reply.TrySetResult(msg.Screen);
                break;
        }
    }

    /// <summary>What a tray that has just connected needs to show the right thing at once.</summary>
    private IEnumerable<IpcMessage> WelcomeMessages()
    {
        yield return CurrentState();
        if (_lastTimer is not null) yield return _lastTimer;
        // Without the welcome flag, so a tray that reconnects does not greet the customer twice.
        if (_lastCustomer?.Customer is { } customer)
            yield return new IpcMessage { Type = IpcMessageType.CustomerChanged, Customer = customer.WithoutWelcome() };
        if (_lastUsb is not null) yield return _lastUsb;
    }

    private IpcMessage CurrentState()
    {
        var snap = _state.Snapshot();
        return new IpcMessage
        {
            Type = IpcMessageType.State,
            // The overlay must never cover the setup wizard.
            Locked = snap.Locked && !_state.InSetupHold,
            AdminOverride = snap.UnlockedByOverride,
            ImagePath = snap.ImagePath,
        };
    }
}
