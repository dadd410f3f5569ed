using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using Dalvidex.PcClient.Service;
using Dalvidex.PcClient.Shared;

namespace Dalvidex.PcClient.Tests;

/// <summary>
/// Tests in one xUnit collection run one at a time, so the fixed ports used here are never bound
/// twice at once.
/// </summary>
[Collection("Config")]
public sealed class TransportTests
{
    /// <summary>
    /// Bounds each awaited reply, so a server that stops answering fails the test instead of
    /// hanging it.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task TcpServer_answers_each_line_on_one_connection_and_a_bad_line_does_not_end_it()
    {
        using var h = new ServiceHarness();
        var server = new TcpServer(h.Router, NullLogger<TcpServer>.Instance);
        await server.StartAsync(default);
        try
        {
            // The server binds on its own thread; connect once it listens.
            using var client = await Retry(async () =>
            {
                // A failed connect disposes its client before rethrowing, so the retries do not
                // pile up open sockets.
                var c = new TcpClient();
                try { await c.ConnectAsync(IPAddress.Loopback, LocalCommand.Port); return c; }
                catch { c.Dispose(); throw; }
            });
            var stream = client.GetStream();
            using var reader = new StreamReader(stream);
            async Task<JsonElement> Ask(string line)
            {
                // The protocol is one request per newline-terminated line and one JSON reply per
                // line, read back with ReadLineAsync.
                await stream.WriteAsync(Encoding.UTF8.GetBytes(line + "\n"));
                return JsonDocument.Parse((await reader.ReadLineAsync().WaitAsync(Wait))!).RootElement;
            }

            // The bad line goes first on the same connection, so the replies that follow show it
            // did not close the connection.
            var bad = await Ask("not a request");
            Assert.False(bad.GetProperty("ok").GetBoolean());
            Assert.False(string.IsNullOrEmpty(bad.GetProperty("error").GetString()));

            var pong = await Ask("""{"cmd":"ping"}""");
            Assert.True(pong.GetProperty("ok").GetBoolean());
            Assert.Equal(h.Get<LockState>().DeviceId, pong.GetProperty("device_id").GetString());
            Assert.False(pong.TryGetProperty("screen", out _)); // null members are left out

            // get-screen goes to GetScreenAsync, and a loopback caller is never the POS.
            var screen = await Ask("""{"cmd":"get-screen"}""");
            Assert.Equal("not_pos", screen.GetProperty("error").GetString());

            // The shared client must read the same reply the raw line protocol gave.
            var viaShared = await LocalCommand.SendAsync(new PcRequest { Cmd = "ping" });
            Assert.True(viaShared?.Ok);
            Assert.Equal(pong.GetProperty("device_id").GetString(), viaShared!.DeviceId);
            Assert.Equal(pong.GetProperty("status").GetString(), viaShared.Status);
        }
        finally
        {
            // Stopping in finally frees the port for the next test in the collection, even when an
            // assertion fails.
            await server.StopAsync(default);
        }
    }

    [Fact]
    public async Task DiscoveryBeacon_answers_a_probe_with_this_pcs_id_and_port()
    {
        using var h = new ServiceHarness();
        var beacon = new DiscoveryBeacon(h.Get<LockState>(), h.Get<Updater>(), NullLogger<DiscoveryBeacon>.Instance);
        await beacon.StartAsync(default);
        try
        {
            // Port 0 lets the OS pick a free local port for the beacon's reply.
            using var udp = new UdpClient(0);
            var probeTarget = new IPEndPoint(IPAddress.Loopback, DiscoveryBeacon.Port);
            // A probe sent before the beacon has bound is lost, so probe again until one is answered.
            var reply = await Retry(async () =>
            {
                await udp.SendAsync(new byte[] { 1 }, probeTarget);
                // Each attempt waits 300 ms for a reply. With Retry's 31 attempts and 100 ms
                // pauses, that is about 12 s in all.
                using var cts = new CancellationTokenSource(300);
                return await udp.ReceiveAsync(cts.Token);
            });
            var json = JsonDocument.Parse(reply.Buffer).RootElement;
            Assert.Equal(h.Get<LockState>().DeviceId, json.GetProperty("device_id").GetString());
            Assert.Equal(LocalCommand.Port, json.GetProperty("port").GetInt32());
        }
        finally
        {
            await beacon.StopAsync(default);
        }
    }

    [Fact]
    public async Task Pipe_brings_a_late_tray_up_to_date_then_forwards_changes()
    {
        using var h = new ServiceHarness();
        var state = h.Get<LockState>();
        var pipe = h.Get<IpcPipeServer>();
        await pipe.StartAsync(default);
        using var tray = new IpcClient();
        try
        {
            // The previous session's timer and customer end with the lock.
            state.SetLocked(false, admin: false);
            pipe.Broadcast(new IpcMessage { Type = IpcMessageType.TimerState, RemainingMs = 60_000, Limited = true });
            pipe.Broadcast(new IpcMessage
            {
                Type = IpcMessageType.CustomerChanged,
                Customer = new CustomerSessionDto { Active = true, Name = "Omar" },
            });
            state.SetLocked(true, admin: false);
            pipe.Broadcast(new IpcMessage
            {
                Type = IpcMessageType.CustomerChanged,
                Customer = new CustomerSessionDto { Active = true, Name = "Sara", Welcome = true },
            });

            // An unbounded channel keeps every state the tray reports, in order, so each read
            // takes the next one.
            var states = Channel.CreateUnbounded<IpcMessage>();
            var customer = new TaskCompletionSource<CustomerSessionDto>();
            var identify = new TaskCompletionSource();
            // Tray events may be raised on another thread, hence Interlocked.
            var timers = 0;
            tray.TimerUpdated += (_, _) => Interlocked.Increment(ref timers);
            tray.StateChanged += (_, s) => states.Writer.TryWrite(s);
            tray.CustomerChanged += (_, c) => customer.TrySetResult(c);
            tray.IdentifyRequested += (_, _) => identify.TrySetResult();
            tray.Start();

            // The tray starts after all the broadcasts. Its first state comes only from the
            // catch-up and must be locked.
            Assert.True((await states.Reader.ReadAsync().AsTask().WaitAsync(Wait)).Locked);
            var greeted = await customer.Task.WaitAsync(Wait);
            Assert.Equal("Sara", greeted.Name);
            Assert.False(greeted.Welcome); // a reconnect must not greet the customer again

            // Identify is sent last. Pipe messages arrive in order, so once it is seen, any old
            // timer state would already have been counted.
            pipe.Broadcast(new IpcMessage { Type = IpcMessageType.Identify });
            await identify.Task.WaitAsync(Wait);
            Assert.Equal(0, timers); // the welcome came before the identify, without the old timer

            // The overlay never covers the setup wizard, though the PC stays locked.
            state.InSetupHold = true;
            Assert.False((await states.Reader.ReadAsync().AsTask().WaitAsync(Wait)).Locked);
        }
        finally
        {
            await pipe.StopAsync(default);
        }
    }

    [Fact]
    public async Task Screenshot_is_the_trays_reply_and_null_without_one()
    {
        using var h = new ServiceHarness();
        var pipe = h.Get<IpcPipeServer>();
        await pipe.StartAsync(default);
        using var tray = new IpcClient();
        try
        {
            Assert.Null(await pipe.RequestScreenshotAsync(320, Wait)); // no tray connected

            var connected = new TaskCompletionSource();
            // The first StateChanged is the catch-up a new tray gets, so it marks the connection
            // as made.
            tray.StateChanged += (_, _) => connected.TrySetResult();
            tray.Start();
            await connected.Task.WaitAsync(Wait);
            // The short timeout keeps this case quick. No reply gives null, not an exception.
            Assert.Null(await pipe.RequestScreenshotAsync(320, TimeSpan.FromMilliseconds(300))); // tray silent

            // The reply echoes RequestId so the pipe can match it to the pending request. Width
            // echoes MaxWidth so the 320 can be checked.
            tray.ScreenRequested += (_, r) => _ = tray.SendAsync(new IpcMessage
            {
                Type = IpcMessageType.ScreenReply,
                RequestId = r.RequestId,
                Screen = new ScreenDto { Mime = "image/png", Width = r.MaxWidth, Height = 180, ImageBase64 = "AA==" },
            });
            var screen = await pipe.RequestScreenshotAsync(320, Wait);
            Assert.Equal(320, screen?.Width);
        }
        finally
        {
            await pipe.StopAsync(default);
        }
    }

    [Fact]
    public async Task WorkerSupervisor_starts_a_faulted_background_service_again()
    {
        // The same instance is also registered as IHostedService, so the worker the supervisor
        // finds is the one whose SecondRun is awaited.
        using var provider = new ServiceCollection()
            .AddSingleton<FailsOnce>()
            .AddSingleton<IHostedService>(sp => sp.GetRequiredService<FailsOnce>())
            .BuildServiceProvider();
        var worker = provider.GetRequiredService<FailsOnce>();
        var supervisor = new WorkerSupervisor(provider, NullLogger<WorkerSupervisor>.Instance);
        await supervisor.StartAsync(default);
        await worker.StartAsync(default);

        // A longer allowance than Wait, since the restart has to happen before the second run.
        await worker.SecondRun.Task.WaitAsync(TimeSpan.FromSeconds(20));

        await worker.StopAsync(default);
        await supervisor.StopAsync(default);
    }

    /// <summary>Throws on its first run, as a worker with a bug would; runs until stopped after that.</summary>
    private sealed class FailsOnce : BackgroundService
    {
        /// <summary>
        /// Counts runs across restarts of the same instance.
        /// </summary>
        private int _runs;
        public readonly TaskCompletionSource SecondRun = new();

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // The first run faults the service's ExecuteTask, which is what the supervisor has to
            // notice.
            if (Interlocked.Increment(ref _runs) == 1) throw new InvalidOperationException("first run fails");
            SecondRun.TrySetResult();
            // Later runs stay alive until stopped, so the service is not seen as faulted again.
            await Task.Delay(Timeout.Infinite, stoppingToken);
        }
    }

    /// <summary>Retries while a server started on another thread is not listening yet.</summary>
    private static async Task<T> Retry<T>(Func<Task<T>> attempt)
    {
        // i runs 0 to 30, so there are 31 attempts. After the 31st failure the filter is false and
        // the exception reaches the caller.
        for (var i = 0; ; i++)
        {
            try { return await attempt(); }
            catch (Exception) when (i < 30) { await Task.Delay(100); }
        }
    }
}
