using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlsaNor.Core.Time;
using AlsaNor.Data.Sales;
using AlsaNor.Desktop.Session;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// Reads who has a shift open on this computer right now, for the open-shifts dialog.
/// </summary>
/// <remarks>
/// Read only: this view-model lists the shifts and offers no way to close or switch to one.
/// </remarks>
public sealed partial class OpenShiftsViewModel : ObservableObject
{
    /// <summary>
    /// Shown in the dialog to explain why shifts can only be listed here, with no switch button;
    /// switching happens through sign-in.
    /// </summary>
    public const string ScopeNoticeAr = "أكثرُ من ورديّةٍ تُفتح على هذا الجهاز في وقتٍ واحد — لكلِّ كاشيرٍ درجُه وحسابُه. وللانتقال بينها: Ctrl+L ثمّ رمزُ صاحب الورديّة — فالبيعُ لا يُسجَّل في درجٍ يحاسَب عليه غيرُك، ولذلك لا يوجد هنا زرُّ «انتقل».";

    /// <summary>
    /// Shown instead of the list when IsAloneOnThisTill is true.
    /// </summary>
    public const string SingleShiftNoticeAr = "لا ورديّةَ أخرى مفتوحةً على هذا الجهاز الآن.";

    private readonly IOpenShiftsGateway _gateway;
    private readonly PosSession _session;
    private readonly IClock _clock;
    private readonly ILogger<OpenShiftsViewModel> _logger;

    /// <summary>
    /// Stays false until a read succeeds, so the single-shift notice never shows before the first
    /// load or after a failed one.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAloneOnThisTill))]
    private bool _hasLoaded;

    /// <summary>The shifts open on this machine.</summary>
    public ObservableCollection<OpenShiftLine> Shifts { get; } = new();

    /// <summary>
    /// Empty means no error. It is cleared at the start of every load.
    /// </summary>
    [ObservableProperty]
    private string _errorMessageAr = string.Empty;

    public OpenShiftsViewModel(IOpenShiftsGateway gateway, PosSession session, IClock clock, ILogger<OpenShiftsViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(gateway);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(logger);
        _gateway = gateway;
        _session = session;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>True once loaded, when at most one shift is open on this machine.</summary>
    public bool IsAloneOnThisTill => HasLoaded && Shifts.Count <= 1;

    /// <summary>How many shifts this machine has waiting — what the title of the dialog shows.</summary>
    public int OpenCount => Shifts.Count;

    /// <summary>
    /// Reads every shift open on this computer, for any user.
    /// </summary>
    [RelayCommand]
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        ErrorMessageAr = string.Empty;
        try
        {
            // User may be null, and then a null id is passed to the gateway. ConfigureAwait(true)
            // keeps the rest of the method on the UI thread, which the bound collection needs.
            var rows = await _gateway.ReadAsync(_session.User?.AppUserId, cancellationToken).ConfigureAwait(true);
            // The clock is read after the await so that ages count from when the rows arrived. One
            // reading is shared by all lines, so they agree with each other.
            var clockReading = _clock.UnixMillisecondsUtc();
            // The list is cleared only after a read succeeds, so a failed reload keeps the
            // previous list on screen.
            Shifts.Clear();
            foreach (var row in rows)
            {
                Shifts.Add(new OpenShiftLine(row, clockReading));
            }
            HasLoaded = true;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation is not caught, so it leaves the error message empty and reaches the
            // caller. The finally block still raises both notifications.
            _logger.LogError(exception, "The open shifts on this device could not be read.");
            ErrorMessageAr = "تعذّرت قراءة الورديّات المفتوحة.";
        }
        finally
        {
            // Both readings change shape with the count, so they are told the new thing once, here.
            OnPropertyChanged(nameof(IsAloneOnThisTill));
            OnPropertyChanged(nameof(OpenCount));
        }
    }
}
