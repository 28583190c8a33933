/*
 * Shows one overlay window with a message and an optional button, and keeps it in front, visible
 * and maximized until it is dismissed. Static Show queues HandleShow on the application
 * dispatcher. HandleShow closes any existing overlay, builds a new one and starts a half-second
 * timer that keeps reactivating it. The static _window and _keepActiveTimer are shared by all
 * callers and guarded by _windowLock. An optional message delegate refreshes the text every ten
 * seconds. The button, CloseAny and ordinary closing all stop the timers and clear _window, and
 * the button also runs the dismissed callback.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Peldenor.Core.Views.Wpf;
using CTE.Models;

namespace CTE.Views
{
    /// <summary>
    /// Interaction logic for OverlayWindow.xaml.
    /// </summary>
    public partial class OverlayWindow : WindowBase
    {
        /// <summary>
        /// How often the keep-active timer pulls the overlay back to the front.
        /// </summary>
        private static readonly TimeSpan _keepActiveFrequency = TimeSpan.FromMilliseconds(500.0);
        private static readonly TimeSpan _messageRefreshFrequency = TimeSpan.FromSeconds(10.0);
        /// <summary>
        /// Guards the static _window and _keepActiveTimer across Show, CloseAny, timer ticks and
        /// closing.
        /// </summary>
        private static readonly object _windowLock = new object();

        public static void Show(
            string message,
            string buttonText = null,
            bool isMarkingTime = false,
            Func<string> getMessage = null,
            Action dismissedCallback = null)
        {
            // BeginInvoke returns at once, so the window is created later on the UI thread and may
            // not exist yet when Show returns.
            Application.Current.Dispatcher.BeginInvoke((Action)(
                () => HandleShow(message, buttonText, isMarkingTime, getMessage, dismissedCallback)
                ));
        }

        public static void CloseAny()
        {
            // This unlocked check only skips the dispatcher call when nothing is shown. The check
            // is repeated under the lock because the window may close in between.
            if (_window != null)
            {
                // Invoke blocks the caller until the overlay has been closed on the UI thread.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    lock (_windowLock)
                    {
                        if (_window != null)
                        {
                            _window.DoClosingCleanup();
                            _window.Close();
                            _window = null;
                        }
                    }
                });
            }
        }

        private static void HandleShow(
            string message,
            string buttonText = null,
            bool isMarkingTime = false,
            Func<string> getMessage = null,
            Action dismissedCallback = null)
        {
            lock (_windowLock)
            {
                // Close runs OnClosing, which re-enters the lock on this same thread and nulls
                // _window before it is reassigned below.
                if (_window != null)
                {
                    _window.DoClosingCleanup();
                    _window.Close();
                }

                _window = new OverlayWindow(
                    message,
                    buttonText,
                    isMarkingTime,
                    getMessage,
                    dismissedCallback);

                _window.Show();
                _window.ActivateWindow();

                // Each show creates a fresh keep-active timer. An earlier timer is stopped by
                // DoClosingCleanup, or by its own tick once _window is null.
                _keepActiveTimer = new System.Windows.Threading.DispatcherTimer(
                    _keepActiveFrequency,
                    System.Windows.Threading.DispatcherPriority.Normal,
                    KeepActiveTimer_Tick,
                    Application.Current.Dispatcher);

                _keepActiveTimer.Start();
            }
        }

        private static void KeepActiveTimer_Tick(object sender, EventArgs e)
        {
            lock (_windowLock)
            {
                if (_window != null)
                {
                    _window.ActivateWindow();
                }
                else
                {
                    // With no overlay left, the timer stops itself.
                    _keepActiveTimer.Stop();
                }
            }
        }

        /// <summary>
        /// The overlay currently shown, or null. It is set and cleared under _windowLock.
        /// </summary>
        private static OverlayWindow _window;
        private static System.Windows.Threading.DispatcherTimer _keepActiveTimer;

        private Func<string> _getMessage;
        private Action _dismissedCallback;
        private System.Windows.Threading.DispatcherTimer _refreshMessageTimer;

        /// <summary>
        /// Private, so overlays are created only through Show. A null, empty or whitespace message
        /// throws.
        /// </summary>
        private OverlayWindow(string message, string buttonText = null, bool isMarkingTime = false, Func<string> getMessage = null, Action dismissedCallback = null)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                throw new ArgumentNullException("message");
            }

            InitializeComponent();

            _getMessage = getMessage;

            MessageTextBlock.Text = message;

            if (string.IsNullOrEmpty(buttonText))
            {
                Button.Visibility = Visibility.Collapsed;
            }
            else
            {
                ButtonTextBlock.Text = buttonText;
            }

            // When time is not being marked, the image is switched to the pause resource.
            if (!isMarkingTime)
            {
                Image.Source = (BitmapImage)FindResource("TimerPauseImageSource");
            }

            _dismissedCallback = dismissedCallback;

            if (_getMessage != null)
            {
                // Runs on this window's dispatcher and replaces the text with getMessage's result
                // every ten seconds.
                _refreshMessageTimer = new System.Windows.Threading.DispatcherTimer(
                    _messageRefreshFrequency,
                    System.Windows.Threading.DispatcherPriority.Normal,
                    RefreshMessageTimer_Tick,
                    this.Dispatcher);

                _refreshMessageTimer.Start();
            }
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
        }

        /// <summary>
        /// Once the window is loaded, this undoes any deactivation, hiding or change of window
        /// state. The correction is queued through BeginInvoke rather than set inside the
        /// property's own change notification.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            if (IsLoaded)
            {
                Action code = null;

                if (e.Property == Window.IsActiveProperty)
                {
                    code = () => { if (!IsActive) ActivateWindow(); };
                }
                else if (e.Property == VisibilityProperty)
                {
                    code = () => { if (Visibility != Visibility.Visible) Visibility = Visibility.Visible; };
                }
                else if (e.Property == WindowStateProperty)
                {
                    code = () => { if (WindowState != WindowState.Maximized) WindowState = WindowState.Maximized; };
                }

                if (code != null)
                {
                    Dispatcher.BeginInvoke(code);
                }
            }
        }

        /// <summary>
        /// If the close goes ahead, the timers stop and the static reference is cleared, so the
        /// keep-active tick stops and the next Show starts fresh.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);

            if (!e.Cancel)
            {
                lock (_windowLock)
                {
                    DoClosingCleanup();

                    _window = null;
                }
            }
        }

        /// <summary>
        /// Turning Topmost off and back on raises the window to the top of the topmost windows
        /// before it is focused and activated.
        /// </summary>
        public void ActivateWindow()
        {
            Topmost = false;
            Topmost = true;
            Focus();
            Activate();
        }

        private void DoClosingCleanup()
        {
            if (_refreshMessageTimer != null)
            {
                _refreshMessageTimer.Stop();
            }

            if (_keepActiveTimer != null)
            {
                _keepActiveTimer.Stop();
            }
        }

        private void RefreshMessageTimer_Tick(object sender, EventArgs e)
        {
            MessageTextBlock.Text = _getMessage();
        }

        /// <summary>
        /// The dismissed callback runs only after the window has closed and _window is cleared.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();

            lock (_windowLock)
            {
                DoClosingCleanup();

                _window = null;
            }

            if (_dismissedCallback != null)
            {
                _dismissedCallback();
            }
        }
    }
}
