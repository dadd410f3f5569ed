using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace Dalvidex.PcClient.Shared;

/// <summary>
/// The tray's end of the pipe to the service: one JSON <see cref="IpcMessage"/> per line each way.
/// Each message from the service is raised as its own event, off the UI thread. The connection is
/// made again whenever it drops (the service restarts on every update) until the client is disposed.
/// </summary>
public sealed class IpcClient : IDisposable
{
    /// <summary>The pipe both ends open.</summary>
    public const string PipeName = "BelmeRa.Ipc";

    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(2);

    private readonly CancellationTokenSource _stop = new();
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    private volatile StreamWriter? _writer;

    public event EventHandler<IpcMessage>? StateChanged;
    public event EventHandler<IpcTimerEvent>? TimerUpdated;
    public event EventHandler? LanguageChanged;
    public event EventHandler? BrandingChanged;
    public event EventHandler? IdentifyRequested;
    public event EventHandler? MenuChanged;
    public event EventHandler? BillChanged;
    public event EventHandler<IpcCafeResultEvent>? CafeResultReceived;
    public event EventHandler<CustomerSessionDto>? CustomerChanged;
    public event EventHandler<IpcUsbEvent>? UsbChanged;
    public event EventHandler<IpcUsbNoticeEvent>? UsbNoticeReceived;
    public event EventHandler<IpcScreenRequest>? ScreenRequested;

    /// <summary>Connects in the background; call it once every handler is attached.</summary>
    public void Start() => _ = Task.Run(RunAsync);

    /// <summary>Sends one message to the service; dropped while not connected, never throws.</summary>
    public async Task SendAsync(IpcMessage message)
    {
        var line = JsonSerializer.Serialize(message, LocalCommand.Json) + "\n";
        await _writeGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_writer is { } writer)
            {
                await writer.WriteAsync(line).ConfigureAwait(false);
                await writer.FlushAsync().ConfigureAwait(false);
            }
        }
        catch (Exception)
        {
            // The pipe just broke: the read loop sees it too and reconnects.
        }
        finally
        {
            _writeGate.Release();
        }
    }

    private async Task RunAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                await pipe.ConnectAsync(_stop.Token).ConfigureAwait(false);
                _writer = new StreamWriter(pipe);
                using var reader = new StreamReader(pipe, Encoding.UTF8);
                while (await reader.ReadLineAsync(_stop.Token).ConfigureAwait(false) is { } line)
                {
                    IpcMessage? message;
                    try { message = JsonSerializer.Deserialize<IpcMessage>(line); }
                    catch (JsonException) { continue; }
                    if (message is not null) Raise(message);
                }
            }
            catch (Exception)
            {
                // The service is stopped or restarting; the tray keeps showing what it last heard.
            }
            finally
            {
                _writer = null;
            }

            try { await Task.Delay(RetryDelay, _stop.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }

    private void Raise(IpcMessage m)
    {
        switch (m.Type)
        {
            case IpcMessageType.State:
                StateChanged?.Invoke(this, m);
                break;
            case IpcMessageType.TimerState:
                TimerUpdated?.Invoke(this, new IpcTimerEvent(m.RemainingMs ?? 0, m.Limited ?? false,
                    m.TimerSetAtUnixMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), m.SessionElapsedMs));
                break;
            case IpcMessageType.LanguageChanged:
                // The service wrote the new choice to the shared file; drop this process's cached copy.
                LanguagePref.Invalidate();
                LanguageChanged?.Invoke(this, EventArgs.Empty);
                break;
            case IpcMessageType.BrandingChanged:
                BrandingChanged?.Invoke(this, EventArgs.Empty);
                break;
            case IpcMessageType.Identify:
                IdentifyRequested?.Invoke(this, EventArgs.Empty);
                break;
            case IpcMessageType.CafeMenuChanged:
                MenuChanged?.Invoke(this, EventArgs.Empty);
                break;
            case IpcMessageType.CafeBillChanged:
                BillChanged?.Invoke(this, EventArgs.Empty);
                break;
            case IpcMessageType.CafeRequestResolved:
                CafeResultReceived?.Invoke(this, new IpcCafeResultEvent(m.RequestType ?? "", m.Result ?? "", m.Reason, m.Minutes));
                break;
            case IpcMessageType.CustomerChanged when m.Customer is not null:
                CustomerChanged?.Invoke(this, m.Customer);
                break;
            case IpcMessageType.UsbStatus when m.Usb is not null:
                UsbChanged?.Invoke(this, new IpcUsbEvent(m.Usb, m.UsbPolicy ?? new UsbPolicyDto()));
                break;
            case IpcMessageType.UsbNotice:
                UsbNoticeReceived?.Invoke(this, new IpcUsbNoticeEvent(m.Notice ?? "", m.DeviceKind ?? "", m.DeviceName ?? "", m.UsbPolicy ?? new UsbPolicyDto()));
                break;
            case IpcMessageType.ScreenRequest when m.RequestId is not null:
                ScreenRequested?.Invoke(this, new IpcScreenRequest(m.RequestId, m.MaxWidth ?? 0));
                break;
        }
    }

    public void Dispose()
    {
        // Cancelling ends the read loop, which closes the pipe.
        _stop.Cancel();
    }
}
