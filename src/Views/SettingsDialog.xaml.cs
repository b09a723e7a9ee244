/*
 * The settings panel hosted by the main window. LoadCurrentSettings fills every control from
 * SettingsService with _loading set, so change handlers fired while filling do not write back.
 * After that, check boxes and combo boxes save as soon as they change. Numeric boxes save on lost
 * focus or through FlushPendingSave, and hotkey fields save and reapply their hooks together. The
 * PIN, tester and palette sections call CurrentApp.Supabase. The tracker and weather sections
 * apply through delegates the host assigns, and TryCloseWithConfirm raises CloseRequested so the
 * host can close the panel.
 */
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using TalkRemind_WPF.Services;
using TalkRemind_WPF.ViewModels;
using WinForms = System.Windows.Forms;

namespace TalkRemind_WPF.Views;

/// <summary>
/// 설정 화면 (MainWindow.SettingsHost 안). 체크 항목은 누르는 즉시 SettingsService 에 저장하고,
/// 숫자·단축키 입력란은 포커스를 잃을 때(또는 닫을 때 FlushPendingSave) 저장한다.
/// Redmine·날씨는 "적용" 버튼으로 MainWindow 가 넘겨 준 훅을 부른다.
/// </summary>
public partial class SettingsDialog : UserControl
{
    /// <summary>체크박스 Tag → (읽기, 저장).</summary>
    private static readonly Dictionary<string, (Func<bool> load, Action<bool> save)> Flags = new()
    {
        ["UseGpuAcceleration"] = (SettingsService.LoadUseGpuAcceleration, SettingsService.SaveUseGpuAcceleration),
        ["ShowUnreadBadge"] = (SettingsService.LoadShowUnreadBadge, SettingsService.SaveShowUnreadBadge),
        ["DoubleClickToCheck"] = (SettingsService.LoadDoubleClickToCheck, SettingsService.SaveDoubleClickToCheck),
        ["EscCloseRoom"] = (SettingsService.LoadEscCloseRoom, SettingsService.SaveEscCloseRoom),
        ["ChatLeftAlign"] = (SettingsService.LoadChatLeftAlign, SettingsService.SaveChatLeftAlign),
        ["HideMessageTime"] = (SettingsService.LoadHideMessageTime, SettingsService.SaveHideMessageTime),
        ["Use12Hour"] = (SettingsService.LoadUse12Hour, SettingsService.SaveUse12Hour),
        ["UseCodeBlock"] = (SettingsService.LoadUseCodeBlock, SettingsService.SaveUseCodeBlock),
        ["HideCardPreview"] = (SettingsService.LoadHideCardPreview, SettingsService.SaveHideCardPreview),
        ["UseRoomTab"] = (SettingsService.LoadUseRoomTab, SettingsService.SaveUseRoomTab),
        ["ShowThreadTabLocation"] = (SettingsService.LoadShowThreadTabLocation, SettingsService.SaveShowThreadTabLocation),
        ["UseClaudeCodeCli"] = (SettingsService.LoadUseClaudeCodeCli, SettingsService.SaveUseClaudeCodeCli),
        ["UseOpenCodeCli"] = (SettingsService.LoadUseOpenCodeCli, SettingsService.SaveUseOpenCodeCli),
        ["ShowTodayScheduleBar"] = (SettingsService.LoadShowTodayScheduleBar, SettingsService.SaveShowTodayScheduleBar),
        ["ShowTagMonitorBar"] = (SettingsService.LoadShowTagMonitorBar, SettingsService.SaveShowTagMonitorBar),
        ["ShowPerfMonitorBar"] = (SettingsService.LoadShowPerfMonitorBar, SettingsService.SaveShowPerfMonitorBar),
        ["ShowZentatraIpBar"] = (SettingsService.LoadShowZentatraIpBar, SettingsService.SaveShowZentatraIpBar),
        ["AutoLockEnabled"] = (SettingsService.LoadAutoLockEnabled, SettingsService.SaveAutoLockEnabled),
        ["CloseToTray"] = (SettingsService.LoadCloseToTray, SettingsService.SaveCloseToTray),
        ["EventNotificationEnabled"] = (SettingsService.LoadEventNotificationEnabled, SettingsService.SaveEventNotificationEnabled),
        ["BadgeEnabled"] = (SettingsService.LoadBadgeEnabled, SettingsService.SaveBadgeEnabled),
        ["ClipboardWatcherEnabled"] = (SettingsService.LoadClipboardWatcherEnabled, SettingsService.SaveClipboardWatcherEnabled),
        ["ClipboardSyncEnabled"] = (SettingsService.LoadClipboardSyncEnabled, SettingsService.SaveClipboardSyncEnabled),
        ["ColorSyncEnabled"] = (SettingsService.LoadColorSyncEnabled, SettingsService.SaveColorSyncEnabled),
    };

    /// <summary>
    /// True while LoadCurrentSettings writes values, so handlers triggered by those writes return
    /// without saving.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// The tracker buttons do nothing while their hook is null. The weather button still saves and
    /// only skips the call.
    /// </summary>
    public Func<string, string, int, bool, Task>? ApplyRedmineConfig { get; set; }
    public Func<string, string, Task<bool>>? TestRedmine { get; set; }
    public Func<Task>? ApplyWeatherConfig { get; set; }

    public event EventHandler? CloseRequested;

    /// <summary>
    /// Null until the host sets a MainViewModel as DataContext; calls through it are skipped until
    /// then.
    /// </summary>
    private MainViewModel? Vm => DataContext as MainViewModel;
    private static App CurrentApp => (App)Application.Current;

    public SettingsDialog()
    {
        InitializeComponent();
    }

    /// <summary>저장된 값으로 모든 입력란을 채운다.</summary>
    public void LoadCurrentSettings()
    {
        _loading = true;
        try
        {
            foreach (var cb in CheckBoxes())
            {
                // Each check box under OptionsRoot is matched by its Tag. A Flags key uses its
                // loader. A "rail:" prefix loads menu visibility for the name after those five
                // characters, so "rail:x" loads "x". Any other tag is left alone.
                if (cb.Tag is string t && Flags.TryGetValue(t, out var f)) cb.IsChecked = f.load();
                else if (cb.Tag is string r && r.StartsWith("rail:")) cb.IsChecked = SettingsService.LoadRailMenuVisible(r[5..]);
            }

            // Selects the item whose Tag equals the saved theme id; if none matches, nothing is
            // selected.
            ThemeBox.SelectedItem = ThemeBox.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == SettingsService.Current.Theme);
            // The saved scale is clamped before use as an index, so 3 selects index 1 and -1
            // selects index 0.
            FontScaleBox.SelectedIndex = Math.Clamp(SettingsService.LoadFontScale(), 0, 1);

            AutoLockMinutesBox.Text = SettingsService.LoadAutoLockMinutes().ToString();
            LeadMinutesBox.Text = SettingsService.LoadEventNotificationLeadMinutes().ToString();
            BadgeSizeBox.Text = SettingsService.LoadBadgeSize().ToString("0");
            BadgeOpacitySlider.Value = SettingsService.LoadBadgeOpacity();

            MonitorBox.Items.Clear();
            // The first item has an empty Tag and stands for the primary monitor; the rest are one
            // per screen, by device name. A saved device that is no longer attached falls back to
            // the first item.
            MonitorBox.Items.Add(new ComboBoxItem { Tag = "", Content = "주 모니터" });
            foreach (var s in WinForms.Screen.AllScreens)
                MonitorBox.Items.Add(new ComboBoxItem { Tag = s.DeviceName, Content = $"{s.DeviceName} ({s.Bounds.Width}×{s.Bounds.Height})" });
            var device = SettingsService.LoadNotificationMonitorDevice();
            MonitorBox.SelectedItem = MonitorBox.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == device) ?? MonitorBox.Items[0];

            QuickNoteHotkeyCheck.IsChecked = SettingsService.LoadQuickNoteHotkeyEnabled();
            QuickNoteHotkeyBox.Text = SettingsService.LoadQuickNoteHotkey();
            ActivationHotkeyCheck.IsChecked = SettingsService.LoadActivationHotkeyEnabled();
            TerminalHotkeyCheck.IsChecked = SettingsService.LoadTerminalHotkeyEnabled();
            TerminalMod1Box.Text = SettingsService.LoadTerminalHotkeyMod1();
            TerminalMod2Box.Text = SettingsService.LoadTerminalHotkeyMod2();
            // A saved key type of "F" selects index 0; any other value selects index 1.
            TerminalKeyTypeBox.SelectedIndex = SettingsService.LoadTerminalHotkeyKeyType() == "F" ? 0 : 1;
            TerminalArrowTabCheck.IsChecked = SettingsService.LoadTerminalArrowTabEnabled();
            BlockImeCheck.IsChecked = SettingsService.LoadBlockImeFullShape();
            UpdateHotkeyHelperUi();

            RedmineUrlBox.Text = SettingsService.LoadRedmineBaseUrl();
            RedmineKeyBox.Password = SettingsService.LoadRedmineApiKey();
            RedminePollingBox.Text = SettingsService.LoadRedminePollingMinutes().ToString();
            RedmineToastCheck.IsChecked = SettingsService.LoadRedmineToastEnabled();

            WeatherEnabledCheck.IsChecked = SettingsService.LoadWeatherEnabled();
            WeatherSidoBox.Text = SettingsService.LoadWeatherRegionSido();
            WeatherNameBox.Text = SettingsService.LoadWeatherRegionName();
            WeatherNxBox.Text = SettingsService.LoadWeatherNx().ToString();
            WeatherNyBox.Text = SettingsService.LoadWeatherNy().ToString();

            UpdatePinUi();
            UpdateTesterUi();
            // Started without awaiting, so the palette may fill in after loading has returned and
            // _loading is already false.
            _ = LoadPaletteAsync();
        }
        finally { _loading = false; }
    }

    /// <summary>아직 저장되지 않은 입력란 값을 저장하고, 공유 설정을 서버에 올린다.</summary>
    public void FlushPendingSave()
    {
        // Pending text values are saved before the view model syncs settings to the database.
        SavePendingTexts();
        Vm?.SyncSettingsToDb();
    }

    /// <summary>적용하지 않은 Redmine 입력이 있으면 확인을 받고 닫는다.</summary>
    public void TryCloseWithConfirm()
    {
        // Only the URL and the API key count as unapplied. Both are trimmed before comparison, so
        // extra spaces alone do not trigger the question.
        bool redmineDirty = RedmineUrlBox.Text.Trim() != SettingsService.LoadRedmineBaseUrl()
                            || RedmineKeyBox.Password.Trim() != SettingsService.LoadRedmineApiKey();
        if (redmineDirty && !ConfirmDialog.Show("설정 닫기", "Redmine 설정을 적용하지 않았습니다.\n적용하지 않고 닫을까요?", "닫기"))
            return;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e) => TryCloseWithConfirm();

    private IEnumerable<CheckBox> CheckBoxes() => Descendants(OptionsRoot).OfType<CheckBox>();

    /// <summary>
    /// Walks the logical tree depth-first, parent before children, so check boxes nested in panels
    /// are found. Elements that exist only inside templates are not part of the logical tree.
    /// </summary>
    private static IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            yield return child;
            foreach (var d in Descendants(child)) yield return d;
        }
    }

    // ── 즉시 저장 항목 ────────────────────────────────

    private void Flag_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while loading and for check boxes whose Tag is not a Flags key, such as "rail:"
        // tags.
        if (_loading || sender is not CheckBox { Tag: string t } cb || !Flags.TryGetValue(t, out var f)) return;
        f.save(cb.IsChecked == true);
        // Changing the auto-lock flag restarts the timer so the new setting applies right away.
        if (t == "AutoLockEnabled") CurrentApp.ResetAutoLockTimer();
        // 나머지 화면 반영은 닫을 때 MainWindow 가 RefreshSettings 로 한다. CPU/RAM 칩만 따로 갱신한다.
        if (t == "ShowPerfMonitorBar") Vm?.RefreshPerfMonitorBar();
    }

    private void Rail_Click(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // Rebuilds the whole map from every check box in RailPanel, keyed by its Tag without the
        // "rail:" prefix, and saves it at once. Every check box there needs a distinct Tag of at
        // least five characters; a shorter or null Tag, or a duplicate key, throws.
        var map = RailPanel.Children.OfType<CheckBox>()
            .ToDictionary(c => ((string)c.Tag)[5..], c => c.IsChecked == true);
        SettingsService.SaveRailMenuVisible(map);
        Vm?.ApplyRailMenuSettings();
    }

    private void ThemeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || ThemeBox.SelectedItem is not ComboBoxItem { Tag: string id }) return;
        CurrentApp.SetTheme(id);
    }

    private void FontScaleBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || FontScaleBox.SelectedItem is not ComboBoxItem { Tag: string s }) return;
        // The item Tag must be an integer string, or int.Parse throws.
        CurrentApp.SetFontScale(int.Parse(s));
    }

    private void MonitorBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || MonitorBox.SelectedItem is not ComboBoxItem { Tag: string device }) return;
        // An empty device name saves the primary monitor.
        SettingsService.SaveNotificationMonitorDevice(device);
    }

    private void BadgeOpacitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The IsLoaded check also skips value changes raised before the panel has finished
        // loading.
        if (_loading || !IsLoaded) return;
        SettingsService.SaveBadgeOpacity(e.NewValue);
    }

    private void PendingText_LostFocus(object sender, RoutedEventArgs e)
    {
        if (!_loading) SavePendingTexts();
    }

    /// <summary>숫자 입력란: 올바른 값만 저장하고, 틀린 값은 저장된 값으로 되돌린다.</summary>
    private void SavePendingTexts()
    {
        // Auto-lock minutes must be a positive integer. An unchanged value is not saved again and
        // does not reset the timer. Text such as "0" or "abc" is replaced by the saved value.
        if (int.TryParse(AutoLockMinutesBox.Text, out var lockMin) && lockMin > 0)
        {
            if (lockMin != SettingsService.LoadAutoLockMinutes())
            {
                SettingsService.SaveAutoLockMinutes(lockMin);
                CurrentApp.ResetAutoLockTimer();
            }
        }
        else AutoLockMinutesBox.Text = SettingsService.LoadAutoLockMinutes().ToString();

        // Lead minutes accept 0, unlike auto-lock minutes; negative or non-numeric text is
        // reverted.
        if (int.TryParse(LeadMinutesBox.Text, out var lead) && lead >= 0)
        {
            if (lead != SettingsService.LoadEventNotificationLeadMinutes()) SettingsService.SaveEventNotificationLeadMinutes(lead);
        }
        else LeadMinutesBox.Text = SettingsService.LoadEventNotificationLeadMinutes().ToString();

        // Badge size must be between 24 and 200 inclusive. "300" is reverted to the saved value,
        // shown with no decimals.
        if (double.TryParse(BadgeSizeBox.Text, out var size) && size >= 24 && size <= 200)
        {
            if (size != SettingsService.LoadBadgeSize()) SettingsService.SaveBadgeSize(size);
        }
        else BadgeSizeBox.Text = SettingsService.LoadBadgeSize().ToString("0");
    }

    // ── PIN ───────────────────────────────────────────

    private void UpdatePinUi()
    {
        bool has = CurrentApp.Supabase.HasPin();
        PinStatus.Text = has ? "설정됨" : "없음";
        PinClearBtn.IsEnabled = has;
    }

    /// <summary>PIN 으로 유도한 키로 메모 키를 암호화해 프로필에 저장한다(잠금 해제 화면이 PIN 으로 풀 수 있게).</summary>
    private async void PinSet_Click(object sender, RoutedEventArgs e)
    {
        var pin = PinBox.Password;
        // The PIN must be exactly four characters, all of them digits.
        if (pin.Length != 4 || !pin.All(char.IsDigit)) { PinStatus.Text = "숫자 4자리"; return; }
        var supa = CurrentApp.Supabase;
        var key = CurrentApp.KeyStore.GetKey();
        // Both a signed-in user id and the memo key from KeyStore are required.
        if (supa.UserId is not { } userId || key == null) { PinStatus.Text = "로그인 후 설정할 수 있습니다"; return; }
        try
        {
            // The PIN key is derived from the PIN and the user id on a worker thread. The memo key
            // is then Base64-encoded, encrypted with the PIN key and saved to the profile.
            var pinKey = await Task.Run(() => CryptoService.DeriveKey(pin, userId));
            await supa.SavePinKeyAsync(CryptoService.Encrypt(pinKey, Convert.ToBase64String(key)));
            PinBox.Clear();
            UpdatePinUi();
        }
        catch (Exception ex) { PinStatus.Text = "실패: " + ex.Message; }
    }

    private async void PinClear_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmDialog.Show("PIN 삭제", "PIN 을 삭제할까요?", "삭제", danger: true)) return;
        try
        {
            await CurrentApp.Supabase.ClearPinKeyAsync();
            UpdatePinUi();
        }
        catch (Exception ex) { PinStatus.Text = "실패: " + ex.Message; }
    }

    // ── 테스터 ────────────────────────────────────────

    private void UpdateTesterUi()
    {
        var supa = CurrentApp.Supabase;
        // When registered, the status text also shows the key returned by GetTesterKey.
        TesterStatus.Text = supa.IsTester ? $"등록됨 ({supa.GetTesterKey()})" : "없음";
        TesterUnregisterBtn.IsEnabled = supa.IsTester;
    }

    /// <summary>사용 중인 테스터 키인지 확인한 뒤 프로필에 테스터로 등록한다.</summary>
    private async void TesterRegister_Click(object sender, RoutedEventArgs e)
    {
        var code = TesterKeyBox.Text.Trim();
        if (code.Length == 0) { TesterStatus.Text = "키를 입력하세요"; return; }
        var supa = CurrentApp.Supabase;
        try
        {
            // An invalid key stops here, before registration, so the profile is not changed.
            if (!await supa.ValidateTesterKeyAsync(code)) { TesterStatus.Text = "올바르지 않은 키입니다"; return; }
            await supa.RegisterTesterAsync(code);
            TesterKeyBox.Clear();
            // The view model is refreshed as well as this panel, so the tester state shown
            // elsewhere follows.
            Vm?.RefreshTesterStatus();
            UpdateTesterUi();
        }
        catch (Exception ex) { TesterStatus.Text = "실패: " + ex.Message; }
    }

    private async void TesterUnregister_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmDialog.Show("테스터 해제", "테스터 등록을 해제할까요?", "해제", danger: true)) return;
        try
        {
            await CurrentApp.Supabase.UnregisterTesterAsync();
            Vm?.RefreshTesterStatus();
            UpdateTesterUi();
        }
        catch (Exception ex) { TesterStatus.Text = "실패: " + ex.Message; }
    }

    // ── 팔레트 ────────────────────────────────────────

    private readonly ObservableCollection<ColorEntry> _palette = [];

    /// <summary>도구 > 컬러 피커처럼 로컬 기록을 먼저 보여 주고, 서버 기록이 있으면 그것으로 바꾼다.</summary>
    private async Task LoadPaletteAsync()
    {
        // The same collection is bound each time and cleared first, so a reload starts from local
        // history. Local entries show at once. A non-empty server list replaces them and is
        // written back locally. An empty list or an exception keeps the local entries.
        PaletteList.ItemsSource = _palette;
        _palette.Clear();
        SettingsService.LoadColorEntries().ForEach(_palette.Add);
        try
        {
            var remote = await CurrentApp.Supabase.LoadColorHistoryAsync();
            if (remote.Count == 0) return;
            _palette.Clear();
            remote.ForEach(_palette.Add);
            SavePaletteLocal();
        }
        catch { /* 오프라인: 로컬 기록 유지 */ }
    }

    private void SavePaletteLocal() => SettingsService.SaveColorHistory(_palette.ToList());

    private async void PaletteName_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox { DataContext: ColorEntry entry } box) return;
        var name = box.Text.Trim();
        // A null name compares as empty, so leaving an empty name empty does nothing.
        if (name == (entry.Name ?? "")) return;
        entry.Name = name;
        SavePaletteLocal();
        // The local history is saved first. Server errors are swallowed, and the local change
        // stays.
        try { await CurrentApp.Supabase.RenameColorAsync(entry.Hex, name); } catch { }
    }

    /// <summary>16진수 코드 편집: #RRGGBB 만 받고(틀리면 되돌림), 같은 색이 이미 있으면 그 항목은 없앤다.</summary>
    private async void PaletteHex_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox { DataContext: ColorEntry entry } box) return;
        var hex = box.Text.Trim().ToUpperInvariant();
        // The text is trimmed and upper-cased first, so "#abcdef" is accepted as "#ABCDEF".
        // Invalid text, or the same colour as before, puts the old hex back in the box and stops.
        if (!Regex.IsMatch(hex, "^#[0-9A-F]{6}$") || string.Equals(hex, entry.Hex, StringComparison.OrdinalIgnoreCase)) { box.Text = entry.Hex; return; }
        var dup = _palette.FirstOrDefault(c => string.Equals(c.Hex, hex, StringComparison.OrdinalIgnoreCase));
        // Another entry with the same hex is removed before the index lookup, so the index refers
        // to entry in the shortened list.
        if (dup != null) _palette.Remove(dup);
        // The entry is replaced with a new object rather than changed in place, so the collection
        // reports a replacement for that row. The server is given both the old hex and the new
        // one.
        _palette[_palette.IndexOf(entry)] = new ColorEntry { Hex = hex, Name = entry.Name };
        SavePaletteLocal();
        try { await CurrentApp.Supabase.ChangeColorAsync(entry.Hex, hex); } catch { }
    }

    private async void PaletteMove_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: ColorEntry entry, Tag: string step }) return;
        // The Tag holds the step, such as "-1" or "1". A move past either end is ignored. After a
        // move, the full order of hex values is sent to the server.
        int from = _palette.IndexOf(entry), to = from + int.Parse(step);
        if (to < 0 || to >= _palette.Count) return;
        _palette.Move(from, to);
        SavePaletteLocal();
        try { await CurrentApp.Supabase.ReorderColorsAsync(_palette.Select(c => c.Hex).ToList()); } catch { }
    }

    private async void PaletteDelete_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: ColorEntry entry }) return;
        _palette.Remove(entry);
        SavePaletteLocal();
        try { await CurrentApp.Supabase.DeleteColorAsync(entry.Hex); } catch { }
    }

    private async void PaletteClear_Click(object sender, RoutedEventArgs e)
    {
        // The confirmation appears only when there is something to clear.
        if (_palette.Count == 0 || !ConfirmDialog.Show("팔레트 비우기", "저장한 색을 모두 지울까요?", "비우기", danger: true)) return;
        _palette.Clear();
        SavePaletteLocal();
        try { await CurrentApp.Supabase.ClearColorsAsync(); } catch { }
    }

    // ── 단축키 ────────────────────────────────────────

    private void Hotkey_Changed(object sender, RoutedEventArgs e)
    {
        // Every hotkey control shares this handler, which saves all hotkey settings together. It
        // then reads them back from SettingsService to configure the terminal hotkey, install or
        // remove the IME blocker, and refresh the activation hotkey and the main window's bridge.
        // Because of that, the applied values are whatever SettingsService stored.
        if (_loading || !IsLoaded) return;
        SettingsService.SaveQuickNoteHotkey(QuickNoteHotkeyCheck.IsChecked == true, QuickNoteHotkeyBox.Text.Trim());
        SettingsService.SaveActivationHotkeyEnabled(ActivationHotkeyCheck.IsChecked == true);
        // With no item selected, the key type defaults to "F".
        var keyType = (TerminalKeyTypeBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "F";
        SettingsService.SaveTerminalHotkey(TerminalMod1Box.Text.Trim(), TerminalMod2Box.Text.Trim(), keyType,
            TerminalArrowTabCheck.IsChecked == true, TerminalHotkeyCheck.IsChecked == true);
        SettingsService.SaveBlockImeFullShape(BlockImeCheck.IsChecked == true);

        TerminalTabHotkey.Configure(SettingsService.LoadTerminalHotkeyMod1(), SettingsService.LoadTerminalHotkeyMod2(),
            SettingsService.LoadTerminalHotkeyKeyType(), SettingsService.LoadTerminalArrowTabEnabled(), SettingsService.LoadTerminalHotkeyEnabled());
        if (SettingsService.LoadBlockImeFullShape()) ImeFullShapeBlocker.Install();
        else ImeFullShapeBlocker.Uninstall();
        CurrentApp.RefreshActivationHotkey();
        (Window.GetWindow(this) as MainWindow)?.RefreshQuickHotkeyBridge();
    }

    private void UpdateHotkeyHelperUi()
    {
        // Exactly one of Register and Remove is enabled, depending on whether the task exists.
        bool registered = QuickHotkeyBridge.IsTaskRegistered();
        HotkeyHelperStatus.Text = registered ? "등록됨" : "없음";
        HotkeyHelperRegisterBtn.IsEnabled = !registered;
        HotkeyHelperRemoveBtn.IsEnabled = registered;
    }

    /// <summary>헬퍼 예약 작업 등록/해제(관리자 권한 요청) 뒤 메인 창이 브리지를 켜거나 끄고 자체 훅으로 돌아간다.</summary>
    private async void HotkeyHelperRegister_Click(object sender, RoutedEventArgs e)
    {
        HotkeyHelperStatus.Text = "등록 중…";
        // Registration runs on a worker thread. On failure the failure message stays and the
        // bridge is not refreshed.
        if (!await Task.Run(QuickHotkeyBridge.RegisterTask))
        {
            HotkeyHelperStatus.Text = "등록 실패 — 관리자 권한 요청을 확인하세요";
            return;
        }
        UpdateHotkeyHelperUi();
        (Window.GetWindow(this) as MainWindow)?.RefreshQuickHotkeyBridge();
    }

    private async void HotkeyHelperRemove_Click(object sender, RoutedEventArgs e)
    {
        HotkeyHelperStatus.Text = "해제 중…";
        // The result of removal is not checked; the buttons are rebuilt from IsTaskRegistered
        // afterwards.
        await Task.Run(QuickHotkeyBridge.UnregisterTask);
        UpdateHotkeyHelperUi();
        (Window.GetWindow(this) as MainWindow)?.RefreshQuickHotkeyBridge();
    }

    // ── Redmine ───────────────────────────────────────

    private async void RedmineTest_Click(object sender, RoutedEventArgs e)
    {
        // The test uses the text currently in the boxes, so a connection can be checked before it
        // is applied.
        if (TestRedmine == null) return;
        RedmineStatus.Text = "확인 중…";
        try
        {
            bool ok = await TestRedmine(RedmineUrlBox.Text.Trim(), RedmineKeyBox.Password.Trim());
            RedmineStatus.Text = ok ? "연결 성공" : "연결 실패 — 주소와 API 키를 확인하세요";
        }
        catch (Exception ex) { RedmineStatus.Text = "연결 실패: " + ex.Message; }
    }

    private async void RedmineApply_Click(object sender, RoutedEventArgs e)
    {
        if (ApplyRedmineConfig == null) return;
        // A polling value that is not a positive integer falls back to the saved one. After
        // applying, the box is reloaded from SettingsService.
        int minutes = int.TryParse(RedminePollingBox.Text, out var m) && m > 0 ? m : SettingsService.LoadRedminePollingMinutes();
        try
        {
            await ApplyRedmineConfig(RedmineUrlBox.Text.Trim(), RedmineKeyBox.Password.Trim(), minutes, RedmineToastCheck.IsChecked == true);
            RedminePollingBox.Text = SettingsService.LoadRedminePollingMinutes().ToString();
            RedmineStatus.Text = "적용함";
            // Settings are synced to the database only after a successful apply.
            Vm?.SyncSettingsToDb();
        }
        catch (Exception ex) { RedmineStatus.Text = "적용 실패: " + ex.Message; }
    }

    // ── 날씨 ──────────────────────────────────────────

    private async void WeatherApply_Click(object sender, RoutedEventArgs e)
    {
        // Both grid values must parse as integers before anything is saved; otherwise an alert is
        // shown and nothing changes.
        if (!int.TryParse(WeatherNxBox.Text, out var nx) || !int.TryParse(WeatherNyBox.Text, out var ny))
        {
            ConfirmDialog.Alert("날씨", "격자 X, Y 는 숫자로 입력하세요.");
            return;
        }
        // The config is saved even when no hook is set. Errors thrown by the hook are swallowed.
        SettingsService.SaveWeatherConfig(WeatherEnabledCheck.IsChecked == true, WeatherSidoBox.Text.Trim(), WeatherNameBox.Text.Trim(), nx, ny);
        if (ApplyWeatherConfig != null)
        {
            try { await ApplyWeatherConfig(); } catch { }
        }
    }
}
