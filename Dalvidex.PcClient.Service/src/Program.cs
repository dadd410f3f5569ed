using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Dalvidex.PcClient.Shared;

namespace Dalvidex.PcClient.Service;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        // This switch runs before any host is built, so the service itself never starts in this
        // mode.
        if (args.Contains("--reset-pair"))
        {
            try
            {
                // Clear only the device id. The service mints a fresh id on
                // next start.
                if (File.Exists(DeviceIdentity.DeviceIdPath))
                    File.Delete(DeviceIdentity.DeviceIdPath);

                // A missing file also counts as success, because the id is absent either way.
                Console.WriteLine("device-id cleared; the service will mint a new ID on next start.");
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"failed to clear device-id: {ex.Message}");
                return 1;
            }
        }

        var builder = Host.CreateApplicationBuilder(args);
        builder.Services.AddWindowsService(opts => opts.ServiceName = "BelmeRa");
        builder.Logging.AddProvider(new FileLoggerProvider());

        // Ignore keeps the host and the other services running when one background service throws.
        builder.Services.Configure<HostOptions>(options =>
        {
            options.BackgroundServiceExceptionBehavior =
                Microsoft.Extensions.Hosting.BackgroundServiceExceptionBehavior.Ignore;
        });

        builder.Services.AddHostedService<WorkerSupervisor>();
        builder.Services.AddHostedService<WakeOnLanSetup>();

        // Each class registered as both a singleton and a hosted service resolves to one shared
        // instance, so the hosted copy and injected users see the same state.
        builder.Services.AddSingleton<LockState>();
        builder.Services.AddSingleton<IpcPipeServer>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<IpcPipeServer>());
        builder.Services.AddSingleton<PolicyStore>();
        builder.Services.AddSingleton<UsageMeter>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<UsageMeter>());
        builder.Services.AddSingleton<WebMonitor>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<WebMonitor>());
        // BandwidthLimiter is hosted only and never resolved elsewhere. Its constructor needs the
        // PolicyStore and UsageMeter singletons.
        builder.Services.AddHostedService<BandwidthLimiter>();
        builder.Services.AddSingleton<Updater>();
        builder.Services.AddSingleton<SessionTimer>();
        builder.Services.AddSingleton<RequestQueue>();
        builder.Services.AddSingleton<EventJournal>();
        builder.Services.AddSingleton<UsbPolicyStore>();
        builder.Services.AddSingleton<UsbGuard>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<UsbGuard>());
        builder.Services.AddHostedService<UsbFileWatcher>();
        builder.Services.AddSingleton<MasterUnlockTracker>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<MasterUnlockTracker>());
        builder.Services.AddSingleton<CommandRouter>();
        builder.Services.AddHostedService<TcpServer>();
        builder.Services.AddHostedService<DiscoveryBeacon>();
        builder.Services.AddHostedService<TrayWatchdog>();
        builder.Services.AddHostedService<SleepScheduler>();
        builder.Services.AddHostedService<PowerAfterUpdate>();
        builder.Services.AddHostedService<PosLinkWatchdog>();
        builder.Services.AddHostedService<NetworkWatch>();
        builder.Services.AddHostedService<StartupGuard>();
        builder.Services.AddHostedService<SetupHoldWatcher>();

        var host = builder.Build();

        var log = host.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Startup");
        // Uptime comes from TickCount64, the milliseconds since Windows started. For example,
        // 90500 ms is logged as 91 s.
        log.LogInformation(
            "service starting — version {Version}, {Uptime:F0} s after Windows started, user session count {Sessions}",
            typeof(CommandRouter).Assembly.GetName().Version?.ToString(3),
            TimeSpan.FromMilliseconds(Environment.TickCount64).TotalSeconds,
            UserSession.ActiveSessionIds().Count());

        await host.RunAsync();
        return 0;
    }
}
