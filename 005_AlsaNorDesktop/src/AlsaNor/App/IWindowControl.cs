namespace AlsaNor.App;

/// <summary>
/// What only the window itself can do about the window. The shell is a view-model and
/// has no handle on it, so going full screen is asked for rather than done.
/// </summary>
public interface IWindowControl
{
    /// <summary>Goes full screen, or leaves it when already there.</summary>
    void ToggleFullScreen();

    /// <summary>
    /// Opens the standing attendance window.
    /// </summary>
    void OpenAttendanceKiosk();

    /// <summary>
    /// Opens a standing secondary window for <paramref name="destinationKey"/> and
    /// returns a message about the outcome.
    /// </summary>
    string OpenSecondWindow(string destinationKey);
}
