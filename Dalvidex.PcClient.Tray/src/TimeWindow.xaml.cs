using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Dalvidex.PcClient.Shared;

namespace Dalvidex.PcClient.Tray;

/// <summary>
/// The "more time" popup above the HUD: the customer picks how much and the request goes to the
/// cashier (`submit-time`). Like the cafe panel it hides when it loses focus, except mid-send.
/// </summary>
public partial class TimeWindow : Window
{
    /// <summary>The extensions offered, in minutes (the service takes 1 to 180).</summary>
    private static readonly int[] Choices = [15, 30, 60];

    private static readonly Brush ChoiceBackground = new SolidColorBrush(Color.FromArgb(0x2E, 0xF5, 0xA6, 0x23));
    private static readonly Brush Amber = new SolidColorBrush(Color.FromRgb(0xF5, 0xA6, 0x23));

    private bool _sending;

    public TimeWindow()
    {
        InitializeComponent();
        Deactivated += (_, _) =>
        {
            if (!_sending)
                Hide();
        };
        SizeChanged += (_, _) => HudWindow.PlaceAbove(this);
    }

    /// <summary>Raised once the service has queued the request for the cashier.</summary>
    public event EventHandler? RequestSent;

    public void ShowNearHud()
    {
        // Rebuilt on every open, so the text follows a language change.
        FlowDirection = Strings.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        TitleLabel.Text = Strings.RequestMoreTime;
        ChoicePanel.Children.Clear();
        foreach (var minutes in Choices) ChoicePanel.Children.Add(ChoiceButton(minutes));
        SetError(null);
        Show();
        HudWindow.PlaceAbove(this);
        Activate();
    }

    public void HideNow() => Hide();

    private Border ChoiceButton(int minutes)
    {
        var button = new Border
        {
            Background = ChoiceBackground,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(0, 10, 0, 10),
            Margin = new Thickness(0, 0, 0, 8),
            Cursor = Cursors.Hand,
            Child = new TextBlock
            {
                Text = Strings.Minutes(minutes),
                Foreground = Amber,
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
            },
        };
        button.MouseLeftButtonUp += (_, _) => _ = SendAsync(minutes);
        return button;
    }

    private async Task SendAsync(int minutes)
    {
        // A second tap while the first request is on its way is ignored.
        if (_sending) return;
        _sending = true;
        ChoicePanel.IsEnabled = false;
        try
        {
            var response = await LocalCommand.SendAsync(new PcRequest
            {
                Cmd = "submit-time",
                Payload = new PcRequestPayload { Minutes = minutes },
            });
            if (response?.Ok == true)
            {
                Hide();
                RequestSent?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                SetError(response?.Error == "too many pending requests" ? Strings.TooManyPending : Strings.TimeAddFailed);
            }
        }
        finally
        {
            _sending = false;
            ChoicePanel.IsEnabled = true;
        }
    }

    private void SetError(string? text)
    {
        ErrorLabel.Text = text ?? "";
        ErrorLabel.Visibility = text is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnCloseClicked(object sender, MouseButtonEventArgs e) => HideNow();
}
