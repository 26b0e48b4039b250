/*
 * Draws a spinner of small circles on a ring and turns it while the control is visible. On Loaded
 * the circles are placed once at 36-degree steps around the ring. A dispatcher timer then adds 36
 * degrees to the rotate transform every 75 ms, so a full turn takes ten ticks, or 750 ms.
 * Visibility changes start and stop the timer, and Unloaded stops it.
 */
namespace RaceAbsViewMvvm.UserControls
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Shapes;
    using System.Windows.Threading;

    /// <summary>
    /// Interaction logic for UserControlCircularProgress.xaml
    /// </summary>
    public partial class UserControlCircularProgress : UserControl
    {
        #region private
        /// <summary>
        /// Ring radius in canvas units, so circle positions run from 0 to 100 on both axes around a
        /// centre at (50, 50).
        /// </summary>
        private static int radius = 50;
        /// <summary>
        /// Created in the constructor, but it only ticks between StartAnimation and StopAnimation.
        /// </summary>
        private readonly DispatcherTimer timerAnimation;

        /// <summary>
        /// This places a circle at angle offset + position * step. With offset π and position 0,
        /// sin is 0 and cos is -1, giving Left 50 and Top 0.
        /// </summary>
        private static void SetPositionofEllipse(
            Ellipse circle, double offset, double position, double step)
        {
            // Left uses the sine and Top the cosine, both scaled by radius and shifted by radius;
            // position 5 gives angle 2π, so Left is 50 and Top is 100.
            circle.SetValue(Canvas.LeftProperty,
                  radius + (Math.Sin(offset + (position * step)) * radius));
            circle.SetValue(Canvas.TopProperty,
                radius + (Math.Cos(offset + (position * step)) * radius));
        }

        private void StopAnimation()
        {
            timerAnimation.Stop();
            // Removing the handler here pairs with adding it in StartAnimation, so each start and
            // stop cycle adds and removes one subscription.
            timerAnimation.Tick -= OnAnimationTick;
        }

        private void StartAnimation()
        {
            timerAnimation.Tick += OnAnimationTick;
            timerAnimation.Start();
        }

        private void OnAnimationTick(object sender, EventArgs e)
        {
            // The modulo keeps the angle between 0 and 324: from 324 the next tick wraps to 0, and
            // because this matches the circle spacing the pattern looks continuous.
            this.rotateSpinner.Angle = (rotateSpinner.Angle + 36) % 360;
        }

        private void OnVisibleChanged(
            object sender, DependencyPropertyChangedEventArgs e)
        {
            // NewValue is the new IsVisible value, so a hidden or collapsed spinner stops ticking.
            if ((bool)e.NewValue)
            {
                StartAnimation();
            }
            else
            {
                StopAnimation();
            }
        }

        private void OnProgressUnLoaded(object sender, RoutedEventArgs e)
        {
            StopAnimation();
        }

        private void OnProgressLoaded(object sender, RoutedEventArgs e)
        {
            // The step is 2π/10, which is 36 degrees; position 1 gives sin of -0.588 and cos of
            // -0.809, so Left is about 20.6 and Top about 9.5.
            UserControlCircularProgress.SetPositionofEllipse(
                circleX0, Math.PI, 0d, (Math.PI * 2) / 10);
            UserControlCircularProgress.SetPositionofEllipse(
                circleX1, Math.PI, 1d, (Math.PI * 2) / 10);
            UserControlCircularProgress.SetPositionofEllipse(
                circleX2, Math.PI, 2d, (Math.PI * 2) / 10);
            UserControlCircularProgress.SetPositionofEllipse(
                circleX3, Math.PI, 3d, (Math.PI * 2) / 10);
            UserControlCircularProgress.SetPositionofEllipse(
                circleX4, Math.PI, 4d, (Math.PI * 2) / 10);
            UserControlCircularProgress.SetPositionofEllipse(
                circleX5, Math.PI, 5d, (Math.PI * 2) / 10);
            UserControlCircularProgress.SetPositionofEllipse(
                circleX6, Math.PI, 6d, (Math.PI * 2) / 10);
            UserControlCircularProgress.SetPositionofEllipse(
                circleX7, Math.PI, 7d, (Math.PI * 2) / 10);
            UserControlCircularProgress.SetPositionofEllipse(
                circleX8, Math.PI, 8d, (Math.PI * 2) / 10);
        }
        #endregion

        public UserControlCircularProgress()
        {
            InitializeComponent();
            IsVisibleChanged += this.OnVisibleChanged;

            // ContextIdle priority lets pending layout and input work on this dispatcher run
            // before each tick.
            timerAnimation = new DispatcherTimer(
                DispatcherPriority.ContextIdle, this.Dispatcher)
            {
                Interval = new System.TimeSpan(0, 0, 0, 0, 75)
            };
        }
    }
}
