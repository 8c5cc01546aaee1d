/*
 * Plays a logo intro in which letters fade in and rise one after another, then fades the window
 * out on request. The constructor builds the letter visuals and a render-priority timer of about
 * 16 ms. Loaded restarts the stopwatch and starts the timer, and each tick derives every letter's
 * state from elapsed time rather than from tick counts, so delayed ticks don't stretch the
 * animation. IntroCompleted finishes either when the intro and settle time have passed or when the
 * window closes, whichever comes first. Because TrySetResult is used, the later of the two has no
 * effect.
 */
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace ZalvaVel;

public partial class SplashWindow : System.Windows.Window
{
    private const double LetterStepSeconds = 0.14;
    private const double LetterDurationSeconds = 0.42;
    private const double SettleDurationSeconds = 0.32;

    /// <summary>
    /// RunContinuationsAsynchronously keeps code awaiting IntroCompleted from running inline inside
    /// the timer tick or the Closed handler that sets the result.
    /// </summary>
    private readonly TaskCompletionSource<bool> _introCompletion =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Stopwatch _animationClock = new();
    private readonly List<Grid> _logoLetters = [];
    private readonly DispatcherTimer _animationTimer;

    public Task IntroCompleted => _introCompletion.Task;

    public SplashWindow()
    {
        InitializeComponent();
        CreateLogoLetters();
        _animationTimer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(16)
        };
        _animationTimer.Tick += AnimationTimer_Tick;
        Loaded += SplashWindow_Loaded;
        Closed += SplashWindow_Closed;
    }

    public Task FadeOutAsync()
    {
        // Stops the window from taking mouse input while it fades.
        IsHitTestVisible = false;
        var completion = new TaskCompletionSource();
        var fade = new DoubleAnimation
        {
            To = 0,
            Duration = TimeSpan.FromMilliseconds(220),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
        };
        fade.Completed += (_, _) => completion.TrySetResult();
        // The animation's default HoldEnd fill keeps Opacity at 0 after it ends. The returned task
        // finishes from its Completed event.
        BeginAnimation(OpacityProperty, fade);
        return completion.Task;
    }

    private void SplashWindow_Loaded(object sender, RoutedEventArgs e)
    {
        _animationClock.Restart();
        _animationTimer.Start();
    }

    private void SplashWindow_Closed(object? sender, EventArgs e)
    {
        // Closing before the intro ends still completes IntroCompleted, so an awaiting caller is
        // released.
        _animationTimer.Stop();
        _animationClock.Stop();
        _introCompletion.TrySetResult(true);
    }

    private void AnimationTimer_Tick(object? sender, EventArgs e)
    {
        var elapsed = _animationClock.Elapsed.TotalSeconds;
        for (var index = 0; index < _logoLetters.Count; index++)
        {
            // Each letter starts LetterStepSeconds after the previous one and takes
            // LetterDurationSeconds to finish. For letter index 2 at 0.49 s, progress is (0.49 -
            // 0.28) / 0.42 = 0.5, which eases to 0.5. That gives opacity 0.5 and a Y offset of
            // Math.Round(3.5) = 4 px below the rest position.
            var progress = Math.Clamp((elapsed - index * LetterStepSeconds) / LetterDurationSeconds, 0, 1);
            var eased = EaseInOutCubic(progress);
            var letter = _logoLetters[index];
            letter.Opacity = eased;
            ((TranslateTransform)letter.RenderTransform).Y = Math.Round((1 - eased) * 7);
        }

        // Twelve letters (the space adds none) give 11 * 0.14 + 0.42 = 1.96s, then 0.32s to
        // settle, so completion comes at 2.28s.
        var introDuration = (_logoLetters.Count - 1) * LetterStepSeconds + LetterDurationSeconds;
        // By this point every letter has reached progress 1, so stopping the timer leaves them
        // fully shown in place.
        if (elapsed >= introDuration + SettleDurationSeconds)
        {
            _introCompletion.TrySetResult(true);
            _animationTimer.Stop();
        }
    }

    private void CreateLogoLetters()
    {
        // The space becomes a fixed 14-wide Border and is not added to _logoLetters, so timing
        // indices count letters only.
        const string logoText = "WELNEVEX PACK";
        for (var i = 0; i < logoText.Length; i++)
        {
            var character = logoText[i];
            if (character == ' ')
            {
                LogoLetters.Children.Add(new Border { Width = 14 });
                continue;
            }

            // The count excludes the space, so the first three letters get the dark palette and
            // the rest get the accent palette.
            var dark = _logoLetters.Count < 3;
            Grid letter = new()
            {
                Opacity = 0,
                Margin = new Thickness(0.5, 0, 0.5, 0),
                RenderTransform = new TranslateTransform(0, 7)
            };

            // Builds one copy of the glyph. Three copies offset by 2, 1 and 0 px are stacked in
            // the Grid, and the last one added is drawn on top, giving a layered shadow.
            TextBlock Layer(System.Windows.Media.Brush color, double offsetX, double offsetY) => new()
            {
                Text = character.ToString(),
                FontSize = 50,
                FontWeight = FontWeights.Black,
                Foreground = color,
                RenderTransform = new TranslateTransform(offsetX, offsetY)
            };

            letter.Children.Add(Layer(dark
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(32, 37, 46))
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(101, 40, 10)), 2, 2));
            letter.Children.Add(Layer(dark
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(112, 120, 131))
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(173, 67, 16)), 1, 1));
            letter.Children.Add(Layer(dark
                ? (System.Windows.Media.Brush)FindResource("TextPrimary")
                : (System.Windows.Media.Brush)FindResource("Accent"), 0, 0));
            _logoLetters.Add(letter);
            LogoLetters.Children.Add(letter);
        }
    }

    /// <summary>
    /// Maps 0 to 0, 0.5 to 0.5 and 1 to 1, slow at both ends. For example, 0.25 gives 4 × 0.25³ =
    /// 0.0625.
    /// </summary>
    private static double EaseInOutCubic(double value) =>
        value < 0.5
            ? 4 * value * value * value
            : 1 - Math.Pow(-2 * value + 2, 3) / 2;
}
