/*
 * Waits on a modem for an incoming ring and reports the calling number as Phone when the dialog
 * succeeds. The caller must call SetCommandPort before ShowDialog, which opens the modem; Loaded
 * then starts a spinning progress animation and, if a modem object exists, a worker thread that
 * blocks in WaitRing. The worker raises OnThreadCompleted, whose handler moves to the UI thread to
 * set Phone and DialogResult. Closing sets isClosing, cancels the wait, joins the worker and
 * closes the modem, so the window owns the modem from SetCommandPort until it closes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

using System.Threading;

using FenbeLio.Tools;
using FenbeLio.Model;

namespace FenbeLio.Windows
{
    /// <summary>
    /// Interaction logic for PhoneDetermWindow.xaml
    /// </summary>
    public sealed partial class PhoneDetermWindow : Window
    {
        SimpleModem modem = null;
        Thread thread = null;
        bool isClosing = false;

        DoubleAnimation anim = new DoubleAnimation();
        System.Windows.Media.RotateTransform rt = new System.Windows.Media.RotateTransform();

        public PhoneDetermWindow()
        {
            InitializeComponent();
            Loaded += PhoneDetermWindow_Loaded;
            Closing += PhoneDetermWindow_Closing;
            OnThreadCompleted += PhoneDetermWindow_OnThreadCompleted;
        }

        public bool SetCommandPort(string commandPort)
        {
            bool opened = false;
            try
            {
                // Any exception from construction or Open is swallowed and reported as a false
                // result.
                modem = new SimpleModem(commandPort);
                opened = modem.Open();
            }
            catch
            {
            }
            if (!opened)
            {
                if (modem != null)
                {
                    modem.Close();
                }
            }
            return opened;
        }

        public string Phone { get; private set; }

        // Private
        
        void PhoneDetermWindow_Loaded(object sender, RoutedEventArgs e)
        {
            ProgressImage.RenderTransform = rt;
            // The origin (0.5, 0.5) makes the image spin around its centre; without it, it would
            // rotate around its top-left corner.
            ProgressImage.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
            anim.From = 0;
            anim.To = 360;
            anim.Duration = new System.Windows.Duration(TimeSpan.FromSeconds(2));
            anim.RepeatBehavior = RepeatBehavior.Forever;
            rt.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, anim);

            if (modem != null)
            {
                thread = new Thread(ThreadMethod);
                thread.Start();
            }
        }

        void PhoneDetermWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The flag is set before Join, so a completion callback the worker queued on the
            // dispatcher finds it set when it runs and does not touch DialogResult.
            isClosing = true;
            if (thread != null && thread.IsAlive)
            {
                // Cancelling lets WaitRing return, so Join can finish; Join blocks the UI thread
                // until the worker has hung up.
                modem.WaitRingCancel();
                thread.Join();
            }
            if (modem != null)
            {
                modem.Close();
            }
        }

        private delegate void ThreadComplete(string phone);
        private event ThreadComplete OnThreadCompleted;
        private void PhoneDetermWindow_OnThreadCompleted(string phone)
        {
            // The event is raised on the worker thread; DialogResult may only be set on the UI
            // thread, so the work is marshalled there. A window that began closing before the
            // work ran is left alone.
            this.Dispatcher.BeginInvoke(new Action(
            () =>   // метод callback будет выполнен в основном UI-потоке
            {
                if (isClosing) return;
                Phone = phone;
                this.DialogResult = true;
            }
            ));
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            ProgressImage.Visibility = Visibility.Hidden;
            ProgressImage.RenderTransform = null;
            // Removing the animation with null makes Angle fall back to its base value, so the
            // current angle is read first and written back to freeze the image where it stopped.
            double angle = rt.Angle;
            rt.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, null);
            rt.Angle = angle;
            Thread.Sleep(100); // время для BeginAnimation
        }

        private void ThreadMethod()
        {
            // WaitRing blocks until a ring arrives or WaitRingCancel is called from Closing.
            // HangUp runs in both cases, and the event is raised only when the wait was not
            // cancelled.
            string phone = modem.WaitRing(); // wait & get
            modem.HangUp(); // response
            if (!modem.IsWaitRingCancelled)
            {
                OnThreadCompleted(phone);
            }
        }
    }
}
