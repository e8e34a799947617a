using System.Windows;
using System.Windows.Media.Animation;

namespace WelbeTor.Launcher.App;

/// <summary>
/// The launcher's only window; its animations read the durations MotionPreferenceService sets,
/// so reduced motion makes them instant.
/// </summary>
public sealed partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => FadeIn(this, "Motion.SlowDuration");
        NoticeText.TargetUpdated += (_, _) => FadeIn(NoticeText, "Motion.FastDuration");
        Tabs.SelectionChanged += (_, e) =>
        {
            if (e.OriginalSource == Tabs) FadeIn(Tabs, "Motion.NormalDuration");
        };
    }

    private void FadeIn(UIElement element, string durationKey)
        => element.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, (Duration)FindResource(durationKey)));
}
