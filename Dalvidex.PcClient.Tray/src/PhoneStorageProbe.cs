using System.Runtime.InteropServices;
using Dalvidex.PcClient.Shared;

namespace Dalvidex.PcClient.Tray;

/// <summary>
/// Windows does not raise a filesystem event when a Windows Portable Device is
/// mounted, so drive notifications are deliberately combined with a slow Shell
/// probe. The probe is kept off the UI thread and emits only under "This PC".
/// </summary>
public sealed class PhoneStorageProbe : IDisposable
{
    private const int ThisPcFolder = 0x0011;
    private const string PortableDeviceMarker = "{6ac27878-a6fa-4155-ba85-f98f491d4f33}";
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);
    private readonly IpcClient _ipc;
    private readonly Thread _thread;
    private volatile bool _phonesPresent;
    private readonly ManualResetEventSlim _stop = new(false);

    public PhoneStorageProbe(IpcClient ipc)
    {
        _ipc = ipc;
        _thread = new Thread(Run) { IsBackground = true, Name = "phone-storage-probe" };
        // Shell.Application automation runs on this thread, so the thread is made single-threaded
        // apartment before it starts.
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
    }

    public void SetPhonesPresent(bool present)
    {
        _phonesPresent = present;
    }

    private void Run()
    {
        // Wait returns true once Dispose sets the event, which ends the loop. Otherwise it times
        // out every five seconds, so the first probe runs five seconds after construction.
        while (!_stop.Wait(Interval))
        {
            // The flag is set from another thread, which is why it is volatile. While no phone is
            // present the thread still wakes each interval but does no Shell work.
            if (!_phonesPresent) continue;
            try
            {
                _ipc.SendAsync(new IpcMessage
                {
                    Type = IpcMessageType.PhoneStorageReport,
                    PhoneStorage = ReadPhoneStorage()
                });
            }
            catch
            {
                // Explorer can be unavailable during logon. Missing telemetry
                // must never disturb the lock screen or tray app.
            }
        }
    }

    private static List<PhoneStorageReport> ReadPhoneStorage()
    {
        var result = new List<PhoneStorageReport>();
        var shellType = Type.GetTypeFromProgID("Shell.Application");
        // When the ProgID is not registered, an empty list is returned rather than an exception.
        if (shellType is null) return result;
        dynamic? shell = Activator.CreateInstance(shellType);
        if (shell is null) return result;
        try
        {
            dynamic thisPc = shell.NameSpace(ThisPcFolder);
            foreach (dynamic item in thisPc.Items())
            {
                string shellPath = item.Path ?? "";
                // Only "This PC" items whose path contains the marker, compared
                // case-insensitively, are treated as phones.
                if (!shellPath.Contains(PortableDeviceMarker, StringComparison.OrdinalIgnoreCase))
                    continue;

                dynamic? folder = item.GetFolder;
                if (folder is null) continue;

                foreach (dynamic storage in folder.Items())
                {
                    // Shell storage items are not guaranteed to expose both long
                    // properties. Leave capacity zero when Windows cannot say —
                    // never infer or invent it.
                    var free = AsLong(storage.ExtendedProperty("System.FreeSpace"));
                    var capacity = AsLong(storage.ExtendedProperty("System.Capacity"));

                    // A storage item without readable free space is left out entirely. A missing
                    // capacity is reported as 0.
                    if (free is not null)
                    {
                        result.Add(new PhoneStorageReport
                        {
                            ShellPath = shellPath,
                            Name = (string)(storage.Name ?? ""),
                            FreeBytes = (long)free,
                            CapacityBytes = capacity ?? 0
                        });
                    }
                }
            }
        }
        finally
        {
            // Release runs even when enumeration throws, so the Shell object is not kept alive
            // between probes.
            _ = Marshal.FinalReleaseComObject(shell);
        }
        return result;
    }

    /// <summary>
    /// Property values arrive as various boxed numbers or strings. Anything else becomes null.
    /// Doubles are truncated, so 12.9 becomes 12.
    /// </summary>
    private static long? AsLong(object? value) => value switch
    {
        long l => l,
        ulong u => (long)u,
        int i => i,
        uint ui => ui,
        double d => (long)d,
        decimal m => (long)m,
        string s when long.TryParse(s, out var parsed) => parsed,
        _ => null
    };

    /// <summary>
    /// Dispose only signals the event. The thread exits at its next wake-up, and being a background
    /// thread it never holds up process exit.
    /// </summary>
    public void Dispose() => _stop.Set();
}
