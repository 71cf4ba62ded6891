using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.MediaProperties;
using Windows.Storage;
using Windows.Storage.Streams;
using BitmapEncoder = Windows.Graphics.Imaging.BitmapEncoder;

namespace AlsaNor.Desktop.Services;

/// <summary>Live view of the invoice camera, opened while the form is on screen.</summary>
/// <remarks>
/// The browser would not do this any better: WebView2 on Windows is the same
/// Chromium engine, and Chromium will not open the webcams Windows sees
/// (crbug.com/1038060). <c>MediaCapture</c> is Windows' own camera stack and
/// lists what Camera settings lists. <c>CapturePhotoToStorageFileAsync</c> runs
/// the preview pipeline down to a still, so an image arrives even where the
/// video stream stalls. The camera belongs to this process only while the form
/// is showing.
/// </remarks>
public sealed class InvoiceCamera : IAsyncDisposable
{
    private MediaCapture? _capture;
    private MediaFrameReader? _reader;
    private int _converting;

    /// <summary>Raised on a worker thread with each frame, already a <see cref="BitmapSource"/>
    /// the scene can display. Frames that arrive while the previous one is still being
    /// converted are dropped rather than queued.</summary>
    public event EventHandler<BitmapSource>? FrameArrived;

    /// <summary>Colour cameras in enumeration order. Colour frames only; depth and
    /// infrared modules would show an invoice as a black rectangle.</summary>
    public static async Task<IReadOnlyList<CameraChoice>> ListAsync()
    {
        var groups = await MediaFrameSourceGroup.FindAllAsync();
        return groups
            .Where(g => g.SourceInfos.Any(IsColourCamera))
            .Select(g => new CameraChoice(g.Id, g.DisplayName))
            .ToList();
    }

    /// <summary>Uses the first source of this pair that carries colour, since a
    /// single device can expose colour and infrared under one group and only the
    /// colour source is wanted here.</summary>
    /// <returns>Null when opening succeeded, otherwise why the camera could not be
    /// started. The wording is the reason and is shown as it stands.</returns>
    public async Task<CameraRefusal?> StartAsync(string groupId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(groupId);

        var groups = await MediaFrameSourceGroup.FindAllAsync();
        // The groups are enumerated again rather than trusted from the list, because the camera
        // may have been unplugged since the list was shown.
        var group = groups.FirstOrDefault(g => g.Id == groupId);
        if (group is null)
        {
            return new("لم تعد هذه الكاميرا متّصلة. أعد فتح القائمة.");
        }

        var capture = new MediaCapture();
        try
        {
            await capture.InitializeAsync(new MediaCaptureInitializationSettings
            {
                SourceGroup = group,
                SharingMode = MediaCaptureSharingMode.ExclusiveControl,
                MemoryPreference = MediaCaptureMemoryPreference.Cpu,
                StreamingCaptureMode = StreamingCaptureMode.Video,
            });
        }
        catch (UnauthorizedAccessException)
        {
            // Windows refusing here is never about ownership: a process cannot
            // take a camera from another process. It is the Camera privacy
            // switch.
            capture.Dispose();
            return new(
                "ويندوز يمنع تطبيقات سطح المكتب من استعمال الكاميرا. افتح: "
                + "الإعدادات ← الخصوصية والأمان ← الكاميرا، وشغّل "
                + "«السماح لتطبيقات سطح المكتب بالوصول إلى الكاميرا»، ثم أعد المحاولة.",
                OpensSettings: true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is left out of this catch so it propagates to the caller instead of
            // becoming a refusal message.
            capture.Dispose();
            return new(
                "تعذّر فتح الكاميرا. قد يكون برنامجٌ آخر يستعملها الآن — أغلقه وأعد المحاولة.");
        }

        // The first source may be an infrared stream; only colour is an invoice.
        var source = capture.FrameSources.Values.FirstOrDefault(s => IsColourCamera(s.Info));
        if (source is null)
        {
            capture.Dispose();
            return new("هذا الجهاز لا يعطي صورةً ملوّنة.");
        }

        var reader = await capture.CreateFrameReaderAsync(source, MediaEncodingSubtypes.Bgra8);
        reader.FrameArrived += OnFrameArrived;
        var status = await reader.StartAsync();
        if (status != MediaFrameReaderStartStatus.Success)
        {
            // The handler is unsubscribed before disposing, so a late event cannot reach a
            // released capture.
            reader.FrameArrived -= OnFrameArrived;
            capture.Dispose();
            return new("تعذّر تشغيل معاينة الكاميرا.");
        }

        // This runs after the reader has started. Any failure inside it is swallowed, so a camera
        // that rejects the photo mode still opens with its default still size.
        await UseTheLargestStillAsync(capture).ConfigureAwait(false);

        // The fields are set only once every step has succeeded. Every failure path above disposes
        // its own `MediaCapture` and leaves the fields as they were.
        _capture = capture;
        _reader = reader;
        return null;
    }

    // Arrives on a thread-pool thread.
    private async void OnFrameArrived(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
    {
        // Only one frame is converted at a time. A frame that arrives while `_converting` is 1 is
        // dropped, not queued, so the preview cannot fall behind the camera.
        if (Interlocked.Exchange(ref _converting, 1) == 1)
        {
            return;
        }

        try
        {
            // `TryAcquireLatestFrame` takes the newest frame, so frames skipped by the gate are
            // never shown later.
            using var frame = sender.TryAcquireLatestFrame();
            var bitmap = frame?.VideoMediaFrame?.SoftwareBitmap;
            if (bitmap is null)
            {
                return;
            }

            var view = await ToBitmapSourceAsync(bitmap).ConfigureAwait(false);
            FrameArrived?.Invoke(this, view);
        }
        catch (Exception)
        {
            // One bad frame costs a tick of the preview, never the clerk.
        }
        finally
        {
            // This reset sits in `finally` so a frame that throws does not leave the gate closed
            // and freeze the preview for good.
            Interlocked.Exchange(ref _converting, 0);
        }
    }

    /// <summary>Selects the largest mode this module offers for stills.
    ///
    /// A still is served from whichever stream runs the longest, and by default
    /// that is a low-resolution preview the module cannot upscale — which turns
    /// a 5 MP camera into a 0.3 MP image.</summary>
    private static async Task UseTheLargestStillAsync(MediaCapture capture)
    {
        try
        {
            // Modes are ranked by pixel count, using `long` so large sizes cannot overflow. For
            // example, 2592 × 1944 = 5,038,848 beats 640 × 480 = 307,200.
            var modes = capture.VideoDeviceController.GetAvailableMediaStreamProperties(
                    MediaStreamType.Photo)
                .OfType<VideoEncodingProperties>()
                .Where(p => p.Width > 0 && p.Height != 0)
                .OrderByDescending(p => (long)p.Width * p.Height)
                .FirstOrDefault();
            if (modes is not null)
            {
                await capture.VideoDeviceController.SetMediaStreamPropertiesAsync(
                    MediaStreamType.Photo,
                    modes);
            }
        }
        catch (Exception)
        {
            // The driver's own preference stands.
        }
    }

    /// <summary>Takes a still the same way the Camera app does and returns its file.</summary>
    /// <remarks>
    /// Software bitmaps are not used: the software decoder for still images is not
    /// always registered with WIC, so converting one failed while photos from the
    /// same stream saved normally.
    /// </remarks>
    public async Task<string?> CaptureAsync(string intoDirectory, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(intoDirectory);
        var capture = _capture;
        if (capture is null)
        {
            // Null means no camera is open, either because `StartAsync` has not succeeded or
            // because the object has been disposed.
            return null;
        }

        Directory.CreateDirectory(intoDirectory);
        var path = Path.Combine(intoDirectory, $"invoice-{Guid.CreateVersion7():N}.jpg");
        var folder = await StorageFolder.GetFolderFromPathAsync(intoDirectory);
        // `FailIfExists` means a name clash throws rather than overwriting an earlier invoice
        // photo. The version-7 GUID makes a clash unlikely.
        var file = await folder.CreateFileAsync(Path.GetFileName(path), CreationCollisionOption.FailIfExists);

        await capture.CapturePhotoToStorageFileAsync(
            ImageEncodingProperties.CreateJpeg(),
            file);

        // Cancellation is checked only after the photo has been written. A cancelled call still
        // leaves the file on disk.
        cancellationToken.ThrowIfCancellationRequested();
        return path;
    }

    public async ValueTask DisposeAsync()
    {
        if (_reader is not null)
        {
            // The handler is unsubscribed first so no new frames start converting while the reader
            // stops. A conversion already running may still raise `FrameArrived`.
            _reader.FrameArrived -= OnFrameArrived;
            try
            {
                await _reader.StopAsync();
            }
            catch (Exception)
            {
                // Disposed regardless; a stop that cannot complete must not
                // keep the camera from being released.
            }

            _reader.Dispose();
            _reader = null;
        }

        // The capture is released after the reader, which was created from it.
        _capture?.Dispose();
        _capture = null;
    }

    /// <summary>Turns a Windows Runtime frame into a WPF one by encoding it as a
    /// bitmap in memory and letting WPF decode that.</summary>
    private static async Task<BitmapSource> ToBitmapSourceAsync(SoftwareBitmap bitmap)
    {
        // The encoder wants BGRA8 with premultiplied alpha. A frame already in
        // that form is copied instead of converted.
        using var converted = bitmap.BitmapPixelFormat == BitmapPixelFormat.Bgra8
            && bitmap.BitmapAlphaMode == BitmapAlphaMode.Premultiplied
            ? SoftwareBitmap.Copy(bitmap)
            : SoftwareBitmap.Convert(bitmap, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);

        using var stream = new InMemoryRandomAccessStream();
        // The frame is encoded as BMP because WPF can decode that from a plain stream.
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.BmpEncoderId, stream);
        encoder.SetSoftwareBitmap(converted);

        await encoder.FlushAsync();
        stream.Seek(0);

        var image = new BitmapImage();
        image.BeginInit();
        // With `OnLoad`, the whole stream is decoded during `EndInit`, so the in-memory stream can
        // be disposed when this method returns.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream.AsStreamForRead();
        image.EndInit();
        // The image is made on a worker thread. Freezing it lets the UI thread display it.
        image.Freeze();
        return image;
    }

    /// <summary>True for a colour source that delivers preview or record video.</summary>
    private static bool IsColourCamera(MediaFrameSourceInfo info) =>
        info.SourceKind == MediaFrameSourceKind.Color
        && info.MediaStreamType is MediaStreamType.VideoPreview or MediaStreamType.VideoRecord;
}
