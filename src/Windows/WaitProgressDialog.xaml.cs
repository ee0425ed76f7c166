/*
 * Runs a blocking action on a thread-pool task while a modal window shows an elapsed-time counter.
 * Run stores the action on a new dialog and calls ShowDialog. The Loaded handler starts a 200 ms
 * timer and then the task. The task's finally block posts back to the UI thread to stop the timer
 * and close the window. An exception from the action is kept in _error and rethrown by Run,
 * wrapped in InvalidOperationException.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace Zensalix.Windows
{
    public partial class WaitProgressDialog : Window
    {
        private readonly DispatcherTimer _timer;
        private readonly DateTime _started;
        private Action _work;
        private Exception _error;

        public WaitProgressDialog()
        {
            InitializeComponent();

            _started = DateTime.Now;
            _timer = new DispatcherTimer();
            _timer.Interval = TimeSpan.FromMilliseconds(200);
            _timer.Tick += delegate { UpdateElapsed(); };

            Loaded += WaitProgressDialog_Loaded;
        }

        public static void Run(Window owner, string message, Action work)
        {
            if (work == null)
            {
                throw new ArgumentNullException(nameof(work));
            }

            WaitProgressDialog dialog = new WaitProgressDialog();
            dialog.Owner = owner;
            dialog._work = work;

            if (!string.IsNullOrWhiteSpace(message))
            {
                dialog.MessageText.Text = message;
            }

            // ShowDialog blocks here until the task's completion callback closes the window, so
            // the error check below runs only after the action has ended.
            dialog.ShowDialog();

            if (dialog._error != null)
            {
                throw new InvalidOperationException(dialog._error.Message, dialog._error);
            }
        }

        private void WaitProgressDialog_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateElapsed();
            _timer.Start();

            System.Threading.Tasks.Task.Run(delegate
            {
                try
                {
                    _work?.Invoke();
                }
                catch (Exception ex)
                {
                    _error = ex;
                }
                finally
                {
                    // BeginInvoke is needed because the timer and the window belong to the UI
                    // thread, while this finally block runs on the pool thread.
                    Dispatcher.BeginInvoke((Action)delegate
                    {
                        _timer.Stop();
                        UpdateElapsed();
                        try
                        {
                            // Setting DialogResult closes a window shown with ShowDialog; if it
                            // throws, as it does for a window not shown modally, Close is used
                            // instead.
                            DialogResult = true;
                        }
                        catch
                        {
                            Close();
                        }
                    });
                }
            });
        }

        private void UpdateElapsed()
        {
            TimeSpan elapsed = DateTime.Now - _started;
            ElapsedText.Text = "الوقت المنقضي: " + elapsed.Minutes.ToString("00") + ":" + elapsed.Seconds.ToString("00");
        }
    }
}
