/*
 * Shows a fixed-size, right-to-left sign-in dialog with phone and password fields and submits the
 * credentials without blocking the UI. Submit reads the fields on the UI thread and then queues a
 * thread-pool work item. That work item calls ApiClient.Login with the shared Settings, saves
 * them, and marshals the outcome back through the Dispatcher. On success it sets Succeeded and
 * DialogResult and closes the window; on failure it shows a message and clears the password. The
 * _busy flag and the disabled controls keep a second request from starting while one is in flight.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Ralverio.Core;

namespace Ralverio.Ui
{
    /// <summary>
    /// Modal sign-in with phone number and password.
    /// </summary>
    public class LoginWindow : Window
    {
        /// <summary>
        /// Passed into Login on the worker thread and then saved there, so the settings that come
        /// out of a successful sign-in are persisted before the dialog closes.
        /// </summary>
        private readonly Settings _settings;
        private TextBox _phone;
        private PasswordBox _password;
        private Button _submit;
        private TextBlock _error;
        /// <summary>
        /// Only read and written on the UI thread: SetBusy sets it before the work item is queued
        /// and clears it inside the Dispatcher callback.
        /// </summary>
        private bool _busy;

        /// <summary>True once a token has been obtained and persisted.</summary>
        public bool Succeeded { get; private set; }

        public LoginWindow(Settings settings)
        {
            _settings = settings;
            Title = Strings.AppName;
            Width = 400; Height = 470;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize;
            Background = Theme.Bg;
            FlowDirection = FlowDirection.RightToLeft;     // Arabic is RTL
            // Build assigns every control field, so it must run before the Loaded handler below
            // touches _phone.
            Content = Build();
            Loaded += delegate { _phone.Focus(); };
        }

        private UIElement Build()
        {
            var panel = new StackPanel { Margin = new Thickness(32, 28, 32, 28), VerticalAlignment = VerticalAlignment.Center };

            var icon = Theme.Label("🛎", 44, Theme.Accent);
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            panel.Children.Add(icon);

            var title = Theme.Label(Strings.AppName, 22, Theme.Text, FontWeights.Bold);
            title.HorizontalAlignment = HorizontalAlignment.Center;
            title.Margin = new Thickness(0, 4, 0, 2);
            panel.Children.Add(title);

            var sub = Theme.Label("لوحة إشعارات الكاشير", 12, Theme.TextDim);
            sub.HorizontalAlignment = HorizontalAlignment.Center;
            sub.Margin = new Thickness(0, 0, 0, 22);
            panel.Children.Add(sub);

            panel.Children.Add(FieldLabel(Strings.Phone));
            _phone = new TextBox();
            StyleInput(_phone);
            _phone.CaretBrush = Theme.Text;
            // The 11-character limit counts spaces too, even though Submit trims them afterwards.
            _phone.MaxLength = 11;
            // Both inputs share OnEnter, so pressing Return in either field submits the form.
            _phone.KeyDown += OnEnter;
            panel.Children.Add(Wrap(_phone));

            panel.Children.Add(FieldLabel(Strings.Password));
            _password = new PasswordBox();
            StyleInput(_password);
            _password.KeyDown += OnEnter;
            panel.Children.Add(Wrap(_password));

            _error = Theme.Label("", 12, Theme.Bad);
            _error.Margin = new Thickness(2, 4, 2, 0);
            // Starts collapsed so the label takes no space until ShowError is given a non-empty
            // message.
            _error.Visibility = Visibility.Collapsed;
            panel.Children.Add(_error);

            _submit = Theme.Btn(Strings.SignIn, Theme.Accent, Brushes.White, 15);
            _submit.Margin = new Thickness(0, 18, 0, 0);
            _submit.Padding = new Thickness(0, 11, 0, 11);
            _submit.Click += delegate { Submit(); };
            panel.Children.Add(_submit);

            var forgot = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 16, 0, 0) };
            var link = new Hyperlink(new Run(Strings.ForgotPassword))
            {
                Foreground = Theme.Accent,
                FontSize = 12,
                FontFamily = new FontFamily(Theme.FontStack),
            };
            // OpenBrowser only logs a failure, so a broken link never throws out of the click
            // handler.
            link.Click += delegate { OpenBrowser(Endpoints.ForgotPasswordUrl); };
            forgot.Inlines.Add(link);
            panel.Children.Add(forgot);

            return panel;
        }

        private void OnEnter(object sender, KeyEventArgs e)
        {
            // In WPF, Key.Return and Key.Enter are the same value, so this covers the main Enter
            // key.
            if (e.Key == Key.Return) Submit();
        }

        private void Submit()
        {
            if (_busy) return;
            // The password is deliberately not trimmed, so any spaces in it are sent as typed.
            string phone = (_phone.Text ?? "").Trim();
            string password = _password.Password;
            // A single message covers both a missing phone and a missing password.
            if (phone.Length == 0 || password.Length == 0)
            {
                ShowError(Strings.PhoneRequired);
                return;
            }

            SetBusy(true);
            // Hides any error left from the previous attempt before the new request starts.
            ShowError(null);
            // The closure captures the phone and password strings, not the controls, because
            // controls can only be read on the UI thread.
            ThreadPool.QueueUserWorkItem(delegate
            {
                string failure = null;
                try
                {
                    var api = new ApiClient(Endpoints.ApiBaseUrl);
                    api.Login(phone, password, Environment.MachineName, _settings);
                    _settings.Save();
                    Log.Info("Signed in as " + _settings.UserName + " (" + _settings.CompanyName + ")");
                }
                catch (ApiException ex) { failure = ex.Message; }
                catch (Exception ex)
                {
                    Log.Error("Login failed", ex);
                    failure = Strings.NoConnection;
                }
                // SetBusy, DialogResult and the controls all belong to the UI thread, so the
                // result is posted back through the Dispatcher.
                Dispatcher.BeginInvoke((Action)delegate
                {
                    SetBusy(false);
                    if (failure == null)
                    {
                        Succeeded = true;
                        DialogResult = true;
                        Close();
                    }
                    else
                    {
                        ShowError(failure);
                        // Only the password is cleared, so the user can correct it without
                        // retyping the phone number.
                        _password.Clear();
                        _password.Focus();
                    }
                });
            });
        }

        private void SetBusy(bool busy)
        {
            _busy = busy;
            _submit.Content = busy ? Strings.SigningIn : Strings.SignIn;
            _submit.IsEnabled = !busy;
            _phone.IsEnabled = !busy;
            _password.IsEnabled = !busy;
        }

        private void ShowError(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                _error.Visibility = Visibility.Collapsed;
                return;
            }
            _error.Text = message;
            _error.Visibility = Visibility.Visible;
        }

        public static void OpenBrowser(string url)
        {
            try { Process.Start(url); }
            catch (Exception ex) { Log.Warn("Could not open the browser: " + ex.Message); }
        }

        private static TextBlock FieldLabel(string text)
        {
            var label = Theme.Label(text, 12, Theme.TextDim);
            label.Margin = new Thickness(2, 10, 2, 5);
            return label;
        }

        /// <summary>
        /// Takes a Control because TextBox and PasswordBox share no closer base class. The
        /// transparent, borderless input lets the surrounding Border from Wrap draw the visible
        /// rounded frame.
        /// </summary>
        private static void StyleInput(Control c)
        {
            c.FontSize = 15;
            c.FontFamily = new FontFamily(Theme.FontStack);
            c.Foreground = Theme.Text;
            c.Background = Brushes.Transparent;
            c.BorderThickness = new Thickness(0);
            c.Padding = new Thickness(12, 10, 12, 10);
        }

        private static Border Wrap(UIElement child)
        {
            return new Border
            {
                Background = Theme.Surface,
                BorderBrush = Theme.Stroke,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(9),
                Child = child,
            };
        }
    }
}
