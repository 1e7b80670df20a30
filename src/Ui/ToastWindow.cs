/*
 * Shows borderless, topmost alert windows in the lower right of the work area, and keeps every
 * rendered one in a shared static list that drives their stacking. Show dismisses the oldest
 * toasts when the screen is full, then opens a new window. Once its content has rendered, OnReady
 * registers it, repositions the stack through Reflow, animates it in and starts a one-second timer
 * that refreshes the elapsed text. Dismiss removes a toast from the list at once, fades it out,
 * closes it and reflows the rest. A click on the card runs the caller's action and then dismisses
 * the toast.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Linq;
using Ralverio.Core;
using Media = System.Windows.Media;

namespace Ralverio.Ui {
  /// One alert toast. Slides in, shows a ticking timer and a close button.
  /// The whole row is clickable ("click the row to show the order"). Toasts stack bottom-up.
  public class ToastWindow : Window {
    const double ToastWidth = 380;
    const double Gap = 12;

    /// <summary>
    /// Shared by all toasts: every access takes a lock, and readers iterate over a copy so Dismiss
    /// can change the list meanwhile.
    /// </summary>
    static readonly List<ToastWindow> Live = new List<ToastWindow>();

    readonly Notification _n;
    readonly Action _onClick;
    DispatcherTimer _timer;
    TextBlock _elapsed;
    Media.TranslateTransform _slide;

    public ToastWindow(Notification n, Action onClick) {
      _n = n;
      _onClick = onClick;

      WindowStyle = WindowStyle.None;
      AllowsTransparency = true;
      Background = Brushes.Transparent;
      ShowInTaskbar = false;
      Topmost = true;
      ResizeMode = ResizeMode.NoResize;
      // Height follows the content so Reflow can read the real ActualHeight; the width stays
      // fixed.
      SizeToContent = SizeToContent.Height;
      Width = ToastWidth;
      FlowDirection = FlowDirection.RightToLeft;
      // Showing without activation leaves keyboard focus in whatever window the user was using.
      ShowActivated = false;

      Content = BuildContent();
      ContentRendered += OnReady;
    }

    UIElement BuildContent() {
      Media.Brush accent = Theme.For(_n.Kind);

      // The transparent margin around the card leaves room inside the window for the card's drop
      // shadow.
      var outer = new Grid { Margin = new Thickness(Gap - 2) };

      var card = new Border {
        Background = Theme.BgFor(_n.Kind),
        BorderBrush = Theme.LineFor(_n.Kind),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(14),
        Effect = Theme.Shadow(22, 0.22),
        Cursor = Cursors.Hand
      };

      var grid = new Grid();
      grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
      grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
      grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
      grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

      // accent strip (right side in RTL)
      var strip = new Border { Background = accent, CornerRadius = new CornerRadius(14, 0, 0, 14) };
      Grid.SetColumn(strip, 0);
      grid.Children.Add(strip);

      // icon
      var icon = Theme.Label(Theme.IconFor(_n.Kind), 30, accent);
      icon.Margin = new Thickness(14, 0, 6, 0);
      icon.VerticalAlignment = VerticalAlignment.Center;
      Grid.SetColumn(icon, 1);
      grid.Children.Add(icon);

      // text
      var text = new StackPanel { Margin = new Thickness(8, 16, 8, 16), VerticalAlignment = VerticalAlignment.Center };
      text.Children.Add(Theme.Label(_n.Display, 17, Theme.Text, FontWeights.Bold));
      _elapsed = Theme.Label(Strings.Waiting + " 00:00", 12, Theme.TextDim);
      _elapsed.Margin = new Thickness(0, 4, 0, 0);
      text.Children.Add(_elapsed);
      Grid.SetColumn(text, 2);
      grid.Children.Add(text);

      // close
      var close = Theme.Btn("✕", Theme.SurfaceAlt, Theme.TextFaint, 13);
      close.Margin = new Thickness(0, 0, Gap, 0);
      close.VerticalAlignment = VerticalAlignment.Center;
      close.Padding = new Thickness(9, 5, 9, 5);
      close.Click += delegate { Dismiss(); };
      Grid.SetColumn(close, 3);
      grid.Children.Add(close);

      card.Child = grid;

      // whole row clickable
      card.MouseLeftButtonUp += delegate {
        if (_onClick != null) _onClick();
        Dismiss();
      };

      outer.Children.Add(card);

      _slide = new Media.TranslateTransform(0, 0);
      outer.RenderTransform = _slide;

      return outer;
    }

    void OnReady(object sender, EventArgs e) {
      // Registration waits until the content has rendered so Reflow sees a measured height; until
      // then the window is not counted in Live.
      lock (Live) Live.Add(this);
      Reflow();

      // slide in + fade
      var anim = new DoubleAnimation(60, 0, TimeSpan.FromMilliseconds(220)) {
        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
      };
      _slide.BeginAnimation(Media.TranslateTransform.XProperty, anim);
      BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)));

      // live elapsed timer
      _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
      _timer.Tick += delegate {
        _elapsed.Text = Strings.Waiting + " " + _n.Elapsed;
      };
      _timer.Start();
    }

    public void Dismiss() {
      // Stopping and clearing the timer first keeps the elapsed text from updating during the
      // fade.
      if (_timer != null) { _timer.Stop(); _timer = null; }
      // Removed before the fade so that the reflow after closing positions only the remaining
      // toasts.
      lock (Live) Live.Remove(this);
      var fade = new DoubleAnimation(Opacity, 0, TimeSpan.FromMilliseconds(160));
      fade.Completed += delegate {
        try { Close(); } catch { }
        Reflow();
      };
      BeginAnimation(OpacityProperty, fade);
    }

    // ── stacking ───────────────────────────────────────────────────

    /// Bottom-up stack: newest sits above the previous one.
    static void Reflow() {
      List<ToastWindow> snapshot;
      lock (Live) snapshot = new List<ToastWindow>(Live);

      var wa = SystemParameters.WorkArea;
      double y = wa.Bottom - Gap;

      // Walks from the newest entry, placing it at the bottom and each older toast above it, with
      // 2 px between windows. A window not yet measured is assumed to be 96 px tall.
      for (int i = snapshot.Count - 1; i >= 0; i--) {
        var w = snapshot[i];
        try {
          double h = w.ActualHeight > 0 ? w.ActualHeight : 96;
          w.Left = wa.Right - ToastWidth - Gap;
          y -= h;
          w.Top = y;
          y -= 2;
        } catch { }
      }
    }

    // ── public API ─────────────────────────────────────────────────

    public static void Show(Notification n, Action onClick) {
      try {
        // cap how many can be on screen at once (newest wins)
        List<ToastWindow> toClose = null;
        lock (Live) {
          // Allows roughly one toast per 110 px of work area, never fewer than one. For a 1040 px
          // area max is 9; with 9 live toasts, GetRange(0, 1) dismisses the oldest, so the new one
          // brings the count back to 9.
          int max = Math.Max(1, (int)(SystemParameters.WorkArea.Height / 110));
          if (Live.Count >= max) toClose = Live.GetRange(0, Live.Count - max + 1);
        }
        if (toClose != null) foreach (var w in toClose) w.Dismiss();

        var win = new ToastWindow(n, onClick);
        win.Show();
      } catch (Exception ex) { Log.Error("Could not show the alert window", ex); }
    }

    public static void DismissFor(long seq) {
      List<ToastWindow> snapshot;
      lock (Live) snapshot = new List<ToastWindow>(Live);
      foreach (var w in snapshot)
        if (w._n.Seq == seq) w.Dismiss();
    }

    public static void DismissAll() {
      List<ToastWindow> snapshot;
      lock (Live) snapshot = new List<ToastWindow>(Live);
      foreach (var w in snapshot) w.Dismiss();
    }
  }
}
