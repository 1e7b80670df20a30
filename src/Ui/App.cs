/*
 * Starts the WPF app: it restores or asks for a sign-in, loads the notification store, then starts
 * the realtime and update services. Their events are passed to the dispatcher with BeginInvoke, so
 * OnNotified and OfferUpdate run on the UI thread whatever thread raised them, and OnExit stops
 * both services.
 */
using System;
using System.Threading;
using System.Windows;
using Ralverio.Core;

namespace Ralverio.Ui
{
    /// <summary>
    /// The program's start: signs in, then keeps the realtime alerts and the update check running.
    /// Toasts come and go and there is no main window, so the app ends only on Shutdown.
    /// </summary>
    public class App : Application
    {
        private Settings _settings;
        private NotificationStore _store;
        private RealtimeService _realtime;
        private Updater _updater;

        [STAThread]
        public static void Main()
        {
            // With the default mode, closing the login dialog, which is the only window at that
            // point, would end the run.
            new App { ShutdownMode = ShutdownMode.OnExplicitShutdown }.Run();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            _settings = Settings.Load();
            if (_settings.IsLoggedIn) RefreshSession();
            // Checked again because RefreshSession signs out on an unauthorized reply, which sends
            // a revoked token to the login dialog; other refresh errors keep the stored session.
            if (!_settings.IsLoggedIn)
            {
                var login = new LoginWindow(_settings);
                login.ShowDialog();
                // Shutdown does not stop this method, so the return keeps the services from
                // starting; the null checks in OnExit cover this path.
                if (!login.Succeeded) { Shutdown(); return; }
            }

            _store = new NotificationStore();
            _store.Load();

            _realtime = new RealtimeService(_settings);
            _realtime.Notified += n => Dispatcher.BeginInvoke((Action)(() => OnNotified(n)));
            _realtime.Start();

            _updater = new Updater();
            _updater.UpdateAvailable += info => Dispatcher.BeginInvoke((Action)(() => OfferUpdate(info)));
            _updater.Start();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            if (_realtime != null) _realtime.Stop();
            if (_updater != null) _updater.Stop();
            base.OnExit(e);
        }

        private void RefreshSession()
        {
            try
            {
                new ApiClient(Endpoints.ApiBaseUrl).RefreshSession(_settings);
                _settings.Save();
            }
            catch (ApiException ex) when (ex.Code == "unauthorized")
            {
                // The token was revoked on the server.
                _settings.SignOut();
            }
            catch (Exception ex) { Log.Error("Session refresh failed", ex); }
        }

        private void OnNotified(Notification n)
        {
            _store.Add(n);
            // The callback given to the toast dismisses this notification by its Seq and opens the
            // dashboard.
            ToastWindow.Show(n, delegate
            {
                _store.Dismiss(n.Seq);
                LoginWindow.OpenBrowser(Endpoints.DashboardUrl);
            });
            if (!_settings.Muted) Sound.Play(n.Kind, _settings.Volume);
        }

        private void OfferUpdate(UpdateInfo info)
        {
            string text = Strings.Version + " " + info.Version + "\n\n" + info.Notes;
            // A mandatory update only informs and always goes on to the download; an optional one
            // goes on only on Yes.
            if (info.Mandatory)
                MessageBox.Show(text, Strings.UpdateRequired, MessageBoxButton.OK);
            else if (MessageBox.Show(text + "\n\n" + Strings.UpdateNow, Strings.UpdateAvailable, MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                return;

            // Downloading on a pool thread keeps the UI responsive; the result comes back through
            // the dispatcher, where success shuts the app down.
            ThreadPool.QueueUserWorkItem(delegate
            {
                // null means the installer started and will replace this copy.
                string error = _updater.DownloadAndApply(info, null);
                Dispatcher.BeginInvoke((Action)delegate
                {
                    if (error == null) Shutdown();
                    else MessageBox.Show(error, Strings.AppName);
                });
            });
        }
    }
}
