using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using TalkRemind_WPF.Services;

namespace TalkRemind_WPF.Views;

/// <summary>
/// Floating window for a running timer/stopwatch.
/// Popups shown at the same time stack upward.
/// </summary>
public partial class TimerCardPopup : PopupWindowBase
{
    /// <summary>
    /// Maps card Id to its popup, so a card has at most one open popup. The entry is removed in
    /// OnClosed.
    /// </summary>
    private static readonly Dictionary<string, TimerCardPopup> _open = new();

    private readonly TimerCard                    _card;
    private readonly System.ComponentModel.PropertyChangedEventHandler _cardChanged;
    private readonly NotifyCollectionChangedEventHandler               _itemsChanged;

    protected override bool ReservesBottomSlot => true; // Floating widget — used for stacking bottom-right

    /// <summary>
    /// Show screen for card. Reuse if the same card is already running.
    /// </summary>
    public static void ShowFor(TimerCard card)
    {
        if (_open.TryGetValue(card.Id, out var existing))
        {
            existing.Activate();
            return;
        }
        var popup = new TimerCardPopup(card);
        // The popup is registered before Show, so a second ShowFor for the same card activates it
        // instead of opening a duplicate.
        _open[card.Id] = popup;
        popup.Show();
    }

    private TimerCardPopup(TimerCard card)
    {
        _card = card;
        InitializeComponent();

        HeaderText.Text = card.DisplayName;
        if (card.IsStopwatch)
        {
            // Use a clock icon for stopwatch (timer keeps hourglass)
            HeaderIcon.Data           = (Geometry)FindResource("IconClock");
            ProgressTrack.Visibility  = Visibility.Collapsed;
            SubLabel.Text             = "경과";
            SubLabel.Visibility       = Visibility.Visible;
        }
        UpdateDisplay();

        // BeginInvoke queues the update on this window's dispatcher, so controls are touched on
        // the UI thread.
        _cardChanged = (_, _) => Dispatcher.BeginInvoke(UpdateDisplay);
        card.PropertyChanged += _cardChanged;

        // Close when the card is removed from the list
        _itemsChanged = (_, _) =>
        {
            // This fires on every collection change and closes only once this card is no longer in
            // the list.
            if (!MultiTimerService.Items.Contains(_card)) Close();
        };
        MultiTimerService.Items.CollectionChanged += _itemsChanged;

        // Stack up multiple screens issued simultaneously (each subsequent screen one step height higher)
        Loaded += (_, _) =>
        {
            // Each already-loaded popup pushes this one up by one height plus a 4 px gap. With two
            // others and ActualHeight 120, Top moves up by 248.
            var above = _open.Values.Count(p => p != this && p.IsLoaded);
            if (above > 0) Top -= (ActualHeight + 4) * above;
        };

        // On timer completion, shake + bring to front
        MultiTimerService.Completed += OnAnyCompleted;
    }

    private void OnAnyCompleted(TimerCard card)
    {
        // Completed is raised for every card, so other cards are ignored.
        if (card != _card) return;
        Dispatcher.BeginInvoke(() =>
        {
            ShakeWindow();
            Activate();
        });
    }

    protected override void OnClosed(EventArgs e)
    {
        // Items and Completed are static. Without these unsubscriptions, the closed window would
        // stay referenced and keep reacting.
        _card.PropertyChanged       -= _cardChanged;
        MultiTimerService.Items.CollectionChanged -= _itemsChanged;
        MultiTimerService.Completed -= OnAnyCompleted;
        // Removing the entry lets ShowFor open a fresh popup for this card later.
        _open.Remove(_card.Id);
        base.OnClosed(e);
    }

    /// <summary>
    /// Update UI to card state. Distinguish countdown/done/stopwatch.
    /// </summary>
    private void UpdateDisplay()
    {
        HeaderText.Text = _card.DisplayName;

        if (_card.IsStopwatch)
        {
            TimeText.Text = _card.ElapsedText;
            SyncPauseButton();
            return;
        }
        if (_card.IsDone)
        {
            HeaderText.Text     = _card.DisplayName + " 완료";
            TimeText.Text       = _card.TotalText;
            SubLabel.Text       = "경과";
            SubLabel.Visibility = Visibility.Visible;
            PauseBtn.Visibility = Visibility.Collapsed;
            DoneBtn.Visibility  = Visibility.Visible;
            SetProgress(1);
            return;
        }
        TimeText.Text       = _card.RemainingText;
        SubLabel.Visibility = Visibility.Collapsed;
        PauseBtn.Visibility = Visibility.Visible;
        DoneBtn.Visibility  = Visibility.Collapsed;
        SetProgress(_card.Ratio);
        SyncPauseButton();
    }

    /// <summary>Resize progress fill to track width × ratio</summary>
    private void SetProgress(double ratio)
    {
        // Before layout the track width is 0, and the fill is left unchanged. The ratio is
        // clamped, so 1.2 fills the track exactly.
        if (ProgressFill.Parent is FrameworkElement track && track.ActualWidth > 0)
            ProgressFill.Width = track.ActualWidth * Math.Clamp(ratio, 0, 1);
    }

    /// <summary>
    /// Reflect pause/play icon and text to button
    /// </summary>
    private void SyncPauseButton()
    {
        // There are three states: not started shows play and start, paused shows play and resume,
        // and running shows the pause bars.
        var playing = !_card.IsRunning || _card.IsPaused;   // icon and text represent next action
        PauseText.Text     = playing ? (_card.IsRunning ? "재개" : "시작") : "일시정지";
        PauseIcon.Data     = Geometry.Parse(playing ? "M8 5 l11 7 -11 7 Z" : "M9 5 v14 M15 5 v14");
        // If the resource is missing, the current brush is kept.
        TimeText.Foreground = (Brush?)TryFindResource(_card.IsPaused ? "TextMutedBrush" : "TextBrush")
                              ?? TimeText.Foreground;
    }

    // ── Event handlers ──

    private void Pause_Click(object sender, RoutedEventArgs e)
    {
        // A card that has never run is started. Otherwise pause toggles.
        if (_card.IsRunning) MultiTimerService.TogglePause(_card);
        else                  MultiTimerService.Start(_card);
    }

    /// <summary>Left and right shake animation on timer completion — drawing attention from the background.</summary>
    private void ShakeWindow()
    {
        // Nothing happens unless RenderTransform is a TranslateTransform.
        if (RenderTransform is not TranslateTransform tt) return;

        var anim = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(500) };
        // There are eight offsets at evenly spaced key times (i/7 of 500 ms, about 71 ms apart).
        // The shake starts and ends at 0, so the window returns to its place.
        double[] steps = { 0, -8, 8, -6, 6, -3, 3, 0 };
        for (var i = 0; i < steps.Length; i++)
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(steps[i],
                KeyTime.FromPercent(i / (double)(steps.Length - 1))));

        // Starting a new X animation replaces one still running.
        tt.BeginAnimation(TranslateTransform.XProperty, anim);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => CloseWithAnimation();
}
