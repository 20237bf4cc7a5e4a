/*
 * Shows a spinning progress icon while a modem call is pending and closes itself once the
 * connection wait ends. SetCommandPort must run before the window loads, otherwise no worker
 * starts. On Loaded, a worker thread waits for the connection and hangs up, then raises
 * OnThreadCompleted, which hands control back to the UI thread to set DialogResult. Closing
 * cancels a pending wait, joins the worker and closes the modem.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using FenbeLio.Model;

namespace FenbeLio.Windows
{
    public sealed partial class CallWindow : Window
    {
        private DoubleAnimation anim = new DoubleAnimation();
        private RotateTransform rt = new RotateTransform();

        private SimpleModem modem;
        private Thread thread;

        /// <summary>
        /// Raised on the worker thread, not the UI thread.
        /// </summary>
        private event ThreadComplete OnThreadCompleted;

        private delegate void ThreadComplete();

        public CallWindow()
        {
            InitializeComponent();

            Loaded += CallWindow_Loaded;
            Closing += CallWindow_Closing;

            OnThreadCompleted += CallWindow_OnThreadCompleted;
        }

        /// <summary>
        /// Returns false and closes the modem when the constructor or Open throws or Open reports
        /// failure; the modem field keeps whatever instance was created.
        /// </summary>
        public bool SetCommandPort(string commandPort)
        {
            bool opened = false;
            try
            {
                modem = new SimpleModem(commandPort);
                opened = modem.Open();
            }
            catch { }
            if (!opened)
            {
                if (modem != null)
                {
                    modem.Close();
                }
            }
            return opened;
        }

        public bool Call(string phone)
        {
            return modem.Call(phone);
        }

        private void CallWindow_Loaded(object sender, RoutedEventArgs e)
        {
            ProgressImage.RenderTransform = rt; // Указываем что иконка будет крутиться
            // Centring the origin makes the icon spin about its middle: one full turn every two
            // seconds, repeating until the animation is removed.
            ProgressImage.RenderTransformOrigin = new Point(0.5, 0.5);

            anim.From = 0.0;
            anim.To = 360;
            anim.Duration = new Duration(TimeSpan.FromSeconds(2));
            anim.RepeatBehavior = RepeatBehavior.Forever;
            rt.BeginAnimation(RotateTransform.AngleProperty, anim);

            // No worker starts when SetCommandPort was never called or its constructor call threw.
            if (modem != null)
            {
                thread = new Thread(new ThreadStart(ThreadMethod));
                thread.Start();
            }
        }

        private void CallWindow_Closing(object sender, CancelEventArgs e)
        {
            if (thread != null && thread.IsAlive)
            {
                // The wait is cancelled before Join so the UI thread does not sit in Join for the
                // whole connection wait.
                modem.WaitConnCancel();
                thread.Join();
            }
            if (modem != null)
            {
                modem.Close();
            }
        }

        private void CallWindow_OnThreadCompleted()
        {
            // BeginInvoke is needed because the event fires on the worker thread and DialogResult
            // may only be set on the UI thread; setting it closes the window, which runs
            // CallWindow_Closing.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                DialogResult = true;
            }));
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Hides the icon and stops the spin by removing the animation, then pins the angle it
            // had reached; this handler does not close the window.
            ProgressImage.Visibility = Visibility.Collapsed;
            ProgressImage.RenderTransform = null;
            double angle = rt.Angle;
            rt.BeginAnimation(RotateTransform.AngleProperty, null);
            rt.Angle = angle;
            Thread.Sleep(100);
        }

        private void ThreadMethod()
        {
            modem.WaitConn();
            modem.HangUp();
            // Completion is signalled only when the wait was not cancelled, so closing the window
            // by hand does not also set DialogResult.
            if (!modem.IsWaitConnCancelled)
            {
                OnThreadCompleted.Invoke();
            }
        }
    }
}
