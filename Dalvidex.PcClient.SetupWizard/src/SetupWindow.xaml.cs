using Dalvidex.PcClient.Shared;

using System.Net;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Dalvidex.PcClient.SetupWizard;

/// <summary>
/// Walks the cashier through first install: prove you are Tech, confirm the PC will
/// always be at the same address, then read back the code they pair it with.
/// </summary>
public partial class SetupWindow : Window
{
    // Steps counted in the footer; the password gate is not one of them.
    private const int PageCount = 2;
    private const int DeviceIdPollLimit = 30;
    private const string MissingValue = "—";

    private readonly IReadOnlyList<NetworkAdapter> _adaptersAtStart;
    private readonly NetworkConfigurator _configurator = new(SetupLog.Write);
    private readonly DispatcherTimer _deviceIdPoll = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly DispatcherTimer _lockWatch = new() { Interval = TimeSpan.FromSeconds(2) };

    private IReadOnlyList<NetworkAdapter> _adapters;
    private NetworkAdapter? _adapter;
    private IPAddress? _suggestedAddress;
    private bool _advancedShown;
    private bool _busy;
    private bool _checkingLock;
    private bool _findingFreeAddress;
    private bool _fillingFields;     // set while code rewrites the boxes, so the cashier's edits stand out
    private bool _addressEdited;     // the cashier typed an address; stop overwriting it
    private int _suggestionRun;      // newest suggestion wins; a finished-late probe is discarded
    private int _deviceIdPolls;

    /// <summary>
    /// `AdminPassword.IsSet()` is read once, when the window is built, to pick the first page.
    /// </summary>
    private WizardPage _page = AdminPassword.IsSet() ? WizardPage.Gate : WizardPage.Network;
    private DateTime _lastInputAtUtc = DateTime.UtcNow;

    // How long a linked PC may sit without input before first setup counts as over.
    private static readonly TimeSpan LinkedIdleLimit = TimeSpan.FromMinutes(3);

    public SetupWindow()
    {
        InitializeComponent();

        _adaptersAtStart = NetworkAdapters.Usable();
        _adapters = _adaptersAtStart;
        _adapter = _adapters.FirstOrDefault();

        // The footer label depends on whether the boxes match the adapter, so every edit in any
        // box re-evaluates it.
        foreach (var box in new[] { AddressBox, MaskBox, GatewayBox, PrimaryDnsBox, SecondaryDnsBox })
            box.TextChanged += (_, _) => RenderFooter();
        // This is added after the footer handler, so on an address edit the footer updates first
        // and then the note.
        AddressBox.TextChanged += (_, _) => OnAddressTyped();

        _deviceIdPoll.Tick += OnDeviceIdPoll;
        _lockWatch.Tick += OnLockWatch;
        // Closing is refused while a network change is in progress, so the window cannot go away
        // halfway through applying an address.
        Closing += (_, e) => e.Cancel = _busy;
        Closed += (_, _) => OnClosedForGood();
        // Any click or key press counts as someone still at the window.
        PreviewMouseDown += (_, _) => _lastInputAtUtc = DateTime.UtcNow;
        PreviewKeyDown += (_, _) => _lastInputAtUtc = DateTime.UtcNow;
        Loaded += (_, _) => OnShown();

        FillAddressFields();
        // A machine that has never had a master password goes straight to the network page.
        // Otherwise you type it once and everything behind it is yours for the run.
        ShowPage(_page);
    }

    private void OnShown()
    {
        // Setting and then clearing `Topmost` brings the window to the front once without keeping
        // it above other windows.
        Topmost = true;
        Activate();
        Topmost = false;

        _lockWatch.Start();
        // On the gate page the address search waits until the password is accepted;
        // `EnterWithMasterPassword` starts it.
        if (_page == WizardPage.Gate) GatePasswordBox.Focus();
        else SuggestFreeAddress();
    }

    private void OnClosedForGood()
    {
        _deviceIdPoll.Stop();
        _lockWatch.Stop();
        SetupHold.End();
    }

    private bool FirstSetupIsOver()
    {
        // Ordinary launches have no hold.
        if (SetupHold.StartedAtUtc() is null || !File.Exists(DeviceIdentity.ClaimedFlagPath)) return false;
        // First setup ends on reaching Done, or after 3 minutes with no click or key press. The
        // idle clock only counts once the claimed-flag file exists.
        return _page == WizardPage.Done || DateTime.UtcNow - _lastInputAtUtc >= LinkedIdleLimit;
    }

    /// <summary>
    /// Closes the window once first setup is over, or as soon as this PC is locked.
    /// </summary>
    private async void OnLockWatch(object? sender, EventArgs e)
    {
        // Ticks come every 2 seconds, but the lock check is awaited and may take longer. This flag
        // keeps a second tick from running the same checks and calling `Close()` twice.
        if (_checkingLock) return;
        _checkingLock = true;
        try
        {
            if (FirstSetupIsOver())
            {
                SetupLog.Write("this PC is linked to the cashier app and setup is finished — closing");
                Close();
                return;
            }
            if (!await LocalService.IsLockedAsync()) return;
            SetupLog.Write("this PC is locked — closing so the window never outlives the lock");
            Close();
        }
        finally
        {
            _checkingLock = false;
        }
    }

    /// <summary>
    /// Looks for an address nothing on the network has used, and offers it.
    ///
    /// Only runs for an adapter on automatic addressing. Whatever the cashier has
    /// already typed is never replaced by the offer.
    /// </summary>
    private async void SuggestFreeAddress()
    {
        // Each call takes a new run number. Only the call whose number is still the newest may
        // write `_suggestedAddress` after its await, so a slow probe for an adapter the cashier
        // has since left cannot fill the box.
        var run = ++_suggestionRun;
        var adapter = _adapter;
        _suggestedAddress = null;
        // A search only runs for an adapter on automatic addressing. For a fixed adapter the flag
        // stays false and the box keeps the address it already has.
        _findingFreeAddress = adapter?.Addressing?.IsAutomatic == true;
        RenderAddressNote();
        RenderFooter();

        if (adapter is null || !_findingFreeAddress) return;

        IPAddress? suggestion = null;
        try
        {
            suggestion = await _configurator.SuggestFreeAddressAsync(adapter.Addressing);
        }
        catch (Exception e)
        {
            SetupLog.Write($"could not look for a free address: {e.Message}");
        }

        // A different adapter or a fresh "Retry" asked since; this answer is stale.
        if (run != _suggestionRun) return;

        // This is only reached by the newest run, so clearing the flag here cannot end a search
        // that a later call started.
        _findingFreeAddress = false;
        _suggestedAddress = suggestion;

        // Never overwrite something the cashier is already typing.
        if (suggestion is not null && !_addressEdited) SetAddress(suggestion.ToString());

        RenderAddressNote();
        RenderFooter();
    }

    private void SetAddress(string address)
    {
        // `OnAddressTyped` reads this flag to tell code writes from cashier typing. It must be set
        // before the assignment and cleared after it, or the suggestion itself would count as an
        // edit.
        _fillingFields = true;
        AddressBox.Text = address;
        _fillingFields = false;
    }

    private void OnAddressTyped()
    {
        if (!_fillingFields) _addressEdited = true;
        RenderAddressNote();
    }

    // ---- Rendering --------------------------------------------------------

    private void Render()
    {
        Root.FlowDirection = SetupStrings.Arabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        AppTitleText.Text = SetupStrings.AppTitle;
        InstalledText.Text = SetupStrings.Installed(InstalledVersion());
        LanguageButton.Content = SetupStrings.OtherLanguage;

        GateTitleText.Text = SetupStrings.GateTitle;
        GateIntroText.Text = SetupStrings.GateIntro;
        GatePasswordLabelText.Text = SetupStrings.GateTitle;

        RenderNetworkPage();
        RenderDonePage();
        RenderFooter();
    }

    private void RenderNetworkPage()
    {
        NetworkTitleText.Text = SetupStrings.NetworkTitle;
        NetworkIntroText.Text = SetupStrings.NetworkIntro;
        NoNetworkTitleText.Text = SetupStrings.NoNetworkTitle;
        NoNetworkHintText.Text = SetupStrings.NoNetworkHint;
        RetryButton.Content = SetupStrings.TryAgain;

        ConnectionCaptionText.Text = SetupStrings.Connection;
        CurrentCaptionText.Text = SetupStrings.CurrentAddress;
        FixedTitleText.Text = SetupStrings.FixedTitle;
        FixedHintText.Text = SetupStrings.FixedHint;
        AddressLabelText.Text = SetupStrings.IpAddress;
        AdvancedButton.Content = _advancedShown ? SetupStrings.HideAdvanced : SetupStrings.ShowAdvanced;
        MaskLabelText.Text = SetupStrings.SubnetMask;
        GatewayLabelText.Text = SetupStrings.Gateway;
        PrimaryDnsLabelText.Text = SetupStrings.PrimaryDns;
        SecondaryDnsLabelText.Text = SetupStrings.SecondaryDns;
        TipText.Text = SetupStrings.ReservationTip;
        RenderAddressNote();

        NoNetworkPanel.Visibility = Shown(_adapter is null);
        NetworkForm.Visibility = Shown(_adapter is not null);
        if (_adapter is null) return;

        ConnectionNameText.Text = _adapter.Name;
        CurrentAddressText.Text = _adapter.Addressing.Address.ToString();
        CurrentModeText.Text = ModeName(_adapter.Addressing);
        AdvancedFields.Visibility = Shown(_advancedShown);

        RenderAdapterChips();
    }

    private void RenderAddressNote()
    {
        var note = AddressNote();
        PrefilledNoteText.Text = note;
        PrefilledNoteText.Visibility = Shown(note.Length > 0);
    }

    /// <summary>
    /// Says where the address in the box came from, or that the machine already has this
    /// one and nothing will change. Cleared the moment the cashier writes their own.
    /// </summary>
    private string AddressNote()
    {
        if (_adapter is null) return "";
        if (_findingFreeAddress) return SetupStrings.FindingFreeAddress;

        var typed = AddressBox.Text.Trim();
        var current = _adapter.Addressing;

        // The suggestion note is checked before the current-address note, because the suggested
        // text is what the box most often holds right after a search.
        if (_suggestedAddress is not null && typed == _suggestedAddress.ToString())
            return SetupStrings.SuggestedNote(current.Address.ToString());

        if (typed == current.Address.ToString())
            return current.IsAutomatic ? SetupStrings.CurrentAddressNote : SetupStrings.AlreadyFixedNote;

        return "";
    }

    private void RenderAdapterChips()
    {
        AdapterChips.Children.Clear();
        // The chips are shown only when there is more than one usable adapter. With one or none,
        // the choice is implied.
        AdapterChips.Visibility = Shown(_adapters.Count > 1);
        if (_adapters.Count <= 1) return;

        foreach (var adapter in _adapters)
        {
            var chip = new System.Windows.Controls.RadioButton
            {
                Style = (Style)FindResource("ChipRadio"),
                GroupName = "Adapter",
                Content = adapter.Name,
                Tag = adapter,
                IsChecked = adapter.Index == _adapter?.Index,
            };
            chip.Checked += OnAdapterChosen;
            AdapterChips.Children.Add(chip);
        }
    }

    private void RenderDonePage()
    {
        DoneTitleText.Text = SetupStrings.DoneTitle;
        DeviceIdCaptionText.Text = SetupStrings.DeviceId;
        PcNameCaptionText.Text = SetupStrings.PcName;
        AddressCaptionText.Text = SetupStrings.Address;
        NextStepsTitleText.Text = SetupStrings.NextStepsTitle;
        LinkedText.Text = SetupStrings.AlreadyLinked;
        ChangeLaterText.Text = SetupStrings.ChangeLater;

        PcNameValueText.Text = Environment.MachineName;
        RenderDeviceId();

        // Shows whatever the adapter holds now, not what this run asked for - if the
        // change was refused, restored or never needed, the screen says so instead of
        // panning a result that never happened.
        var current = _adapter?.Addressing;
        AddressTile.Visibility = Shown(current is not null);
        AddressValueText.Text = current?.Address.ToString() ?? "";
        AddressModeText.Text = current is null ? "" : ModeName(current);

        var alreadyLinked = File.Exists(DeviceIdentity.ClaimedFlagPath);

        // A PC already linked to the cashier app gets a note when its address has changed.
        var addressAtStart = _adaptersAtStart.FirstOrDefault(a => a.Index == _adapter?.Index)?.Addressing.Address;
        // The note compares the address this adapter had when the window opened with what it holds
        // now. It is shown only for an already linked PC, and only when both addresses are known.
        var changed = alreadyLinked && current is not null && addressAtStart is not null
                      && !addressAtStart.Equals(current.Address);
        AddressChangedNote.Visibility = Shown(changed);
        AddressChangedText.Text = changed
            ? SetupStrings.AddressChanged(addressAtStart!.ToString(), current!.Address.ToString())
            : "";
        LinkedText.Visibility = Shown(alreadyLinked);
        NextStepsPanel.Visibility = Shown(!alreadyLinked);
        NextStepsList.ItemsSource = NextSteps().Select((text, i) => new SetupStep(i + 1, text)).ToList();
    }

    /// <summary>What to do in the cashier app to link this PC.</summary>
    private static IEnumerable<string> NextSteps()
    {
        yield return SetupStrings.StepOpenDevices;
        yield return SetupStrings.StepChooseGamingPc;
        yield return SetupStrings.StepFindOnNetwork;
        // The master-password step is listed only while no password is set on this PC.
        if (!AdminPassword.IsSet()) yield return SetupStrings.StepMasterPassword;
    }

    /// <summary>True once the code exists, so polling can stop early.</summary>
    private bool RenderDeviceId()
    {
        var deviceId = DeviceIdentity.TryLoad();
        var assigned = !string.IsNullOrWhiteSpace(deviceId);
        // Until a code exists, the tile shows `MissingValue` rather than an empty line.
        DeviceIdValueText.Text = assigned ? deviceId! : MissingValue;
        return assigned;
    }

    private void RenderFooter()
    {
        // The Done page counts as step 2 and the network page as step 1, out of `PageCount` (2).
        // On the gate page this text is hidden.
        StepText.Text = SetupStrings.StepOf(_page == WizardPage.Done ? 2 : 1, PageCount);
        StepText.Visibility = Shown(_page != WizardPage.Gate);

        BackButton.Content = SetupStrings.Back;
        BackButton.Visibility = Shown(_page == WizardPage.Done);
        NextButton.Content = _page switch
        {
            WizardPage.Gate => SetupStrings.Continue,
            WizardPage.Done => SetupStrings.Finish,
            _ => WouldChangeNetwork() ? SetupStrings.SaveAndContinue : SetupStrings.Next,
        };
        // A PC that already holds the right address needs nothing done, so "Next"
        // is what advances. While an address is still being looked for there is nothing
        // to move on from yet.
        NextButton.IsEnabled = !_busy && (_page != WizardPage.Network || CanFixAddressNow());
    }

    /// <summary>True when there is an adapter and no free-address search is running.</summary>
    private bool CanFixAddressNow() => _adapter is not null && !_findingFreeAddress;

    /// <summary>False when the machine already has exactly this address, which is the common case.</summary>
    private bool WouldChangeNetwork()
    {
        if (_adapter is null) return false;
        ReadPlan(out var plan);
        // A plan that does not parse also counts as a change. The button then reads "Save and
        // continue", and clicking it shows the problem instead of advancing.
        return plan is null || !plan.Matches(_adapter.Addressing);
    }

    /// <summary>Checks what the boxes say without changing anything.</summary>
    private AddressProblem ReadPlan(out StaticAddressPlan? plan) => StaticAddressPlan.TryCreate(
        AddressBox.Text, MaskBox.Text, GatewayBox.Text, PrimaryDnsBox.Text, SecondaryDnsBox.Text, out plan);

    private void FillAddressFields()
    {
        var addressing = _adapter?.Addressing;
        _fillingFields = true;
        AddressBox.Text = addressing?.Address.ToString() ?? "";
        MaskBox.Text = addressing?.Mask.ToString() ?? "";
        GatewayBox.Text = addressing?.Gateway?.ToString() ?? "";
        PrimaryDnsBox.Text = addressing?.DnsServers.ElementAtOrDefault(0)?.ToString() ?? "";
        SecondaryDnsBox.Text = addressing?.DnsServers.ElementAtOrDefault(1)?.ToString() ?? "";
        _fillingFields = false;
        // This is reset after the fill so that the next suggestion may replace what was just
        // filled in.
        _addressEdited = false;
    }

    // ---- Wizard navigation ------------------------------------------------

    private void ShowPage(WizardPage page)
    {
        _page = page;
        GatePage.Visibility = Shown(page == WizardPage.Gate);
        NetworkPage.Visibility = Shown(page == WizardPage.Network);
        DonePage.Visibility = Shown(page == WizardPage.Done);

        // The poll is stopped on every page change. Only Done restarts it, with the count reset,
        // so it runs at most `DeviceIdPollLimit` (30) ticks of 1 second, about 30 seconds.
        _deviceIdPoll.Stop();
        if (page == WizardPage.Done)
        {
            _deviceIdPolls = 0;
            _deviceIdPoll.Start();
        }

        Render();
    }

    /// <summary>
    /// Prefers the adapter already chosen, falling back to the first usable one - so a
    /// "Retry" after plugging a cable in does not lose the cashier's place.
    /// </summary>
    private void ReloadAdapters()
    {
        var selectedIndex = _adapter?.Index;
        _adapters = NetworkAdapters.Usable();
        _adapter = _adapters.FirstOrDefault(a => a.Index == selectedIndex)
                   ?? _adapters.FirstOrDefault();
    }

    private async void OnNextClicked(object sender, RoutedEventArgs e)
    {
        // Enter reaches this through `IsDefault`, so the busy guard is needed here as well as on
        // the disabled button.
        if (_busy) return;

        if (_page == WizardPage.Done)
        {
            Close();
            return;
        }

        if (_page == WizardPage.Gate)
        {
            EnterWithMasterPassword();
            return;
        }

        // The button can be enabled a moment before a search starts, so this repeats the
        // `CanFixAddressNow` check.
        if (_adapter is null || !CanFixAddressNow()) return;

        ShowError(null);
        try
        {
            if (await FixAddressAsync(_adapter)) ShowPage(WizardPage.Done);
        }
        catch (Exception ex)
        {
            // Unexpected failure - re-read what the adapter holds now.
            SetupLog.Write($"network step failed: {ex}");
            // After an unexpected error the adapter list is read again, so the page shows what the
            // adapter actually holds.
            ReloadAdapters();
            ShowError(SetupStrings.RestoreFailed);
        }
        finally
        {
            // This always clears the busy state and redraws, including after an error or a refused
            // change, so the form never stays disabled.
            SetBusy(null);
            Render();
        }
    }

    /// <summary>OK only when it matches what this PC stores - nothing in this window ever lets a cashier past.</summary>
    private void EnterWithMasterPassword()
    {
        // A wrong password clears the box and keeps the gate page. There is no limit on retries in
        // this window.
        if (!AdminPassword.Verify(GatePasswordBox.Password))
        {
            SetupLog.Write("master password rejected");
            GatePasswordBox.Clear();
            GateErrorText.Text = SetupStrings.WrongPassword;
            GateErrorText.Visibility = Visibility.Visible;
            GatePasswordBox.Focus();
            return;
        }

        GatePasswordBox.Clear();
        GateErrorText.Visibility = Visibility.Collapsed;
        ShowPage(WizardPage.Network);
        // This runs after `ShowPage`, so the search sees the network page and the adapter chosen
        // at startup.
        SuggestFreeAddress();
    }

    /// <summary>
    /// Applies the cashier's address and returns whether it stuck.
    /// </summary>
    private async Task<bool> FixAddressAsync(NetworkAdapter adapter)
    {
        var problem = ReadPlan(out var plan);
        if (plan is null)
        {
            // Open Advanced unless the problem is in the address box itself.
            _advancedShown |= problem != AddressProblem.InvalidAddress
                              && problem != AddressProblem.ReservedAddress;
            ShowError(SetupStrings.Describe(problem,
                GatewayBox.Text.Trim()));
            return false;
        }

        // Already exactly this address: nothing to save. Continue to Done and show
        // the real current address.
        if (plan.Matches(adapter.Addressing))
            return true;

        SetBusy(SetupStrings.Checking);
        // The callback switches the busy text from checking to saving while the same call is still
        // running.
        var outcome = await _configurator.UseStaticAsync(adapter, plan,
            () => SetBusy(SetupStrings.Saving));

        // The adapters are reloaded before the outcome is read, so the Done page and any error
        // show the adapter's real settings, whatever the outcome.
        ReloadAdapters();
        switch (outcome)
        {
            case ApplyOutcome.Applied:
                return true;

            case ApplyOutcome.AddressInUse:
                // Nothing was changed - the cashier can simply pick another address.
                ShowError(SetupStrings.AddressInUse(plan.Address.ToString()));
                return false;

            case ApplyOutcome.RestoredPrevious:
                ShowError(SetupStrings.SettingsDidNotWork);
                return false;

            default:
                ShowError(SetupStrings.RestoreFailed);
                return false;
        }
    }

    private void SetBusy(string? message)
    {
        _busy = message is not null;
        BusyText.Text = message ?? "";
        BusyPanel.Visibility = Shown(_busy);
        NetworkForm.IsEnabled = !_busy;
        LanguageButton.IsEnabled = !_busy;
        CloseButton.IsEnabled = !_busy;
        RenderFooter();
    }

    private void ShowError(string? message)
    {
        ErrorText.Text = message ?? "";
        ErrorText.Visibility = Shown(!string.IsNullOrEmpty(message));
    }

    // ---- Handlers ---------------------------------------------------------

    private void OnDeviceIdPoll(object? sender, EventArgs e)
    {
        // The poll stops as soon as a code appears, or after the 30th tick without one.
        if (RenderDeviceId() || ++_deviceIdPolls >= DeviceIdPollLimit)
            _deviceIdPoll.Stop();
    }

    /// <summary>User action only: fill the box with a free address. <see cref="RenderNetworkPage"/> must not call this.</summary>
    private void OnAdapterChosen(object sender, RoutedEventArgs e)
    {
        // Rebuilding the chips sets `IsChecked` before the handler is attached, so a redraw does
        // not fire this. Re-picking the current adapter is ignored.
        if (sender is not System.Windows.Controls.RadioButton { Tag: NetworkAdapter adapter }
            || adapter.Index == _adapter?.Index) return;

        _adapter = adapter;
        ShowError(null);
        // The boxes are refilled from the new adapter and the edited flag is cleared, so its
        // suggestion may fill the address box.
        FillAddressFields();
        Render();
        SuggestFreeAddress();
    }

    private void OnAdvancedClicked(object sender, RoutedEventArgs e)
    {
        _advancedShown = !_advancedShown;
        RenderNetworkPage();
    }

    private void OnRetryClicked(object sender, RoutedEventArgs e)
    {
        ReloadAdapters();
        FillAddressFields();
        Render();
        SuggestFreeAddress();
    }

    private void OnLanguageClicked(object sender, RoutedEventArgs e)
    {
        SetupStrings.Arabic = !SetupStrings.Arabic;
        ShowError(null);
        // The check is what flips this visible; rewriting it on every toggle put a
        // stale "wrong password" under a screen that knows nothing about passwords.
        if (GateErrorText.Visibility == Visibility.Visible)
            GateErrorText.Text = SetupStrings.WrongPassword;
        Render();
    }

    private void OnBackClicked(object sender, RoutedEventArgs e) => ShowPage(WizardPage.Network);

    private void OnCloseClicked(object sender, RoutedEventArgs e) => Close();

    private void OnHeaderMouseDown(object sender, MouseButtonEventArgs e)
    {
        // `DragMove` needs the left button still held, so this check keeps a release or a late
        // event from calling it.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    // ---- Small helpers ----------------------------------------------------

    private static string ModeName(AdapterAddressing addressing) =>
        addressing.IsAutomatic ? SetupStrings.Automatic : SetupStrings.Fixed;

    /// <summary>Collapsed, not hidden - nothing stays reserved for a part that is not showing.</summary>
    private static Visibility Shown(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;

    private static string InstalledVersion() =>
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version is { } version
            ? $"{version.Major}.{version.Minor}.{version.Build}"
            : "0.0.0";

    private enum WizardPage
    {
        Gate,
        Network,
        Done,
    }
}
