using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using AlsaNor.Desktop.Services;

namespace AlsaNor.Desktop.Views;

/// <summary>
/// Camera capture of a supplier invoice photo — one modal per PHOTO. THE CASHIER is the
/// consent: the window runs only when they press a button, and the device is chosen by them.
///
/// A refusal lands as a sentence the cashier can act on, never as a dead end. Nothing here
/// retries in a loop — a refused device is offered once, and the cashier decides when to
/// look again.
/// </summary>
public partial class InvoiceCameraWindow : Window
{
    /// <summary>
    /// Owned for the window's whole life. It is disposed before each restart and once more on
    /// close.
    /// </summary>
    private readonly InvoiceCamera _camera = new();
    private readonly string _into;

    private string? _captured;
    private bool _closing;

    public InvoiceCameraWindow(string into)
    {
        // Captures are saved under this folder, so an empty or blank one is rejected before any
        // device is touched.
        ArgumentException.ThrowIfNullOrWhiteSpace(into);
        _into = into;
        InitializeComponent();

        _camera.FrameArrived += OnFrame;
        // Clears the block's For link so it starts with nothing attached; it is hidden once a
        // preview starts.
        NoPreviewBlock.For = null;
        Loaded += OnLoaded;
        Closed += OnClosed;
    }

    /// <summary>The captured photo's on-disk path — set when the cashier presses use photo.</summary>
    public string? AcceptedPath { get; private set; }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        IReadOnlyList<CameraChoice> choices;
        try
        {
            // An exception from listing devices becomes a banner sentence, never an unhandled
            // error inside this async void handler.
            choices = await InvoiceCamera.ListAsync().ConfigureAwait(true);
        }
        catch (Exception)
        {
            Refuse("تعذّر سؤال ويندوز عن الكاميرات المتّصلة.");
            return;
        }

        if (choices.Count == 0)
        {
            // No camera to offer: the picker stays disabled.
            CameraPicker.IsEnabled = false;
            return;
        }

        CameraPicker.ItemsSource = choices;
        // Choosing the first device raises OnCameraChosen, so the preview starts without a click.
        CameraPicker.SelectedIndex = 0;
    }

    private async void OnCameraChosen(object sender, SelectionChangedEventArgs e)
    {
        if (CameraPicker.SelectedItem is not CameraChoice { } choice)
        {
            return;
        }

        // Clears the old refusal and blocks capture until the new device has actually started.
        RefusalBanner.Text = string.Empty;
        CaptureButton.IsEnabled = false;
        // Stops the previous device first, so two cameras never stream into one preview.
        await _camera.DisposeAsync().ConfigureAwait(true);

        var refusal = await _camera.StartAsync(choice.Id).ConfigureAwait(true);
        if (refusal is not null)
        {
            // A refusal is a sentence the cashier can act on, never a stalled spinner.
            // The cashier may pick another camera right above; nothing here retries in a loop.
            Refuse(refusal.ReasonAr);
            return;
        }

        CaptureButton.IsEnabled = true;
        NoPreviewBlock.Visibility = Visibility.Collapsed;
    }

    private void OnFrame(object? sender, BitmapSource frame)
    {
        // A frame can land after the cashier already pressed capture or after the window
        // closed — showing it would hide the captured shot or touch a disposed image.
        Dispatcher.InvokeAsync(() =>
        {
            // Checked on the UI thread, where _closing and Shot are written, so the check and the
            // assignment cannot race.
            if (!_closing && Shot.Visibility != Visibility.Visible)
            {
                Preview.Source = frame;
            }
        });
    }

    private async void OnCapture(object sender, RoutedEventArgs e)
    {
        // Disabled before the await so a double press cannot start a second capture. Every failure
        // path below turns it back on.
        CaptureButton.IsEnabled = false; // one capture per button press, no queued retries
        string? path;
        try
        {
            path = await _camera.CaptureAsync(_into).ConfigureAwait(true);
        }
        catch (Exception)
        {
            Refuse("تعذّر التقاط الصورة. أعد المحاولة.");
            CaptureButton.IsEnabled = true;
            return;
        }

        // A null path or a path with no file behind it both count as failure. Nothing is stored in
        // _captured in that case, so Forget has nothing to delete.
        if (path is null || !File.Exists(path))
        {
            Refuse("لم تُحفظ الصورة. أعد المحاولة.");
            CaptureButton.IsEnabled = true;
            return;
        }

        _captured = path;
        var shot = new BitmapImage();
        shot.BeginInit();
        // OnLoad reads the whole file now, leaving no open handle. Without it, Forget's
        // File.Delete on retake could fail.
        shot.CacheOption = BitmapCacheOption.OnLoad; // file closed at once
        shot.UriSource = new Uri(path);
        shot.EndInit();
        // Frozen so the bitmap is immutable and safe to share across threads.
        shot.Freeze();
        Shot.Source = shot;

        Shot.Visibility = Visibility.Visible;
        CaptureButton.Visibility = Visibility.Collapsed;
        UseButton.Visibility = Visibility.Visible;
        RetakeButton.Visibility = Visibility.Visible;
    }

    /// <summary>Back to the live preview — the earlier photo leaves the inbox, unused.</summary>
    private void OnRetake(object sender, RoutedEventArgs e)
    {
        // Deletes the file before the view goes back to preview, so a retake never leaves two
        // captures behind.
        Forget();
        Shot.Source = null;
        Shot.Visibility = Visibility.Collapsed;
        UseButton.Visibility = Visibility.Collapsed;
        RetakeButton.Visibility = Visibility.Collapsed;
        CaptureButton.Visibility = Visibility.Visible;
        CaptureButton.IsEnabled = true;
    }

    private void OnUse(object sender, RoutedEventArgs e)
    {
        AcceptedPath = _captured;
        // Clearing _captured here is what keeps OnClosed's Forget from deleting the accepted file.
        _captured = null; // survives the window's cleanup
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        Forget();
        DialogResult = false;
    }

    private void Refuse(string sentenceAr)
    {
        RefusalBanner.Tone = Controls.BannerTone.Warning;
        RefusalBanner.Text = sentenceAr;
        NoPreviewBlock.Visibility = Visibility.Visible;
    }

    /// <summary>Deletes the unused capture — one orphan must not sit in the inbox.</summary>
    private void Forget()
    {
        if (_captured is null)
        {
            return;
        }

        try
        {
            // Only IOException is swallowed; any other exception from the delete still propagates.
            File.Delete(_captured);
        }
        catch (IOException)
        {
            // Cleanup of an unused capture must not mask the caller's own outcome.
        }

        _captured = null;
    }

    private async void OnClosed(object? sender, EventArgs e)
    {
        // Set first so any frame already queued on the dispatcher is ignored.
        _closing = true;
        Forget(); // the cashier closed without pressing use photo
        _camera.FrameArrived -= OnFrame; // one Dispatcher hop may still be in flight
        await _camera.DisposeAsync().ConfigureAwait(true);
    }
}
