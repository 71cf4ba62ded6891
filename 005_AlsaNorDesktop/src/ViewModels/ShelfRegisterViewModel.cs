namespace AlsaNor.Desktop.ViewModels;

using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlsaNor.Core.Security;
using AlsaNor.Desktop.Session;
using AlsaNor.Hardware.Printing;
using AlsaNor.Printing.Receipts;

/// <summary>
/// Lists the branch's current shelves with their batch counts and lets the operator open one to
/// see which batches are standing on it. With the <c>batch.correct</c> permission a batch can be
/// moved to another place, or cleared when a pack was received before a location was recorded.
/// A named shelf can also get a printed label.
///
/// Reads and the correction both run through <see cref="IShelfRegisterGateway"/>. There is no
/// item field here, no quantity field, and no way to name a row not already on the list.
/// </summary>
public sealed partial class ShelfRegisterViewModel : ObservableObject
{
    /// <summary>The summary while there are not yet any batches to count.</summary>
    public const string NothingAr = "لا دفعات في هذا الفرع بعد.";

    /// <summary>Why the unlocated shelf only grows.</summary>
    public const string UnlocatedWhyAr =
        "«بلا موقع» يكبر وحدَه: الموقع يُكتب عند الاستلام فقط، والنقلُ بين الفروع وإنشاءُ الدفعة يدويًّا لا يكتبانه. صحِّح الرفَّ من هنا.";

    private readonly IShelfRegisterGateway _gateway;
    private readonly PosSession _session;
    private readonly IReceiptPrinter _printer;
    private readonly ILogger<ShelfRegisterViewModel> _logger;

    /// <summary>Creates an instance. Every collaborator is required.</summary>
    public ShelfRegisterViewModel(
        IShelfRegisterGateway gateway,
        PosSession session,
        IReceiptPrinter printer,
        ILogger<ShelfRegisterViewModel> logger)
    {
        // Every collaborator is required, and a missing one fails at construction rather than at
        // first use.
        ArgumentNullException.ThrowIfNull(gateway);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(printer);
        ArgumentNullException.ThrowIfNull(logger);
        _gateway = gateway;
        _session = session;
        _printer = printer;
        _logger = logger;
    }

    /// <summary>The batches on the selected shelf.</summary>
    public ObservableCollection<ShelfBatchLine> Batches { get; } = [];

    /// <summary>Every shelf on file. Selection drives the batch list.</summary>
    public ObservableCollection<ShelfLine> Shelves { get; } = [];

    /// <summary>Whether the shelf list is being read.</summary>
    [ObservableProperty]
    private bool _isBusy;

    /// <summary>The shelf whose batches are shown; null while the branch has no batches at all.</summary>
    [ObservableProperty]
    private ShelfLine? _selectedShelf;

    /// <summary>The place the operator is about to move the opened batch to.</summary>
    [ObservableProperty]
    private string _newLocation = string.Empty;

    /// <summary>The headline over the shelf list.</summary>
    [ObservableProperty]
    private string _summaryAr = NothingAr;

    /// <summary>The outcome of the last correction or label print.</summary>
    [ObservableProperty]
    private string _statusAr = string.Empty;

    /// <summary>Plain-language refusal or read failure — never a provider message.</summary>
    [ObservableProperty]
    private string _errorMessageAr = string.Empty;

    /// <summary>Whether an opened batch may be corrected: signed in, and the permission matrix grants batch.correct to the role.</summary>
    public bool CanCorrect
    {
        get
        {
            // The session is read on every get, so signing out or changing role takes effect
            // without rebuilding the view model.
            var user = _session.User;
            return user is not null
                && PosPermissionMatrix.IsGrantedTo(user.Role, PosPermission.CorrectStockOnHand);
        }
    }

    /// <summary>Whether the selected shelf has a name that can go on a label.</summary>
    public bool CanPrintLabel
    {
        get
        {
            var shelf = SelectedShelf;
            return shelf is not null && !shelf.IsUnlocated;
        }
    }

    /// <summary>
    /// Fills <see cref="Shelves"/>. Idempotent: a second pass clears the list first, so a refresh
    /// follows a correction without duplicating rows.
    /// </summary>
    [RelayCommand]
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // IsBusy is reset in the finally block, so a failed or cancelled read never leaves the
        // screen busy.
        IsBusy = true;
        ErrorMessageAr = string.Empty;
        try
        {
            // The read finishes before anything is cleared, so a failed read leaves the previous
            // list on screen.
            var rows = await _gateway.ReadShelvesAsync(cancellationToken).ConfigureAwait(true);

            // The code the operator was looking at, if it is still there after this reload.
            var keep = SelectedShelf?.LocationCode;

            // Clearing before refilling is what makes a repeated load avoid duplicate rows.
            Shelves.Clear();
            foreach (var r in rows)
            {
                Shelves.Add(new ShelfLine(r));
            }

            // An empty result also clears the batches and the selection, so no stale shelf stays
            // open.
            if (Shelves.Count == 0)
            {
                // No batches at all. The summary reports NOTHING, not a negative shelf count.
                Batches.Clear();
                SelectedShelf = null;
                SummaryAr = NothingAr;
                return;
            }

            // Stay put across a reload where the shelf survived; otherwise land on the first shelf.
            SelectedShelf = Shelves.FirstOrDefault(s => string.Equals(s.LocationCode, keep, StringComparison.Ordinal))
                ?? Shelves[0];

            // The headline: how many batches nobody located yet.
            var unlocated = Shelves.FirstOrDefault(s => s.IsUnlocated);
            // The unlocated shelf is one of the rows in Shelves, so it is taken out of the shelf
            // count and reported on its own. For example, 5 rows including the unlocated shelf
            // with 12 batches gives "رفوف: 4 · بلا موقع: 12 دفعة".
            SummaryAr = unlocated is null
                ? string.Create(CultureInfo.InvariantCulture, $"رفوف: {Shelves.Count}")
                : string.Create(CultureInfo.InvariantCulture, $"رفوف: {Shelves.Count - 1} · بلا موقع: {unlocated.Row.BatchCount} دفعة");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is not caught and reaches the caller. Every other failure is logged,
            // and the operator sees only a fixed Arabic message.
            _logger.LogError(ex, "shelf_register.read_failed");
            ErrorMessageAr = "تعذّرت قراءة الرفوف.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Moves the opened batch to the typed place, and nowhere else, then reloads the list.
    /// A batch that is no longer there is reported as gone.
    /// </summary>
    [RelayCommand]
    public async Task CorrectAsync(ShelfBatchLine? line)
    {
        // A null line or no signed-in user ends the command silently, without any message.
        if (line is null)
        {
            return;
        }

        var user = _session.User;
        if (user is null)
        {
            return;
        }

        // Clearing the previous error first means a refusal or failure shown afterwards belongs to
        // this attempt.
        ErrorMessageAr = string.Empty;

        // The button is disabled without the permission; this is the same check at the call.
        if (!PosPermissionMatrix.IsGrantedTo(user.Role, PosPermission.CorrectStockOnHand))
        {
            // This refusal matches CanCorrect, so calling the command directly does the same check
            // as the disabled button.
            ErrorMessageAr = "تصحيح الرفّ يحتاج صلاحيّة تصحيح الرصيد.";
            return;
        }

        try
        {
            // A false result means the batch id was not found. It is reported as gone, not as an
            // error.
            var moved = await _gateway
                .SetLocationAsync(line.ItemBatchId, NewLocation, user.AppUserId)
                .ConfigureAwait(true);

            // Reloading the shelves lets the batch counts reflect the move. LoadAsync keeps the
            // same shelf selected by its code when that shelf still exists.
            await LoadAsync().ConfigureAwait(true);
            if (SelectedShelf is not null)
            {
                // The batches are awaited here so that the batch list is already current when the
                // status line below is written.
                await LoadBatchesAsync(SelectedShelf.LocationCode).ConfigureAwait(true);
            }

            // An empty or all-whitespace NewLocation is shown as the unlocated shelf. Otherwise
            // the trimmed text is shown.
            StatusAr = moved
                ? string.Create(CultureInfo.InvariantCulture, $"نُقلت الدفعة إلى «{(NewLocation.Trim().Length is 0 ? "بلا موقع" : NewLocation.Trim())}».")
                : "لم تُوجد الدفعة. قد تكون حُذفت.";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "shelf_register.correct_failed");
            ErrorMessageAr = "تعذّر تصحيح الرفّ.";
        }
    }

    /// <summary>Prints one label for the selected named shelf. The unlocated shelf has no label.</summary>
    [RelayCommand]
    public async Task PrintShelfLabelAsync(CancellationToken cancellationToken = default)
    {
        var shelf = SelectedShelf;
        // The unlocated shelf has no place name to print, so only a named shelf gets a label. This
        // matches CanPrintLabel.
        if (shelf is null || shelf.IsUnlocated)
        {
            return;
        }

        ErrorMessageAr = string.Empty;

        try
        {
            // The last argument to ShelfLabelRequest asks for exactly one label.
            await _printer
                .PrintAsync(BarcodeLabelComposer.ComposeShelf(new ShelfLabelRequest(shelf.WhereAr, shelf.CountsAr, 1)), cancellationToken)
                .ConfigureAwait(true);
            StatusAr = string.Create(CultureInfo.InvariantCulture, $"طُبع ملصق «{shelf.WhereAr}».");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "shelf_register.label_failed");
            ErrorMessageAr = "تعذّرت طباعة الملصق. تحقّق من الطابعة.";
        }
    }

    /// <summary>Loads the named shelf's batches. Never throws.</summary>
    private async Task LoadBatchesAsync(string locationCode)
    {
        try
        {
            // A failed batch read keeps the rows already listed, because the clear only happens
            // after a successful read.
            var rows = await _gateway.ReadBatchesAsync(locationCode).ConfigureAwait(true);

            Batches.Clear();
            foreach (var r in rows)
            {
                Batches.Add(new ShelfBatchLine(r));
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "shelf_register.batches_failed");
            ErrorMessageAr = "تعذّرت قراءة دفعات هذا الرفّ.";
        }
    }

    /// <summary>
    /// CanPrintLabel is computed from SelectedShelf and has no change notification of its own, so
    /// it is raised on both paths here.
    /// </summary>
    partial void OnSelectedShelfChanged(ShelfLine? value)
    {
        if (value is null)
        {
            Batches.Clear();
            OnPropertyChanged(nameof(CanPrintLabel));
            return;
        }

        OnPropertyChanged(nameof(CanPrintLabel));
        // The task is discarded. LoadBatchesAsync catches every failure except cancellation and
        // reports it through ErrorMessageAr.
        _ = LoadBatchesAsync(value.LocationCode);
    }
}
