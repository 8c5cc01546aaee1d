/*
 * Adds a particle hover effect to WPF buttons through an attached IsEnabled property. Turning that
 * property on subscribes the button's MouseEnter, MouseLeave and Unloaded events, and turning it
 * off unsubscribes them and removes any live effect. On mouse enter, a private adorner is created,
 * added to the button's adorner layer, stored in a private attached property and started. Leaving
 * or unloading stops it, removes it from the layer and clears that property. The adorner's
 * render-priority DispatcherTimer moves a fixed pool of particles spawned on the button edges, can
 * sweep one shimmer band across the button, and redraws on every tick.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ZalvaVel.Controls;

/// <summary>
/// Reusable hover animation for WPF buttons. It uses a lightweight adorner timer.
/// </summary>
public static class ButtonParticleHover
{
    /// <summary>
    /// Setting this to true on a Button wires up the hover handlers; on any other element type the
    /// change handler returns without doing anything.
    /// </summary>
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(ButtonParticleHover),
            new PropertyMetadata(false, OnIsEnabledChanged));

    /// <summary>
    /// Read only when an adorner is created, so changing it while the pointer is over the button
    /// takes effect on the next hover.
    /// </summary>
    public static readonly DependencyProperty ShowShimmerProperty =
        DependencyProperty.RegisterAttached(
            "ShowShimmer",
            typeof(bool),
            typeof(ButtonParticleHover),
            new PropertyMetadata(false));

    /// <summary>
    /// Holds the adorner currently shown for a button. It is both the guard against adding a second
    /// adorner and the only handle RemoveAdorner uses to find it.
    /// </summary>
    private static readonly DependencyProperty ActiveAdornerProperty =
        DependencyProperty.RegisterAttached(
            "ActiveAdorner",
            typeof(ButtonParticleAdorner),
            typeof(ButtonParticleHover));

    public static void SetIsEnabled(DependencyObject element, bool value)
        => element.SetValue(IsEnabledProperty, value);

    public static bool GetIsEnabled(DependencyObject element)
        => (bool)element.GetValue(IsEnabledProperty);

    public static void SetShowShimmer(DependencyObject element, bool value)
        => element.SetValue(ShowShimmerProperty, value);

    public static bool GetShowShimmer(DependencyObject element)
        => (bool)element.GetValue(ShowShimmerProperty);

    private static void OnIsEnabledChanged(DependencyObject dependencyObject,
        DependencyPropertyChangedEventArgs args)
    {
        if (dependencyObject is not Button button)
            return;

        // The callback runs only when the value actually changes, so true is never applied twice
        // in a row and the handlers are not subscribed twice.
        if ((bool)args.NewValue)
        {
            button.MouseEnter += Button_MouseEnter;
            button.MouseLeave += Button_MouseLeave;
            button.Unloaded += Button_Unloaded;
        }
        else
        {
            button.MouseEnter -= Button_MouseEnter;
            button.MouseLeave -= Button_MouseLeave;
            button.Unloaded -= Button_Unloaded;
            // Removing here stops a running timer when the effect is switched off while the button
            // is hovered.
            RemoveAdorner(button);
        }
    }

    private static void Button_MouseEnter(object? sender, MouseEventArgs e)
    {
        // Skips disabled buttons and buttons that already have an adorner, so entering again
        // without a leave does not stack effects.
        if (sender is not Button button || !button.IsEnabled ||
            button.GetValue(ActiveAdornerProperty) is not null)
        {
            return;
        }

        var layer = AdornerLayer.GetAdornerLayer(button);
        // A button with no adorner layer above it shows no effect.
        if (layer is null)
            return;

        var adorner = new ButtonParticleAdorner(button, GetShowShimmer(button));
        layer.Add(adorner);
        // Stored before Start so that a later leave or unload can find and tear it down.
        button.SetValue(ActiveAdornerProperty, adorner);
        adorner.Start();
    }

    private static void Button_MouseLeave(object? sender, MouseEventArgs e)
    {
        if (sender is Button button)
            RemoveAdorner(button);
    }

    /// <summary>
    /// Tearing down on unload stops the timer for a button removed from the tree while hovered.
    /// </summary>
    private static void Button_Unloaded(object sender, RoutedEventArgs e)
    {
        if (sender is Button button)
            RemoveAdorner(button);
    }

    private static void RemoveAdorner(Button button)
    {
        // Returns when no adorner is active, so repeated calls have no effect.
        if (button.GetValue(ActiveAdornerProperty) is not ButtonParticleAdorner adorner)
            return;

        adorner.Stop();
        // The layer lookup may give null by then, so the removal is conditional; the timer is
        // already stopped either way.
        AdornerLayer.GetAdornerLayer(button)?.Remove(adorner);
        button.ClearValue(ActiveAdornerProperty);
    }

    private sealed class ButtonParticleAdorner : Adorner
    {
        /// <summary>
        /// A 32 ms tick, about 31 frames per second. The same value is the fixed time step of the
        /// motion, so speed follows the tick count rather than wall-clock time.
        /// </summary>
        private const double FrameSeconds = 32.0 / 1000.0;
        /// <summary>
        /// The pool size stays constant, because expired particles are replaced in place rather
        /// than removed.
        /// </summary>
        private const int ParticleCount = 7;
        /// <summary>
        /// Frozen once and shared by every adorner instance.
        /// </summary>
        private static readonly SolidColorBrush GlowBrush = CreateBrush(Color.FromRgb(0xFF, 0x6B, 0x1A));
        private static readonly SolidColorBrush SparkBrush = CreateBrush(Color.FromRgb(0xFF, 0x9F, 0x45));
        private static readonly SolidColorBrush CoreBrush = CreateBrush(Color.FromRgb(0xFF, 0xE0, 0xB4));
        private static readonly SolidColorBrush ShimmerBrush = CreateBrush(Color.FromRgb(0xFF, 0xF4, 0xE2));

        private readonly DispatcherTimer _timer;
        private readonly List<Particle> _particles = new(ParticleCount);
        private readonly Random _random = new();
        /// <summary>
        /// Seconds since Start, counted in ticks. The shimmer is drawn only while this is below
        /// 0.64, so it runs once per hover.
        /// </summary>
        private double _shimmerAge;
        private readonly bool _showShimmer;

        public ButtonParticleAdorner(UIElement adornedElement, bool showShimmer) : base(adornedElement)
        {
            // Keeps clicks and mouse-over going to the button beneath instead of the overlay.
            IsHitTestVisible = false;
            _showShimmer = showShimmer;
            _timer = new DispatcherTimer(DispatcherPriority.Render)
            {
                Interval = TimeSpan.FromSeconds(FrameSeconds)
            };
            _timer.Tick += Timer_Tick;
        }

        public void Start()
        {
            // Staggered starting ages 0, 0.12, … 0.72 keep the first particles from all fading in
            // together; CreateParticle caps each one at 55% of its lifetime.
            for (int i = 0; i < ParticleCount; i++)
                _particles.Add(CreateParticle(i * 0.12));

            _timer.Start();
            // Requests the first frame right away instead of waiting for the first tick.
            InvalidateVisual();
        }

        public void Stop()
        {
            _timer.Stop();
            // With the list empty, any further render draws no particles; the caller removes the
            // adorner itself.
            _particles.Clear();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            if (_showShimmer && _shimmerAge < 0.64)
                DrawShimmer(drawingContext);

            foreach (var particle in _particles)
            {
                // Fade follows sin(π·progress): 0 at birth, 1 at mid-life, back to 0 at death. For
                // example, progress 0.25 gives about 0.71, and particles at exactly 0 or 1 are
                // skipped.
                double progress = Math.Clamp(particle.Age / particle.Lifetime, 0, 1);
                double fade = Math.Sin(Math.PI * progress);
                if (fade <= 0)
                    continue;

                var center = new Point(particle.X, particle.Y);
                // Three concentric layers: a faint glow at 3.4× the radius, the spark at the
                // radius, and a core at 42% of the radius but never below 0.65. Each Pop closes
                // its PushOpacity.
                drawingContext.PushOpacity(fade * 0.13);
                drawingContext.DrawEllipse(GlowBrush, null, center,
                    particle.Radius * 3.4, particle.Radius * 3.4);
                drawingContext.Pop();

                drawingContext.PushOpacity(fade * 0.75);
                drawingContext.DrawEllipse(SparkBrush, null, center,
                    particle.Radius, particle.Radius);
                drawingContext.Pop();

                drawingContext.PushOpacity(fade * 0.85);
                drawingContext.DrawEllipse(CoreBrush, null, center,
                    Math.Max(0.65, particle.Radius * 0.42),
                    Math.Max(0.65, particle.Radius * 0.42));
                drawingContext.Pop();
            }
        }

        private void Timer_Tick(object? sender, EventArgs e)
        {
            // Keeps growing for the whole hover; only the 0.64 check in OnRender reads it.
            _shimmerAge += FrameSeconds;
            for (int index = _particles.Count - 1; index >= 0; index--)
            {
                var particle = _particles[index];
                particle.Age += FrameSeconds;
                // Fixed-step motion, 0.032 s per tick. VelocityY drops by 1.8 px/s every second
                // (0.0576 per tick), so paths bend slowly upward, since smaller y is higher on
                // screen.
                particle.X += particle.VelocityX * FrameSeconds;
                particle.Y += particle.VelocityY * FrameSeconds;
                particle.VelocityY -= 1.8 * FrameSeconds;

                // An expired particle is replaced by a fresh one at age 0, so the list always
                // holds seven.
                if (particle.Age >= particle.Lifetime)
                    _particles[index] = CreateParticle(0);
            }

            InvalidateVisual();
        }

        private void DrawShimmer(DrawingContext drawingContext)
        {
            // Clamped to at least 1 so an element with no layout size still yields usable
            // geometry.
            double width = Math.Max(AdornedElement.RenderSize.Width, 1);
            double height = Math.Max(AdornedElement.RenderSize.Height, 1);
            double progress = Math.Clamp(_shimmerAge / 0.64, 0, 1);
            // The band moves from −0.3·width to 1.3·width as progress goes from 0 to 1; with width
            // 100 that is −30 to 130, so it starts and ends outside the edges.
            double x = -width * 0.3 + progress * width * 1.6;

            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                // A slanted strip 30 px wide: its top spans x−28 to x+2 and its bottom spans x+8
                // to x+38, so it leans 36 px to the right going down.
                context.BeginFigure(new Point(x - 28, 0), isFilled: true, isClosed: true);
                context.LineTo(new Point(x + 2, 0), true, false);
                context.LineTo(new Point(x + 38, height), true, false);
                context.LineTo(new Point(x + 8, height), true, false);
            }
            geometry.Freeze();

            // Clipped to the button bounds. Opacity falls from 0.18 to 0 as the sweep ends, and
            // the two Pops undo the opacity push and then the clip.
            drawingContext.PushClip(new RectangleGeometry(new Rect(0, 0, width, height)));
            drawingContext.PushOpacity((1 - progress) * 0.18);
            drawingContext.DrawGeometry(ShimmerBrush, null, geometry);
            drawingContext.Pop();
            drawingContext.Pop();
        }

        private Particle CreateParticle(double initialAge)
        {
            Size size = AdornedElement.RenderSize;
            double width = Math.Max(size.Width, 1);
            double height = Math.Max(size.Height, 1);
            // 0 to 3 chooses the top, right, bottom or left edge.
            int side = _random.Next(4);

            double x;
            double y;
            double velocityX;
            double velocityY;

            // Keep the origin on an edge only; particles drift outward.
            Func<double> jitter = () => (_random.NextDouble() - 0.5) * 8.0;
            // Start points jitter ±4 px off the edge (±1.4 px when scaled by 0.35), and velocity
            // points away from that edge: top −12 to −24 px/s, bottom +8 to +18, right +8 to +17,
            // left −8 to −17. Sideways drift is ±3.2 or −6 to +6 px/s.
            switch (side)
            {
                case 0: // top edge
                    x = _random.NextDouble() * width;
                    y = jitter();
                    velocityX = jitter() * 0.8;
                    velocityY = -12 - _random.NextDouble() * 12;
                    break;
                case 1: // right edge
                    x = width + jitter() * 0.35;
                    y = _random.NextDouble() * height;
                    velocityX = 8 + _random.NextDouble() * 9;
                    velocityY = -6 + _random.NextDouble() * 12;
                    break;
                case 2: // bottom edge
                    x = _random.NextDouble() * width;
                    y = height + jitter() * 0.35;
                    velocityX = jitter() * 0.8;
                    velocityY = 8 + _random.NextDouble() * 10;
                    break;
                default: // left edge
                    x = jitter() * 0.35;
                    y = _random.NextDouble() * height;
                    velocityX = -8 - _random.NextDouble() * 9;
                    velocityY = -6 + _random.NextDouble() * 12;
                    break;
            }

            // Lifetime is 0.9 to 1.45 s and radius 1.25 to 2.6 px. The starting age is capped at
            // 55% of the lifetime: initialAge 0.72 with lifetime 1.0 starts at 0.55.
            double lifetime = 0.9 + _random.NextDouble() * 0.55;
            return new Particle
            {
                X = x,
                Y = y,
                VelocityX = velocityX,
                VelocityY = velocityY,
                Radius = 1.25 + _random.NextDouble() * 1.35,
                Age = Math.Min(initialAge, lifetime * 0.55),
                Lifetime = lifetime
            };
        }

        /// <summary>
        /// A mutable class, so Timer_Tick updates the object held in the list without writing it
        /// back.
        /// </summary>
        private sealed class Particle
        {
            public double X { get; set; }
            public double Y { get; set; }
            public double VelocityX { get; set; }
            public double VelocityY { get; set; }
            public double Radius { get; set; }
            public double Age { get; set; }
            public double Lifetime { get; set; }
        }

        /// <summary>
        /// Freezing makes the brush unchangeable so one instance can be shared by all adorners.
        /// </summary>
        private static SolidColorBrush CreateBrush(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }
    }
}
