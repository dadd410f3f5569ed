using System.Windows;
using System.Windows.Controls;

namespace Dalvidex.PcClient.Tray;

/// <summary>
/// Password prompt. Two modes:
/// <list type="bullet">
///   <item><description><b>set</b> — the user types the new password twice;
///     mismatches are rejected here.</description></item>
///   <item><description><b>verify</b> — the user types the existing password once.</description></item>
/// </list>
/// </summary>
public partial class PasswordWindow : Window
{
    /// <summary>
    /// Chosen once by the factory; OnOk applies the length and confirmation checks only when this
    /// is true.
    /// </summary>
    private readonly bool _isSetMode; // true → set (new + confirm), false → verify only
    private readonly bool _requireCurrent; // also collect the current password

    /// <summary>
    /// Null after Cancel or when the window is closed without OK; set only when every check in OnOk
    /// has passed.
    /// </summary>
    public Inputs? Result { get; private set; }

    private PasswordWindow(string title, string subtitle, bool isSetMode, bool requireCurrent)
    {
        InitializeComponent();

        TitleText.Text = title;
        SubtitleText.Text = subtitle;
        _isSetMode = isSetMode;
        _requireCurrent = requireCurrent;

        if (isSetMode)
        {
            PrimaryLabel.Text = "New password";
            ConfirmLabel.Visibility = Visibility.Visible;
            ConfirmBox.Visibility = Visibility.Visible;
        }

        if (requireCurrent)
        {
            CurrentLabel.Visibility = Visibility.Visible;
            CurrentBox.Visibility = Visibility.Visible;
        }

        // Focus the first box in the flow: the current password when it is
        // asked for, otherwise the primary password.
        Loaded += (_, _) =>
        {
            if (requireCurrent) CurrentBox.Focus();
            else PrimaryBox.Focus();
        };
    }

    /// <summary>Admin override — single prompt, single password.</summary>
    public static PasswordWindow ForOverride() => new(
        Dalvidex.PcClient.Shared.Strings.AdminOverrideTitle,
        Dalvidex.PcClient.Shared.Strings.AdminOverridePrompt,
        isSetMode: false, requireCurrent: false);

    /// <summary>Uninstall-password prompt. Same single-password verify form as the
    /// admin override, just with its own title.</summary>
    public static PasswordWindow ForUninstall(string? rejection)
    {
        var w = new PasswordWindow(
            Dalvidex.PcClient.Shared.SetupText.UninstallTitle,
            Dalvidex.PcClient.Shared.SetupText.UninstallPrompt,
            isSetMode: false, requireCurrent: false) { Title = Dalvidex.PcClient.Shared.SetupText.UninstallTitle };
        // Shown before the window opens, so a rejected earlier attempt is explained as soon as the
        // prompt appears.
        if (!string.IsNullOrEmpty(rejection)) w.ShowError(rejection);
        return w;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        Result = null;
        Close();
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        var pwd = PrimaryBox.Password;
        if (string.IsNullOrEmpty(pwd))
        {
            ShowError("Password may not be empty.");
            return;
        }
        // Verify mode accepts any non-empty password, so an existing password shorter than the
        // minimum still passes.
        if (_isSetMode)
        {
            // The minimum is 4 characters: "abc" is rejected, "abcd" passes.
            if (pwd.Length < 4)
            {
                ShowError("Password must be at least 4 characters.");
                return;
            }
            // Compared only after the length check, so a short password reports length first even
            // if the confirmation differs.
            if (pwd != ConfirmBox.Password)
            {
                ShowError("Confirmation does not match.");
                return;
            }
        }
        // Stays null when the current password is not asked for, so callers can tell "not asked"
        // from an entered value.
        var current = _requireCurrent ? CurrentBox.Password : null;
        // Checked after the new-password rules, so errors appear in that order.
        if (_requireCurrent && string.IsNullOrEmpty(current))
        {
            ShowError("Enter the current password.");
            return;
        }

        Result = new Inputs(pwd, current);
        // Returning without Close keeps the dialog open for another try after an error.
        Close();
    }

    private void ShowError(string msg)
    {
        ErrorText.Text = msg;
        ErrorText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Inputs collected from the user. The current password is only set when
    /// the dialog asked for it.
    /// </summary>
    public sealed record Inputs(string Password, string? CurrentPassword);
}
