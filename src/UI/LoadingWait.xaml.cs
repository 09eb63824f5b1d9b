/*
 * Draws a spinner of nine ellipses on a circle and turns it while the control is visible.
 * HandleLoaded places the ellipses once, HandleVisibleChanged starts or stops a UI-thread timer,
 * and HandleUnloaded stops it. Each tick adds 36 degrees to SpinnerRotate, so one full turn takes
 * 10 ticks, or 750 ms.
 */
using System;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Diagnostics.CodeAnalysis;

namespace Telterex.ModBuddy.SteamWorkshop.UI
{
    public partial class LoadingWait : UserControl
    {
        private readonly DispatcherTimer animationTimer;

        public LoadingWait()
        {
            InitializeComponent();

            // The timer is bound to this control's Dispatcher, so ticks run on the UI thread and
            // can set SpinnerRotate.Angle directly. ContextIdle priority lets the ticks wait
            // behind other queued UI work.
            animationTimer = new DispatcherTimer(DispatcherPriority.ContextIdle, Dispatcher);
            animationTimer.Interval = new TimeSpan(0, 0, 0, 0, 75);
        }

        private void Start()
        {
            // Start subscribes before starting and Stop unsubscribes after stopping, so the
            // handler is attached only while the timer runs.
            animationTimer.Tick += HandleAnimationTick;
            animationTimer.Start();
        }

        private void Stop()
        {
            animationTimer.Stop();
            animationTimer.Tick -= HandleAnimationTick;
        }

        private void HandleAnimationTick(object sender, EventArgs e)
        {
            // The modulo keeps the angle within 0 to 359. For example, 324 plus 36 wraps to 0.
            SpinnerRotate.Angle = (SpinnerRotate.Angle + 36) % 360;
        }

        private void HandleLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Initialize Positions
            SetPosition(C0, Math.PI, 0, Math.PI / 5);
            SetPosition(C1, Math.PI, 1, Math.PI / 5);
            SetPosition(C2, Math.PI, 2, Math.PI / 5);
            SetPosition(C3, Math.PI, 3, Math.PI / 5);
            SetPosition(C4, Math.PI, 4, Math.PI / 5);
            SetPosition(C5, Math.PI, 5, Math.PI / 5);
            SetPosition(C6, Math.PI, 6, Math.PI / 5);
            SetPosition(C7, Math.PI, 7, Math.PI / 5);
            SetPosition(C8, Math.PI, 8, Math.PI / 5);
        }

        /// <summary>
        /// Puts the ellipse on a circle of radius 50 centred at (50, 50), at angle offset plus
        /// posOffSet times step. For index 0 the angle is π, which gives Left 50 and Top 0. A step
        /// of π/5 marks ten slots, and indices 0 to 8 fill nine of them.
        /// </summary>
        private void SetPosition(System.Windows.Shapes.Ellipse ellipse, double offset, double posOffSet, double step)
        {
            ellipse.SetValue(Canvas.LeftProperty, (50 + Math.Sin(offset + (posOffSet * step)) * 50));
            ellipse.SetValue(Canvas.TopProperty, (50 + Math.Cos(offset + (posOffSet * step)) * 50));
        }

        private void HandleUnloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            Stop();
        }

        private void HandleVisibleChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            var visible = (bool)e.NewValue;

            if (visible)
            {
                Start();
            }
            else
            {
                Stop();
            }
        }
    }
}
