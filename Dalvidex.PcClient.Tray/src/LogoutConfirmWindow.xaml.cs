using System.Windows;
using System.Windows.Input;
using Dalvidex.PcClient.Shared;

namespace Dalvidex.PcClient.Tray;

/// <summary>
/// "Log out?" above the HUD, so a stray click can't end a session. After the customer confirms it
/// says the session is ending until the lock that follows hides it; clicking elsewhere hides it too.
/// </summary>
public partial class LogoutConfirmWindow : Window
{
    public LogoutConfirmWindow()
    {
        InitializeComponent();
        Deactivated += (_, _) => Hide();
        SizeChanged += (_, _) => HudWindow.PlaceAbove(this);
    }

    public event EventHandler? Confirmed;

    public void Ask()
    {
        FlowDirection = Strings.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        TitleLabel.Text = Strings.HudLogoutConfirm;
        PromptLabel.Text = Strings.HudLogoutPrompt;
        CancelLabel.Text = Strings.Cancel;
        ConfirmLabel.Text = Strings.HudLogout;
        ButtonRow.Visibility = Visibility.Visible;
        Show();
        HudWindow.PlaceAbove(this);
        Activate();
    }

    public void HideNow() => Hide();

    private void OnCancelClicked(object sender, MouseButtonEventArgs e) => HideNow();

    private void OnConfirmClicked(object sender, MouseButtonEventArgs e)
    {
        ButtonRow.Visibility = Visibility.Collapsed;
        PromptLabel.Text = Strings.CustomerSessionEnding;
        Confirmed?.Invoke(this, EventArgs.Empty);
    }
}
