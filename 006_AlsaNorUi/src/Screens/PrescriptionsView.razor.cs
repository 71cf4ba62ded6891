using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Logging;
using AlsaNor.App;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Ui.Infrastructure;

namespace AlsaNor.Ui.Screens;

public partial class PrescriptionsView : VmView<PrescriptionsViewModel>
{
    /// <summary>A prescription photograph's own limit, not a document's. A phone's photograph is
    /// several megabytes.</summary>
    private const long MaxImageBytes = 25 * 1024 * 1024;

    private ILogger _logger = null!;
    private string? _pickedPath;
    private Func<string?>? _pickHook;
    private Func<string?>? _captureHook;

    protected override void OnInitialized()
        => _logger = LoggerFactory.CreateLogger("AlsaNor.Ui.PrescriptionsView");

    [Microsoft.AspNetCore.Components.Inject]
    private ILoggerFactory LoggerFactory { get; set; } = null!;

    protected override void OnViewModelSet()
    {
        // The field keeps the exact delegate handed over; Dispose compares against it by
        // reference, and a fresh method-group conversion would not match.
        _pickHook = TakePickedImage;
        Vm.PickPrescriptionImage = _pickHook;

        // The toolkit camera belongs to the desktop window; the Web has no capture
        // device of its own, so the button is not offered there at all.
        if (!Session.IsWeb)
        {
            _captureHook = CaptureImage;
            Vm.CapturePrescriptionImage = _captureHook;
        }
    }

    /// <summary>The toolkit camera's capture — when that build has one attached — handed back
    /// into the prescription recogniser exactly as an uploaded file is.</summary>
    private string? CaptureImage()
        => Session.Find<IInvoiceCamera>()?.Capture(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlsaNor", "scans"));

    /// <summary>
    /// A null value becomes an empty string, so the view model never receives null from an input.
    /// </summary>
    private static string Text(ChangeEventArgs e) => e.Value?.ToString() ?? string.Empty;

    private void OnItemChanged(ChangeEventArgs e)
    {
        var key = Text(e);
        // An empty key, from the blank option, matches no item and leaves the selection null.
        Vm.SelectedItem = Vm.ItemMatches.FirstOrDefault(c => c.ItemId.ToString() == key);
    }

    /// <summary>Copies the chosen prescription image where the desktop recogniser reads an
    /// attachment — a user-profile folder, never a cross-user drop — caps it before acting, and
    /// removes the copy once the scan has read it.</summary>
    private async Task OnImagePickedAsync(InputFileChangeEventArgs e)
    {
        var extension = Path.GetExtension(e.File.Name);
        // A new name per pick keeps two uploads from sharing a file; the original extension is
        // kept so the recogniser can tell the image format.
        var target = Path.Combine(Path.GetTempPath(), "alsanor-rx-" + Guid.NewGuid().ToString("N") + extension);
        try
        {
            // OpenReadStream throws once the upload passes MaxImageBytes, so an oversized image
            // fails before the copy completes.
            await using (var source = e.File.OpenReadStream(MaxImageBytes))
            await using (var copy = File.Create(target))
            {
                await source.CopyToAsync(copy);
            }

            // The path is set only after the copy is closed, so the scan reads the whole file;
            // TakePickedImage hands it over once.
            _pickedPath = target;
            await Run(Vm.ScanFromFileCommand);
        }
        catch (IOException caught)
        {
            // A picked image the page could not receive is logged and surfaced as a
            // message; the view stays open.
            _logger.LogError(caught, "The chosen prescription image could not be received.");
            Vm.ErrorMessageAr = "تعذّرت قراءة الصورة.";
        }
        finally
        {
            // Cleared before deleting, so no later scan is handed a path whose file is gone.
            _pickedPath = null;
            try { if (File.Exists(target)) File.Delete(target); }
            catch (Exception caught) when (caught is IOException or UnauthorizedAccessException)
            {
                // A temporary copy the operating system does not release is left for the
                // disk's own cleaning; the scan's answer has already arrived.
                _logger.LogWarning(caught, "A temporary prescription image could not be deleted.");
            }
        }
    }

    /// <summary>The chosen path, handed to the pending scan and then dropped: a later test scan
    /// must not reuse an old image.</summary>
    private string? TakePickedImage()
    {
        var path = _pickedPath;
        _pickedPath = null;
        return path;
    }

    /// <summary>
    /// Each hook is cleared only if it is still the one this page set, so a page that has since
    /// taken the same view model keeps its own hooks.
    /// </summary>
    public override void Dispose()
    {
        if (Vm is not null)
        {
            if (ReferenceEquals(Vm.PickPrescriptionImage, _pickHook))
            {
                Vm.PickPrescriptionImage = null;
            }
            if (_captureHook is not null && ReferenceEquals(Vm.CapturePrescriptionImage, _captureHook))
            {
                Vm.CapturePrescriptionImage = null;
            }
        }
        base.Dispose();
    }
}
