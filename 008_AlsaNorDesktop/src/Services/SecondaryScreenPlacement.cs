namespace AlsaNor.Desktop.Services;

/// <summary>
/// A monitor's rectangle in device-independent pixels.
/// </summary>
public readonly record struct ScreenRect(double Left, double Top, double Width, double Height)
{
    /// <summary>
    /// Derived from Left and Width, so it is never stored and cannot drift from them.
    /// </summary>
    public double Right => Left + Width;
}

/// <summary>
/// Decides where the management window should open on a two-monitor setup.
/// <para>
/// Kept static and free of any window so the placement can be tested without a real monitor or a
/// WPF window.
/// </para>
/// </summary>
public static class SecondaryScreenPlacement
{
    /// <summary>
    /// A full-height column beside <paramref name="primary"/>, on whichever side of the virtual screen
    /// has the wider gap, sized to that gap — or <see langword="null"/> when there is nothing there
    /// to open onto.
    /// </summary>
    public static ScreenRect? For(ScreenRect virtualScreen, ScreenRect primary)
    {
        // Gaps are measured from the primary monitor's edges to the virtual screen's edges; with a
        // 1920-wide primary at 0 inside a 0..3840 virtual screen, rightGap is 1920 and leftGap is
        // 0.
        var rightGap = virtualScreen.Right - primary.Right;
        var leftGap = primary.Left - virtualScreen.Left;
        // Gaps of one pixel or less are treated as none, so rounding in device-independent pixels
        // does not produce a sliver window.
        if (rightGap <= 1 && leftGap <= 1)
        {
            return null;
        }

        // A tie goes to the right side.
        return rightGap >= leftGap
            ? new ScreenRect(primary.Right, virtualScreen.Top, rightGap, virtualScreen.Height)
            : new ScreenRect(virtualScreen.Left, virtualScreen.Top, leftGap, virtualScreen.Height);
    }
}
