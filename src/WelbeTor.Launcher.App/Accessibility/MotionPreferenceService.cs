/*
 * Writes three shared motion duration resources into the application's resource dictionary: each
 * is zero when reduced motion is requested, otherwise 140, 240 or 550 milliseconds.
 */
using System.Windows;

namespace WelbeTor.Launcher.App.Accessibility;

public static class MotionPreferenceService
{
    public static void Apply(bool reducedMotion)
    {
        var resources = Application.Current.Resources;
        resources["Motion.FastDuration"] = new Duration(reducedMotion ? TimeSpan.Zero : TimeSpan.FromMilliseconds(140));
        resources["Motion.NormalDuration"] = new Duration(reducedMotion ? TimeSpan.Zero : TimeSpan.FromMilliseconds(240));
        resources["Motion.SlowDuration"] = new Duration(reducedMotion ? TimeSpan.Zero : TimeSpan.FromMilliseconds(550));
    }
}
