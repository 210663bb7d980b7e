using System.Windows;

namespace Talmemex;

/// <summary>Where the wheel first appears: its distance below the top of the work area.</summary>
internal static class Appearance
{
    public static double TargetTop { get; private set; }

    /// <summary>
    /// A turn of the mouse wheel over the wheel moves that distance, a tenth of the turn (12 pixels a
    /// notch), up for a turn up; the shown wheel moves with it.
    /// </summary>
    public static void NudgePreview(int delta)
    {
        TargetTop -= delta / 10.0;
        foreach (var wheel in Application.Current.Windows.OfType<WheelWindow>()) wheel.Top -= delta / 10.0;
    }
}
