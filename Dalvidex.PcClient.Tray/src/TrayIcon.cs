using System.Diagnostics;
using System.IO;
using Dalvidex.PcClient.Shared;
using Drawing = System.Drawing;
using WinForms = System.Windows.Forms;

namespace Dalvidex.PcClient.Tray;

/// <summary>
/// The icon in the notification area, for staff at this PC: copy the device id the POS pairs with,
/// unlock with the master password, open the setup wizard again, and see which version runs.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    /// <summary>The wizard ships beside the tray.</summary>
    private const string SetupWizardFile = "BelmeRa.SetupWizard.exe";

    private readonly WinForms.NotifyIcon _icon;
    private string? _deviceId;

    public TrayIcon(string? deviceId)
    {
        _deviceId = deviceId;
        _icon = new WinForms.NotifyIcon
        {
            Icon = Drawing.SystemIcons.Application,
            ContextMenuStrip = new WinForms.ContextMenuStrip(),
            Visible = true,
        };
        ApplyLanguage();
    }

    /// <summary>Builds the menu anew in the current language.</summary>
    public void ApplyLanguage()
    {
        var version = Strings.ClientVersion(AppVersion.Current);
        _icon.Text = version;
        var menu = _icon.ContextMenuStrip!;
        menu.RightToLeft = Strings.IsRtl ? WinForms.RightToLeft.Yes : WinForms.RightToLeft.No;
        menu.Items.Clear();
        menu.Items.Add(Strings.CopyDeviceId, null, (_, _) => CopyDeviceId());
        menu.Items.Add(Strings.AdminOverrideMenu, null, (_, _) => _ = AdminOverrideAsync());
        menu.Items.Add(Strings.RunSetupMenu, null, (_, _) => RunSetup());
        menu.Items.Add(new WinForms.ToolStripSeparator());
        menu.Items.Add(new WinForms.ToolStripMenuItem(version) { Enabled = false });
    }

    public void Dispose()
    {
        // Hidden first, or the icon lingers in the notification area until the mouse passes over it.
        _icon.Visible = false;
        _icon.Dispose();
    }

    private void CopyDeviceId()
    {
        // The service mints the id on its first start, which may come after this tray's.
        _deviceId ??= DeviceIdentity.TryLoad();
        if (_deviceId is null)
        {
            Notify(Strings.NoDeviceId);
            return;
        }
        try
        {
            System.Windows.Clipboard.SetText(_deviceId);
            Notify(Strings.Copied, _deviceId);
        }
        catch (Exception ex) { TrayLog.Write("copy device id failed: " + ex.Message); }
    }

    private async Task AdminOverrideAsync()
    {
        var prompt = PasswordWindow.ForOverride();
        prompt.ShowDialog();
        if (prompt.Result is not { } inputs) return;

        var response = await LocalCommand.SendAsync(new PcRequest
        {
            Cmd = "admin-unlock",
            Payload = new PcRequestPayload { Password = inputs.Password },
        });
        // The same answers the lock screen's own admin panel gives.
        Notify(response?.Ok == true ? Strings.Unlocked : response?.Error switch
        {
            "bad password" => Strings.WrongPassword,
            "admin password not configured" => Strings.NoPasswordSet,
            _ => Strings.Failed + ": " + (string.IsNullOrEmpty(response?.Error) ? Strings.NoResponse : response!.Error),
        });
    }

    private void RunSetup()
    {
        try
        {
            // Through the shell, so the wizard's request for administrator rights raises the UAC prompt.
            Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, SetupWizardFile)) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            TrayLog.Write("setup wizard not started: " + ex.Message);
            Notify(Strings.SetupNotOpened);
        }
    }

    private void Notify(string title, string text = " ") =>
        // A balloon needs some text; a single space shows just the title.
        _icon.ShowBalloonTip(4000, title, text, WinForms.ToolTipIcon.None);
}
