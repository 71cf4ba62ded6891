using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlsaNor.Data.Feedback;
using AlsaNor.Desktop.Session;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// The owner's feedback box — an idea or a problem, typed straight at the manager.
///
/// There is no sampling: an empty list says "no ideas yet", never "no information".
/// And no auto-collection: opening this window runs no snapshot, touches no file,
/// reads no count.
/// </summary>
public sealed partial class FeedbackViewModel : ObservableObject
{
    /// <summary>
    /// Only the gateway is touched, and only from the load and save commands, so building the view
    /// model reads nothing.
    /// </summary>
    private readonly IFeedbackGateway _gateway;
    private readonly PosSession _session;
    private readonly ILogger<FeedbackViewModel> _logger;

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _errorMessageAr = string.Empty;
    /// <summary>
    /// Starts as the "nothing yet" wording, so the summary never stands blank before the first
    /// load.
    /// </summary>
    [ObservableProperty] private string _summaryAr = NothingYetAr;
    [ObservableProperty] private string _bodyText = string.Empty;
    /// <summary>
    /// Kind holds the English code, one of the Kinds values, and the combo shows its Arabic label.
    /// </summary>
    [ObservableProperty] private string _kind = "Idea";

    /// <summary>The notes read back, in the order the gateway gave.</summary>
    public ObservableCollection<FeedbackLine> Lines { get; } = new();

    /// <summary>
    /// Said plainly on the two things a manager could half-remember: that the note
    /// never leaves this PC, and that nobody answers it.
    /// </summary>
    public const string ScopeAr =
        "تُحفظ الملاحظة محليًّا على هذا الجهاز ولا تُرسل إلى أي جهة. اقرأها من هنا. باتجاه واحد: لا يوجد ردّ.";

    /// <summary>Shown when there is nothing to read — said plainly, never as "no information".</summary>
    public const string NothingYetAr = "لا ملاحظات بعد.";

    /// <summary>
    /// The codes listed here are the only kinds the combo offers; a new kind needs adding here as
    /// well as a label.
    /// </summary>
    public static IReadOnlyList<CodeChoice<string>> Kinds { get; } =
        CodeChoice.From(
            new[] { "Idea", "Problem" },
            Data.Feedback.FeedbackKinds.LabelAr);

    public FeedbackViewModel(
        IFeedbackGateway gateway,
        PosSession session,
        ILogger<FeedbackViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(gateway);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(logger);
        _gateway = gateway;
        _session = session;
        _logger = logger;
    }

    [RelayCommand]
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // Clearing the old error first means a successful reload also wipes a message left by an
        // earlier failure.
        IsBusy = true;
        ErrorMessageAr = string.Empty;
        try
        {
            // ConfigureAwait(true) returns to the UI thread, which the bound Lines collection and
            // properties below need.
            var notes = await _gateway.ListAsync(cancellationToken).ConfigureAwait(true);
            // Cleared only after the read succeeds, so a failed load leaves the previous list on
            // screen under the error.
            Lines.Clear();
            foreach (var note in notes)
            {
                Lines.Add(new FeedbackLine(note));
            }

            // Invariant culture keeps the count in Western digits, for example "3 ملاحظة في هذا
            // الفرع.".
            SummaryAr = Lines.Count == 0
                ? NothingYetAr
                : string.Create(
                    System.Globalization.CultureInfo.InvariantCulture,
                    $"{Lines.Count} ملاحظة في هذا الفرع.");
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogError(exception, "feedback.read_failed: the feedback list did not load.");
            ErrorMessageAr = "تعذّر تحميل الملاحظات.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    public async Task SaveAsync(CancellationToken cancellationToken = default)
    {
        ErrorMessageAr = string.Empty;
        // A blank or whitespace-only note is refused before any login check or gateway call.
        if (string.IsNullOrWhiteSpace(BodyText))
        {
            ErrorMessageAr = "اكتب الملاحظة أولًا.";
            return;
        }

        // A session with no user, or a user with no AppUserId, cannot save; the note stays in the
        // box.
        if (_session.User?.AppUserId is not { } appUserId)
        {
            ErrorMessageAr = "سجّل الدخول أولًا.";
            return;
        }

        IsBusy = true;
        try
        {
            // Kind and BodyText go to the gateway exactly as bound, untrimmed.
            await _gateway.RaiseAsync(Kind, BodyText, appUserId, cancellationToken).ConfigureAwait(true);
            // The text is cleared only after a successful save, so a failed write keeps what was
            // typed.
            BodyText = string.Empty;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogError(exception, "feedback.write_failed: the note was not saved.");
            ErrorMessageAr = "تعذّر حفظ الملاحظة.";
            // Returning here skips the reload, so the save error is not replaced by the reload
            // clearing it.
            return;
        }
        finally
        {
            IsBusy = false;
        }

        // Reloads after IsBusy has already dropped, so the new note shows up in Lines and in the
        // count.
        await LoadAsync(cancellationToken).ConfigureAwait(true);
    }
}
