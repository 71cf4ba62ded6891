/*
 * Adapts the app's window, camera and download ports to WPF. Each adapter finds the application's
 * main window at the moment it is called and uses it as the owner. If there is no suitable main
 * window, window actions do nothing and dialogs open without an owner.
 */
using AlsaNor.App;
using Microsoft.Win32;
using AlsaNor.Desktop.Views;

namespace AlsaNor.Desktop.Composition;

/// <summary>
/// <c>Main</c> must resolve at call time, never at construction: a
/// singleton composed during window construction captures the
/// half-built window.
/// </summary>
public sealed class WpfWindowControl : IWindowControl
{
    private readonly SecondWindowService _secondWindows;

    public WpfWindowControl(SecondWindowService secondWindows)
    {
        ArgumentNullException.ThrowIfNull(secondWindows);
        _secondWindows = secondWindows;
    }

    /// <summary>
    /// This is null when there is no application, no main window, or a main window of another type.
    /// The null-conditional callers then do nothing.
    /// </summary>
    private static MainWindow? Main
        => System.Windows.Application.Current?.MainWindow as MainWindow;

    public void ToggleFullScreen() => Main?.ToggleFullScreen();

    public void OpenAttendanceKiosk() => Main?.OpenAttendanceKiosk();

    /// <summary>
    /// Only the outcome's message is returned, which is an empty string when a new window opened.
    /// </summary>
    public string OpenSecondWindow(string destinationKey)
        => _secondWindows.Open(destinationKey, Main).MessageAr;
}

public sealed class WpfInvoiceCamera : IInvoiceCamera
{
    public string? Capture(string intoFolder)
    {
        var camera = new InvoiceCameraWindow(intoFolder)
        {
            Owner = System.Windows.Application.Current?.MainWindow,
        };
        // AcceptedPath is returned only when the dialog result is true. A cancel or close returns
        // null.
        return camera.ShowDialog() == true ? camera.AcceptedPath : null;
    }
}

/// <summary>Saves a download through the platform's save dialog.</summary>
public sealed class WpfFileDownloads : IFileDownloads
{
    public Task SaveAsync(string suggestedFileName, string contentType, byte[] content)
    {
        var dialog = new SaveFileDialog { FileName = suggestedFileName, OverwritePrompt = true };
        // A cancel writes nothing. The work is synchronous, so a write failure throws straight out
        // of SaveAsync instead of faulting the returned task.
        if (dialog.ShowDialog(System.Windows.Application.Current?.MainWindow) == true)
        {
            File.WriteAllBytes(dialog.FileName, content);
        }

        return Task.CompletedTask;
    }
}
