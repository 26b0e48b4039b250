// Part of the stand-in for the DevExpress WPF suite: a traffic light and a round gauge with
// needles, drawn with plain WPF drawing.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DevExpress.Xpf.Gauges
{
    /// <summary>
    /// The lamps of a traffic light and which of them a state lights.
    /// </summary>
    public class TrafficLightsStateIndicatorModel
    {
        /// <summary>
        /// The lamps from top to bottom.
        /// </summary>
        internal Brush[] Lamps { get; } = { Brushes.Red, Brushes.Gold, Brushes.LimeGreen };

        /// <summary>
        /// The lamp that <paramref name="state"/> lights: the connection state 1 (online) the
        /// green one, 0 (error) and 4 (offline) the red one, the states in between the yellow one.
        /// </summary>
        internal int LampOf(int state)
        {
            return state == 1 ? 2 : state == 0 || state == 4 ? 0 : 1;
        }
    }

    /// <summary>
    /// Shows <see cref="StateIndex"/> with the lamps of its <see cref="Model"/>.
    /// </summary>
    public class StateIndicatorControl : Control
    {
        /// <summary>
        /// Identifies <see cref="StateIndex"/>.
        /// </summary>
        public static readonly DependencyProperty StateIndexProperty = DependencyProperty.Register(
            nameof(StateIndex), typeof(int), typeof(StateIndicatorControl),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// The state shown.
        /// </summary>
        public int StateIndex
        {
            get
            {
                return (int)GetValue(StateIndexProperty);
            }
            set
            {
                SetValue(StateIndexProperty, value);
            }
        }

        /// <summary>
        /// The lamps and which of them each state lights.
        /// </summary>
        public TrafficLightsStateIndicatorModel Model { get; set; }

        /// <inheritdoc />
        protected override void OnRender(DrawingContext drawingContext)
        {
            if (Model == null)
            {
                return;
            }
            int count = Model.Lamps.Length;
            double radius = Math.Min(ActualWidth, ActualHeight / count) / 2 * 0.8;
            for (int i = 0; i < count; i++)
            {
                var centre = new Point(ActualWidth / 2, ActualHeight * (2 * i + 1) / (2 * count));
                var fill = i == Model.LampOf(StateIndex) ? Model.Lamps[i] : Brushes.DimGray;
                drawingContext.DrawEllipse(fill, new Pen(Brushes.Black, 1), centre, radius, radius);
            }
        }
    }

    /// <summary>
    /// A round gauge: its scales drawn one over the other.
    /// </summary>
    public class CircularGaugeControl : System.Windows.Controls.Grid
    {
        /// <summary>
        /// Gives the gauge a room to draw in when its container leaves it free.
        /// </summary>
        public CircularGaugeControl()
        {
            MinWidth = 120;
            MinHeight = 120;
        }

        /// <summary>
        /// The scales of the gauge.
        /// </summary>
        public UIElementCollection Scales => Children;
    }

    /// <summary>
    /// A scale of 0 to 100 along a three-quarter circle, clockwise from the lower left: its
    /// layers and then its needles drawn one over the other.
    /// </summary>
    public class ArcScale : System.Windows.Controls.Grid
    {
        internal const double StartValue = 0;
        internal const double EndValue = 100;
        internal const double StartAngle = 225;
        internal const double Sweep = 270;

        /// <summary>
        /// The layers of the scale.
        /// </summary>
        public UIElementCollection Layers => Children;

        /// <summary>
        /// The needles of the scale.
        /// </summary>
        public UIElementCollection Needles => Children;

        /// <summary>
        /// The point at <paramref name="fraction"/> of the scale's arc, for a circle of
        /// <paramref name="radius"/> round the middle of <paramref name="size"/>.
        /// </summary>
        internal static Point PointAt(Size size, double radius, double fraction)
        {
            double angle = (StartAngle - Sweep * fraction) * Math.PI / 180;
            return new Point(size.Width / 2 + radius * Math.Cos(angle), size.Height / 2 - radius * Math.Sin(angle));
        }

        /// <summary>
        /// The radius of the largest circle that fits <paramref name="size"/>.
        /// </summary>
        internal static double Radius(Size size)
        {
            return Math.Min(size.Width, size.Height) / 2 * 0.9;
        }
    }

    /// <summary>
    /// The dial of an <see cref="ArcScale"/>: its arc with a tick at each end.
    /// </summary>
    public class ArcScaleLayer : FrameworkElement
    {
        /// <inheritdoc />
        protected override void OnRender(DrawingContext drawingContext)
        {
            double radius = ArcScale.Radius(RenderSize);
            var pen = new Pen(Brushes.Gray, 2);
            var arc = new StreamGeometry();
            using (var context = arc.Open())
            {
                context.BeginFigure(ArcScale.PointAt(RenderSize, radius, 0), false, false);
                context.ArcTo(ArcScale.PointAt(RenderSize, radius, 1), new Size(radius, radius), 0, true,
                    SweepDirection.Clockwise, true, false);
            }
            drawingContext.DrawGeometry(null, pen, arc);
            foreach (double end in new[] { 0.0, 1.0 })
            {
                drawingContext.DrawLine(pen, ArcScale.PointAt(RenderSize, radius * 0.85, end), ArcScale.PointAt(RenderSize, radius, end));
            }
        }
    }

    /// <summary>
    /// A needle of an <see cref="ArcScale"/> pointing at <see cref="Value"/>; values past the
    /// ends of the scale point at the end.
    /// </summary>
    public class ArcScaleNeedle : FrameworkElement
    {
        /// <summary>
        /// Identifies <see cref="Value"/>.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(double), typeof(ArcScaleNeedle),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// The value pointed at.
        /// </summary>
        public double Value
        {
            get
            {
                return (double)GetValue(ValueProperty);
            }
            set
            {
                SetValue(ValueProperty, value);
            }
        }

        /// <inheritdoc />
        protected override void OnRender(DrawingContext drawingContext)
        {
            double fraction = Math.Max(0, Math.Min(1, (Value - ArcScale.StartValue) / (ArcScale.EndValue - ArcScale.StartValue)));
            var centre = new Point(RenderSize.Width / 2, RenderSize.Height / 2);
            double radius = ArcScale.Radius(RenderSize);
            drawingContext.DrawLine(new Pen(Brushes.OrangeRed, 3), centre, ArcScale.PointAt(RenderSize, radius * 0.8, fraction));
            drawingContext.DrawEllipse(Brushes.OrangeRed, null, centre, 4, 4);
        }
    }
}
