/*
 * Drives a café popup near the tray with two tabs: a menu where items are added to a cart with
 * steppers and sent as an order, and a read-only bill with an optional customer card. ShowOrder
 * and ShowBill go through ShowTab, which sets the tab, applies language and highlight, rebuilds
 * the list from CafeStore, then shows, anchors and activates the window. The cart dictionary is
 * shared state: menu rows read it, Bump writes it, UpdateFooter totals it, and OnSendClicked turns
 * it into a "submit-order" request. While a send is in flight, _sending keeps the window from
 * hiding on deactivation and disables the send button. A successful send swaps in the sent panel,
 * and a timer hides the window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Dalvidex.PcClient.Shared;

namespace Dalvidex.PcClient.Tray;

/// <summary>
/// The café order sheet / bill. A borderless activating window anchored just
/// above the tray; hides on deactivation unless an order is being sent.
/// </summary>
public partial class CafeWindow : Window
{
    /// <summary>
    /// Static brushes shared by every row built on every rebuild, so no new brush instances are
    /// created per row.
    /// </summary>
    private static readonly Brush Amber = new SolidColorBrush(Color.FromRgb(0xF5, 0xA6, 0x23));
    private static readonly Brush Dim = new SolidColorBrush(Color.FromArgb(0x99, 255, 255, 255));
    private static readonly Brush Faint = new SolidColorBrush(Color.FromArgb(0x22, 255, 255, 255));
    private static readonly Brush TabActive = new SolidColorBrush(Color.FromArgb(0x2E, 0xF5, 0xA6, 0x23));

    /// <summary>
    /// Cart quantities keyed by CartKey ("id|variationId"). Bump removes an entry at zero, so only
    /// positive counts are kept. The cart outlives rebuilds and tab switches; only BuildMenu
    /// pruning and a successful send shrink it.
    /// </summary>
    private readonly Dictionary<string, int> _cart = new();
    /// <summary>
    /// Maps a cart key to its quantity label in the currently built menu list, so Bump can update
    /// one label without a rebuild. It is cleared on every Rebuild because the rows are recreated.
    /// </summary>
    private readonly Dictionary<string, TextBlock> _qtyLabels = new();
    /// <summary>
    /// Keeps the sent panel up for 2.5 s before hiding. ShowTab and HideNow stop it so a pending
    /// tick cannot hide a window that was just reopened.
    /// </summary>
    private readonly DispatcherTimer _sentTimer = new() { Interval = TimeSpan.FromSeconds(2.5) };
    private bool _billTab;
    /// <summary>
    /// True only while the submit-order request is awaited. Deactivated and UpdateFooter both read
    /// it.
    /// </summary>
    private bool _sending;
    private CustomerSessionDto? _customer;

    public CafeWindow()
    {
        InitializeComponent();
        // One-shot behaviour: the timer stops itself on its first tick before hiding.
        _sentTimer.Tick += (_, _) =>
        {
            _sentTimer.Stop();
            Hide();
        };
        // Losing focus hides the window like a popup. This is skipped during a send so the window
        // stays up to show the sent panel or the error.
        Deactivated += (_, _) =>
        {
            if (!_sending)
                Hide();
        };
        // Anchoring uses ActualWidth and ActualHeight, so a rebuild that changes the height
        // re-anchors and keeps the bottom edge in place.
        SizeChanged += (_, _) => AnchorAboveHud();
    }

    public void ShowOrder() => ShowTab(false);

    public void ShowBill() => ShowTab(true);

    /// Refreshes the menu list when the order tab is open.
    public void RefreshMenu()
    {
        // When the window is hidden or on the other tab nothing is rebuilt; the next ShowTab
        // rebuilds anyway.
        if (IsVisible && !_billTab)
            Rebuild();
    }

    /// Rebuilds the bill when the bill tab is open, so a bill that changed
    /// while the tab is open shows correctly.
    public void RefreshBill()
    {
        if (IsVisible && _billTab)
            Rebuild();
    }

    /// Feed the session's customer so the Bill tab can show a
    /// "registered at the desk" card. Pass null between sessions (cleared).
    public void SetCustomer(CustomerSessionDto customer)
    {
        _customer = customer;
        // Rebuilds only if the bill tab is visible; otherwise the card appears on the next
        // ShowBill.
        RefreshBill();
    }

    public void HideNow()
    {
        _sentTimer.Stop();
        Hide();
    }

    private void ShowTab(bool billTab)
    {
        // _billTab must be set before ApplyLanguage and Rebuild, since both read it for the
        // highlight and for the menu-or-bill choice.
        _billTab = billTab;
        // Resets any sent state: stops a pending hide and puts the list back in place of the sent
        // panel.
        _sentTimer.Stop();
        SentPanel.Visibility = Visibility.Collapsed;
        ListScroll.Visibility = Visibility.Visible;
        ApplyLanguage();
        Rebuild();
        Show();
        // Anchoring after Show uses the window's laid-out size; SizeChanged corrects the position
        // again if the layout settles later.
        AnchorAboveHud();
        Activate();
    }

    private void ApplyLanguage()
    {
        FlowDirection = Strings.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        OrderTabLabel.Text = Strings.HudOrder;
        BillTabLabel.Text = Strings.HudBill;
        SendBtnLabel.Text = Strings.SendOrder;
        FooterTotalCaption.Text = Strings.Total;
        SentTitle.Text = Strings.OrderSentTitle;
        SentSub.Text = Strings.OrderSentSub;

        // The active tab gets a translucent amber background and amber label; the other gets no
        // background and a dimmed label.
        OrderTabBtn.Background = _billTab ? Brushes.Transparent : TabActive;
        OrderTabLabel.Foreground = _billTab ? Dim : Amber;
        BillTabBtn.Background = _billTab ? TabActive : Brushes.Transparent;
        BillTabLabel.Foreground = _billTab ? Amber : Dim;
    }

    /// above the tray, right-aligned to the monitor's work area.
    private void AnchorAboveHud()
    {
        // WorkArea excludes the taskbar. Example: right 1920 and bottom 1040 with a 360×500 window
        // give Left 1544 and Top 468, which is a 16 px side margin and a 72 px gap above the
        // bottom.
        var area = SystemParameters.WorkArea;
        Left = area.Right - ActualWidth - 16;
        Top = area.Bottom - ActualHeight - 72;
    }

    private void OnOrderTabClicked(object sender, MouseButtonEventArgs e) => ShowTab(false);

    private void OnBillTabClicked(object sender, MouseButtonEventArgs e) => ShowTab(true);

    private void OnCloseClicked(object sender, MouseButtonEventArgs e) => HideNow();

    private void Rebuild()
    {
        ListPanel.Children.Clear();
        _qtyLabels.Clear();
        // Any error from the previous view is cleared on every rebuild.
        SetError(null);
        if (_billTab)
            BuildBill();
        else
            BuildMenu();
    }

    private void BuildMenu()
    {
        OrderFooter.Visibility = Visibility.Visible;
        var menu = CafeStore.TryGetMenu();
        // With no menu, or an empty one, the footer is hidden and a placeholder is shown. The cart
        // is not pruned in this case.
        if (menu == null || menu.Items.Count == 0)
        {
            OrderFooter.Visibility = Visibility.Collapsed;
            ListPanel.Children.Add(EmptyLine(Strings.MenuEmpty));
            return;
        }
        // Drops cart entries whose item is no longer on the menu. OnSendClicked sends every cart
        // entry, so stale ones would otherwise still be submitted.
        var liveKeys = new HashSet<string>(menu.Items.Select(CartKey));
        foreach (var key in _cart.Keys.Where(k => !liveKeys.Contains(k)).ToList())
            _cart.Remove(key);

        // A header is emitted whenever the category differs from the previous item's, so grouping
        // relies on menu order. A category split across separated items gets two headers. A null
        // or empty category shows a bullet.
        string? category = null;
        foreach (var item in menu.Items)
        {
            if (item.Category != category)
            {
                category = item.Category;
                ListPanel.Children.Add(new TextBlock
                {
                    Text = string.IsNullOrEmpty(category) ? "•" : category,
                    Foreground = Amber,
                    FontSize = 11,
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(16, 12, 16, 2),
                });
            }
            ListPanel.Children.Add(MenuRow(item, menu));
        }
        UpdateFooter(menu);
    }

    private UIElement MenuRow(CafeMenuItem item, CafeMenu menu)
    {
        var key = CartKey(item);
        var grid = new Grid { Margin = new Thickness(16, 6, 16, 6) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = item.Name,
            Foreground = Brushes.White,
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
        });
        text.Children.Add(new TextBlock
        {
            Text = Strings.CustomerMoney(item.Price, menu.CurrencyEn, menu.CurrencyAr),
            Foreground = Dim,
            FontSize = 12,
            Margin = new Thickness(0, 1, 0, 0),
        });
        grid.Children.Add(text);

        var stepper = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(stepper, 1);
        // The quantity comes from the persisted cart, so rebuilt rows keep earlier choices.
        var qty = new TextBlock
        {
            Text = QtyOf(key).ToString(),
            Foreground = QtyOf(key) > 0 ? Brushes.White : Dim,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Width = 26,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _qtyLabels[key] = qty;
        // The lambdas capture the key and this menu instance, so footer totals use the menu as it
        // was when the row was built.
        stepper.Children.Add(StepButton("−", () => Bump(key, -1, menu)));
        stepper.Children.Add(qty);
        stepper.Children.Add(StepButton("+", () => Bump(key, +1, menu)));
        grid.Children.Add(stepper);
        return grid;
    }

    private Border StepButton(string glyph, Action onClick)
    {
        var btn = new Border
        {
            Width = 28,
            Height = 28,
            CornerRadius = new CornerRadius(14),
            Background = Faint,
            Cursor = Cursors.Hand,
        };
        btn.Child = new TextBlock
        {
            Text = glyph,
            Foreground = Brushes.White,
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        btn.MouseLeftButtonUp += (_, e) =>
        {
            // Marking the event handled stops the click from bubbling to the row's parents.
            e.Handled = true;
            onClick();
        };
        return btn;
    }

    private void Bump(string key, int delta, CafeMenu menu)
    {
        // Quantity is kept within 0–99: 99 + 1 stays 99, and 0 − 1 stays 0. A zero result removes
        // the entry rather than storing 0.
        var qty = Math.Clamp(QtyOf(key) + delta, 0, 99);
        if (qty == 0)
            _cart.Remove(key);
        else
            _cart[key] = qty;
        if (_qtyLabels.TryGetValue(key, out var label))
        {
            label.Text = qty.ToString();
            label.Foreground = qty > 0 ? Brushes.White : Dim;
        }
        // Any edit clears a previous send error.
        SetError(null);
        UpdateFooter(menu);
    }

    private int QtyOf(string key) => _cart.TryGetValue(key, out var q) ? q : 0;

    /// <summary>
    /// A null VariationId concatenates as empty, e.g. "42|"; OnSendClicked splits the key back at
    /// the first '|'.
    /// </summary>
    private static string CartKey(CafeMenuItem item) => item.Id + "|" + item.VariationId;

    private void UpdateFooter(CafeMenu menu)
    {
        // Sums price × count for cart entries found in the menu; unmatched keys add nothing.
        // Example: 2 × 15 + 1 × 7.5 = 37.5.
        double total = 0;
        foreach (var (key, count) in _cart)
        {
            var item = menu.Items.FirstOrDefault(m => CartKey(m) == key);
            if (item != null)
                total += item.Price * count;
        }
        FooterTotal.Text = Strings.CustomerMoney(total, menu.CurrencyEn, menu.CurrencyAr);
        // Sending needs a positive total, so a cart of zero-priced items cannot be sent. The
        // button is disabled through hit testing and faded to 0.4 opacity.
        var canSend = total > 0 && !_sending;
        SendBtn.Opacity = canSend ? 1 : 0.4;
        SendBtn.IsHitTestVisible = canSend;
    }

    private async void OnSendClicked(object sender, MouseButtonEventArgs e)
    {
        var menu = CafeStore.TryGetMenu();
        // The _sending check stops a second click from submitting twice.
        if (menu == null || _cart.Count == 0 || _sending)
            return;

        // Rebuilds the order DTO from each key: "42|7" gives Id 42 and VariationId 7, while "42|"
        // gives VariationId null.
        var items = _cart.Select(entry =>
        {
            var parts = entry.Key.Split('|', 2);
            return new CafeOrderItemDto
            {
                Id = parts[0],
                VariationId = parts.Length > 1 && parts[1].Length > 0 ? parts[1] : null,
                Qty = entry.Value,
            };
        }).ToList();

        // Set before the await and pushed through UpdateFooter, so the button is disabled for the
        // whole request.
        _sending = true;
        UpdateFooter(menu);
        try
        {
            var response = await LocalCommand.SendAsync(new PcRequest
            {
                Cmd = "submit-order",
                Payload = new PcRequestPayload { OrderItems = items },
            });
            // A null response counts as failure.
            if (response?.Ok == true)
            {
                _cart.Clear();
                ListScroll.Visibility = Visibility.Collapsed;
                OrderFooter.Visibility = Visibility.Collapsed;
                SentPanel.Visibility = Visibility.Visible;
                _sentTimer.Start();
            }
            else
            {
                // One specific error string from the response gets its own message; every other
                // failure shows the generic one.
                SetError(response?.Error == "too many pending requests"
                    ? Strings.TooManyPending
                    : Strings.OrderFailed);
            }
        }
        catch
        {
            // Catching here keeps exceptions from escaping this async void handler onto the
            // dispatcher.
            SetError(Strings.OrderFailed);
        }
        finally
        {
            // On success the footer refresh is skipped because the footer is hidden and the cart
            // is empty.
            _sending = false;
            if (SentPanel.Visibility != Visibility.Visible)
                UpdateFooter(menu);
        }
    }

    private void SetError(string? text)
    {
        FooterError.Text = text ?? "";
        // Null becomes an empty string, and empty text collapses the error line.
        FooterError.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void BuildBill()
    {
        // The bill tab has no order footer. The customer card is shown even when there is no open
        // bill.
        OrderFooter.Visibility = Visibility.Collapsed;
        var customer = _customer;
        if (customer != null)
            ListPanel.Children.Add(CustomerCard(customer));

        var bill = CafeStore.TryGetBill();
        if (bill == null || !bill.Open)
        {
            ListPanel.Children.Add(EmptyLine(Strings.NoActiveBill));
            return;
        }
        // A time-charge row appears for limited sessions even when their time cost is zero.
        if (bill.Limited || bill.TimeCost > 0)
            ListPanel.Children.Add(BillRow(Strings.TimeCharge, null, bill.TimeCost, bill));
        foreach (var line in bill.Lines)
        {
            // The Arabic name is used only when the UI is Arabic and the line has one.
            var name = Strings.IsArabic && !string.IsNullOrEmpty(line.NameAr) ? line.NameAr : line.Name;
            ListPanel.Children.Add(BillRow(name, line.Qty, line.Total, bill));
        }
        if (bill.Discount > 0)
            ListPanel.Children.Add(BillRow(Strings.Discount, null, -bill.Discount, bill));

        ListPanel.Children.Add(new Border
        {
            Height = 1,
            Background = Faint,
            Margin = new Thickness(16, 8, 16, 8),
        });
        var totalRow = new Grid { Margin = new Thickness(16, 0, 16, 12) };
        totalRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        totalRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        totalRow.Children.Add(new TextBlock
        {
            Text = Strings.Total,
            Foreground = Brushes.White,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        });
        var total = new TextBlock
        {
            Text = Strings.CustomerMoney(bill.Total, bill.CurrencyEn, bill.CurrencyAr),
            Foreground = Amber,
            FontSize = 20,
            FontWeight = FontWeights.Bold,
        };
        Grid.SetColumn(total, 1);
        totalRow.Children.Add(total);
        ListPanel.Children.Add(totalRow);
    }

    /// <summary>
    /// "Registered at the desk" card on the bill tab.
    /// </summary>
    private UIElement CustomerCard(CustomerSessionDto customer)
    {
        // Local helper that formats amounts in the customer's own currency pair.
        string Money(double amount) => Strings.CustomerMoney(amount, customer.CurrencyEn, customer.CurrencyAr);

        var inner = new StackPanel();
        inner.Children.Add(new TextBlock
        {
            Text = customer.Name,
            Foreground = Brushes.White,
            FontSize = 17,
            FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap,
        });
        inner.Children.Add(new TextBlock
        {
            Text = Strings.CustomerRegistered,
            Foreground = Amber,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 2, 0, 8),
        });
        inner.Children.Add(CardRow(Strings.CustomerCardBalance, Money(customer.Balance), emphasized: true));
        inner.Children.Add(CardRow(Strings.CustomerCardSpent, Money(customer.SessionSpent)));
        inner.Children.Add(CardRow(Strings.CustomerCardLeft, Money(customer.RemainingAmount), emphasized: true));
        inner.Children.Add(CardRow(Strings.CustomerCardTimeLeft, Strings.Minutes(customer.RemainingMinutes)));
        // Membership rows appear only when a membership name is set. Free hours show only when the
        // total is positive, formatted like "1.5 / 10".
        if (!string.IsNullOrEmpty(customer.MembershipName))
        {
            inner.Children.Add(CardRow(Strings.CustomerCardMembership, customer.MembershipName));
            if (customer.FreeHoursTotal > 0)
                inner.Children.Add(CardRow(Strings.CustomerCardFreeHours,
                    $"{customer.FreeHoursUsed:0.##} / {customer.FreeHoursTotal:0.##}"));
            if (!string.IsNullOrEmpty(customer.MembershipEnds))
                inner.Children.Add(CardRow(Strings.CustomerCardMembershipEnds, customer.MembershipEnds));
        }
        inner.Children.Add(CardRow(Strings.CustomerCardVisits, customer.Visits.ToString()));
        inner.Children.Add(CardRow(Strings.CustomerCardTotalSpent, Money(customer.TotalSpent)));
        inner.Children.Add(CardRow(Strings.CustomerCardPhone, customer.Phone));
        if (!string.IsNullOrEmpty(customer.Email))
            inner.Children.Add(CardRow(Strings.CustomerCardEmail, customer.Email));

        return new Border
        {
            Background = Faint,
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(12, 0, 12, 10),
            Padding = new Thickness(12, 10, 12, 10),
            Child = inner,
        };
    }

    private static UIElement CardRow(string label, string value, bool emphasized = false)
    {
        var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(new TextBlock
        {
            Text = label,
            Foreground = Dim,
            FontSize = 13,
        });
        var valueText = new TextBlock
        {
            Text = value,
            Foreground = emphasized ? Amber : Brushes.White,
            FontSize = 13,
            FontWeight = emphasized ? FontWeights.Bold : FontWeights.SemiBold,
            FlowDirection = FlowDirection.LeftToRight,
        };
        Grid.SetColumn(valueText, 1);
        row.Children.Add(valueText);
        return row;
    }

    private UIElement BillRow(string name, double? qty, double amount, CafeBill bill)
    {
        var row = new Grid { Margin = new Thickness(16, 5, 16, 5) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var nameText = new TextBlock
        {
            Text = (qty is { } q ? q.ToString("0.##", CultureInfo.InvariantCulture) + "× " : "") + name,
            Foreground = Brushes.White,
            FontSize = 13.5,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        row.Children.Add(nameText);
        var amountText = new TextBlock
        {
            Text = (amount < 0 ? "− " : "") + Strings.CustomerMoney(Math.Abs(amount), bill.CurrencyEn, bill.CurrencyAr),
            Foreground = amount < 0 ? new SolidColorBrush(Color.FromRgb(0x4A, 0xC4, 0x7A)) : Dim,
            FontSize = 13.5,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0),
        };
        Grid.SetColumn(amountText, 1);
        row.Children.Add(amountText);
        return row;
    }

    /// <summary>
    /// Centered placeholder used when there is no menu or no open bill.
    /// </summary>
    private TextBlock EmptyLine(string text) =>
        new()
        {
            Text = text,
            Foreground = Dim,
            FontSize = 14,
            Margin = new Thickness(24, 36, 24, 40),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
        };
}
