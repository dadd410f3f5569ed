using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Dalvidex.PcClient.Service;
using Dalvidex.PcClient.Shared;

namespace Dalvidex.PcClient.Tests;

/// <summary>
/// The service's singletons joined the way Program registers them, over a wiped config directory,
/// so a test drives the real CommandRouter and what it calls. Hosted loops are not started.
/// </summary>
public sealed class ServiceHarness : IDisposable
{
    /// <summary>A LAN caller: the POS. No test connects to it; it is only handed to Dispatch.</summary>
    public static readonly IPAddress Pos = IPAddress.Parse("192.168.1.50");

    private readonly ServiceProvider _provider;

    public ServiceHarness()
    {
        if (Directory.Exists(DeviceIdentity.ConfigDirectory)) Directory.Delete(DeviceIdentity.ConfigDirectory, true);
        LanguagePref.Invalidate();
        TimeUpHold.End();

        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<LockState>();
        services.AddSingleton<IpcPipeServer>();
        services.AddSingleton<PolicyStore>();
        services.AddSingleton<UsageMeter>();
        services.AddSingleton<WebMonitor>();
        services.AddSingleton<Updater>();
        services.AddSingleton<SessionTimer>();
        services.AddSingleton<RequestQueue>();
        services.AddSingleton<EventJournal>();
        services.AddSingleton<UsbPolicyStore>();
        services.AddSingleton<UsbGuard>();
        services.AddSingleton<MasterUnlockTracker>();
        services.AddSingleton<CommandRouter>();
        _provider = services.BuildServiceProvider();
    }

    public T Get<T>() where T : notnull => _provider.GetRequiredService<T>();

    public CommandRouter Router => Get<CommandRouter>();

    /// <summary>A command from this PC: the lock screen, the tray or the Admin APP.</summary>
    public PcResponse Local(string cmd, PcRequestPayload? payload = null) =>
        Router.Dispatch(new PcRequest { Cmd = cmd, Payload = payload }, true, IPAddress.Loopback);

    /// <summary>A command from the POS on the LAN.</summary>
    public PcResponse FromPos(string cmd, PcRequestPayload? payload = null) =>
        Router.Dispatch(new PcRequest { Cmd = cmd, Payload = payload }, false, Pos);

    public void Dispose() => _provider.Dispose();
}
