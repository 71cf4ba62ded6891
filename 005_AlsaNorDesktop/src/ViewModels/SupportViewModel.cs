using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlsaNor.Data.Support;
using AlsaNor.Desktop.Controls;
using AlsaNor.Desktop.Session;

namespace AlsaNor.Desktop.ViewModels
{
    /// <summary>
    /// The verbs the screen calls on the support ticket service, one per user action.
    /// </summary>
    public interface ISupportGateway
    {
        /// <summary>Records a raised ticket in this branch and returns its id.</summary>
        Task<Guid> RaiseAsync(string subject, string body, Guid actingAppUserId, CancellationToken cancellationToken = default);

        /// <summary>Moves an open ticket to being worked on.</summary>
        Task StartAsync(Guid ticketId, CancellationToken cancellationToken = default);

        /// <summary>Closes a ticket that has not been closed before. There is no way back.</summary>
        Task CloseAsync(Guid ticketId, Guid actingAppUserId, CancellationToken cancellationToken = default);

        /// <summary>Every ticket this branch raised, newest first, with how many of them are closed.</summary>
        Task<(IReadOnlyList<SupportTicket> Tickets, int ClosedTicketCount)> ListAsync(CancellationToken cancellationToken = default);
    }

    /// <summary>The engine-backed <see cref="ISupportGateway"/> the screen uses at runtime.</summary>
    public sealed class SupportGateway : ISupportGateway
    {
        private readonly SupportTicketService _service;

        /// <summary>Wraps the engine service.</summary>
        public SupportGateway(SupportTicketService service)
        {
            // The service is required, so a missing registration fails when the gateway is built
            // rather than on the first action.
            ArgumentNullException.ThrowIfNull(service);
            _service = service;
        }

        /// <inheritdoc />
        public Task<Guid> RaiseAsync(string subject, string body, Guid actingAppUserId, CancellationToken cancellationToken = default)
        {
            return _service.RaiseAsync(subject, body, actingAppUserId, cancellationToken);
        }

        /// <inheritdoc />
        public Task StartAsync(Guid ticketId, CancellationToken cancellationToken = default)
        {
            return _service.StartAsync(ticketId, cancellationToken);
        }

        /// <inheritdoc />
        public Task CloseAsync(Guid ticketId, Guid actingAppUserId, CancellationToken cancellationToken = default)
        {
            return _service.CloseAsync(ticketId, actingAppUserId, cancellationToken);
        }

        /// <inheritdoc />
        public async Task<(IReadOnlyList<SupportTicket> Tickets, int ClosedTicketCount)> ListAsync(CancellationToken cancellationToken = default)
        {
            // Listing is limited to this branch inside the service. The service counts the tickets
            // still live; the screen's count is of the listed ones that are closed.
            var (tickets, _) = await _service.ListThisBranchAsync(cancellationToken).ConfigureAwait(false);
            return (tickets, tickets.Count(t => !t.IsLive));
        }
    }

    /// <summary>
    /// One ticket as the screen shows it, with the badge tone its state takes.
    /// </summary>
    public sealed class SupportTicketLine
    {
        /// <summary>Wraps the engine record.</summary>
        public SupportTicketLine(SupportTicket ticket)
        {
            // Every display property reads through Ticket, so a null record fails here, not later
            // in the bindings.
            ArgumentNullException.ThrowIfNull(ticket);
            Ticket = ticket;
        }

        /// <summary>The engine record this line shows.</summary>
        public SupportTicket Ticket { get; }

        /// <summary>What the problem is about.</summary>
        public string Subject => Ticket.Subject;

        /// <summary>What the problem is, in the user's words.</summary>
        public string Body => Ticket.Body;

        /// <summary>The state chip's Arabic label.</summary>
        public string StatusAr => Ticket.StatusAr;

        /// <summary>The state chip's tone: open and being worked on read as work, closed is inert.</summary>
        public BadgeTone StatusTone => Ticket.IsLive ? BadgeTone.Info : BadgeTone.Neutral;

        /// <summary>The user the ticket is raised under.</summary>
        public string RaisedByUsername => Ticket.RaisedByUsername;

        /// <summary>When it was raised, in the operating day it belongs to and local wall time.</summary>
        public string WhenAr =>
            FormattableString.Invariant(
                $"{Ticket.BusinessDate} {DateTimeOffset.FromUnixTimeMilliseconds(Ticket.CreatedAtUtcMs).ToLocalTime():HH:mm}");

        /// <summary>For a closed ticket, when it was closed and by whom; empty while it is open.</summary>
        public string ClosedAr =>
            Ticket.ClosedAtUtcMs is { } closedAtMs
                ? FormattableString.Invariant($"{DateTimeOffset.FromUnixTimeMilliseconds(closedAtMs).ToLocalTime():yyyy-MM-dd HH:mm} · {Ticket.ClosedByUsername}")
                : string.Empty;

        /// <summary>The cashier build that was running when it was raised.</summary>
        public string AppVersion => Ticket.AppVersion;
    }

    /// <summary>
    /// The support screen: the open and in-progress tickets this branch raised, raising one, and
    /// the two switches this build supports, in front of the report-an-issue block.
    /// </summary>
    /// <remarks>
    /// The engine moves the states; the screen exposes the start and close switches. Nothing is
    /// sent anywhere, which <see cref="UnsentNoticeAr"/> says.
    /// </remarks>
    public sealed partial class SupportViewModel : ObservableObject
    {
        /// <summary>The line the screen is built around until a channel exists.</summary>
        public const string UnsentNoticeAr = "لا يوجد إرسال: التذكرة تُحفظ على هذا الجهاز فقط ولا تصل إلى أي فريق دعم. قناة الدعم غير مبنية في هذا الإصدار، ولا توجد محادثة ولا ردود.";

        /// <summary>The open-and-in-progress line's meaning: the pharmacy moves the state itself.</summary>
        public const string StatesNoticeAr = "الحالات الثلاث تحرّكها الصيدلية بنفسها: «مفتوح» عند التسجيل، «قيد المعالجة» عندما يتابعها أحدكم، «مغلق» عندما تنتهي. الإغلاق نهائي — المشكلة التي تتكرّر تُسجَّل بتذكرة جديدة.";

        /// <summary>Shown when the list is empty.</summary>
        public const string NothingYetAr = "لا تذاكر بعد.";

        private readonly ISupportGateway _gateway;
        private readonly PosSession _session;
        private readonly ILogger<SupportViewModel> _logger;

        /// <summary>True while a read or a switch is in progress; the screen greys its actions.</summary>
        [ObservableProperty]
        private bool _isBusy;

        /// <summary>The failure the screen is showing, Arabic, or empty. No exception text reaches the user.</summary>
        [ObservableProperty]
        private string _errorMessageAr = string.Empty;

        /// <summary>The line above the list: how many are open, and how many are already gone.</summary>
        [ObservableProperty]
        private string _summaryAr = NothingYetAr;

        /// <summary>What the user types as the title of the ticket they are about to raise.</summary>
        [ObservableProperty]
        private string _subjectText = string.Empty;

        /// <summary>What the user types as the explanation of the ticket they are about to raise.</summary>
        [ObservableProperty]
        private string _bodyText = string.Empty;

        /// <summary>The selected ticket; the two state switches act on it.</summary>
        [ObservableProperty]
        private SupportTicketLine? _selectedLine;

        /// <summary>The list's selected row, from view state. -1 is no selection.</summary>
        [ObservableProperty]
        private int _selectedIndex;

        /// <summary>Every ticket still not closed, in the order the service returns them.</summary>
        public ObservableCollection<SupportTicketLine> Lines { get; } = new();

        /// <summary>Creates the screen over its gateway and the signed-in session.</summary>
        public SupportViewModel(ISupportGateway gateway, PosSession session, FeedbackViewModel feedback, ILogger<SupportViewModel> logger)
        {
            ArgumentNullException.ThrowIfNull(gateway);
            ArgumentNullException.ThrowIfNull(session);
            ArgumentNullException.ThrowIfNull(feedback);
            ArgumentNullException.ThrowIfNull(logger);
            _gateway = gateway;
            _session = session;
            _logger = logger;
            Feedback = feedback;
        }

        /// <summary>The report block stacked under the create form.</summary>
        public FeedbackViewModel Feedback { get; }

        /// <summary>Re-reads the tickets. The screen calls this once after it opens.</summary>
        [RelayCommand]
        public async Task LoadAsync(CancellationToken cancellationToken = default)
        {
            IsBusy = true;
            ErrorMessageAr = string.Empty;
            try
            {
                // ConfigureAwait(true) keeps the rest of this method on the UI thread, so clearing
                // and refilling Lines and setting the bound properties stay on the thread that
                // owns them.
                var (tickets, closedCount) = await _gateway.ListAsync(cancellationToken).ConfigureAwait(true);
                // The selection is dropped before the rows are rebuilt. Otherwise it would keep
                // pointing at a line that no longer sits in Lines, and the start and close
                // switches would act on it.
                SelectedLine = null;
                Lines.Clear();
                foreach (var ticket in tickets)
                {
                    Lines.Add(new SupportTicketLine(ticket));
                }
                // The count shown is the lines loaded, closed ones among them. For example, 8
                // tickets of which 5 are closed give "8 تذكرة · مغلقة: 5". With no tickets the
                // empty notice replaces the line.
                SummaryAr = Lines.Count == 0
                    ? NothingYetAr
                    : FormattableString.Invariant($"{Lines.Count} تذكرة · مغلقة: {closedCount}");
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _logger.LogError(exception, "support.read_failed: the ticket list did not load.");
                ErrorMessageAr = "تعذّر تحميل التذاكر.";
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>Records the ticket the user typed, clears the fields, then reloads.</summary>
        [RelayCommand]
        public async Task RaiseAsync(CancellationToken cancellationToken = default)
        {
            ErrorMessageAr = string.Empty;
            // Both fields must hold more than whitespace before the gateway is called. The text is
            // passed on as typed, without trimming.
            if (string.IsNullOrWhiteSpace(SubjectText) || string.IsNullOrWhiteSpace(BodyText))
            {
                ErrorMessageAr = "اكتب الموضوع والشرح أولًا.";
                return;
            }
            // The ticket is recorded under the signed-in user's id. With no user or no id, nothing
            // is sent.
            if (_session.User?.AppUserId is not { } userId)
            {
                ErrorMessageAr = "سجّل الدخول أولًا.";
                return;
            }

            IsBusy = true;
            try
            {
                await _gateway.RaiseAsync(SubjectText, BodyText, userId, cancellationToken).ConfigureAwait(true);
                // The fields are cleared only after the gateway call succeeds, so a failed write
                // leaves the typed text in place for another try.
                SubjectText = string.Empty;
                BodyText = string.Empty;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _logger.LogError(exception, "support.write_failed: the ticket was not recorded.");
                ErrorMessageAr = "تعذّر تسجيل التذكرة.";
                // Returning here skips the reload, so the error message is not cleared by
                // LoadAsync straight away.
                return;
            }
            finally
            {
                IsBusy = false;
            }
            // The reload runs after the finally block has reset IsBusy. LoadAsync then sets IsBusy
            // again for its own read.
            await LoadAsync(cancellationToken).ConfigureAwait(true);
        }

        /// <summary>Moves the selected open ticket to being worked on, then reloads.</summary>
        [RelayCommand]
        public async Task StartSelectedAsync(CancellationToken cancellationToken = default)
        {
            ErrorMessageAr = string.Empty;
            if (SelectedLine is not { } chosen)
            {
                ErrorMessageAr = "اختر تذكرة أولًا.";
                return;
            }
            // The id is taken from the line selected when the command runs. The lambda captures
            // it, so a selection change during the call does not change which ticket moves.
            await RunAsync(() => _gateway.StartAsync(chosen.Ticket.Id, cancellationToken),
                "support.start_failed", "تعذّر تغيير الحالة.", cancellationToken).ConfigureAwait(true);
        }

        /// <summary>Closes the selected ticket, after the screen has asked. There is no way back from this.</summary>
        [RelayCommand]
        public async Task CloseSelectedAsync(CancellationToken cancellationToken = default)
        {
            ErrorMessageAr = string.Empty;
            if (SelectedLine is not { } chosen)
            {
                ErrorMessageAr = "اختر تذكرة أولًا.";
                return;
            }
            // Closing records who closed the ticket, so it needs a signed-in user. Starting does
            // not pass a user id.
            if (_session.User?.AppUserId is not { } userId)
            {
                ErrorMessageAr = "سجّل الدخول أولًا.";
                return;
            }
            await RunAsync(() => _gateway.CloseAsync(chosen.Ticket.Id, userId, cancellationToken),
                "support.close_failed", "تعذّر إغلاق التذكرة.", cancellationToken).ConfigureAwait(true);
        }

        /// <summary>
        /// This is the shared path for state switches. It sets busy, runs the change, maps any
        /// failure to one Arabic message, and reloads only on success.
        /// </summary>
        private async Task RunAsync(Func<Task> change, string logEvent, string failureAr, CancellationToken cancellationToken)
        {
            IsBusy = true;
            try
            {
                await change().ConfigureAwait(true);
            }
            catch (SupportTicketRefusedException exception)
            {
                // The event name goes in as a structured placeholder, so each switch keeps its own
                // searchable event in one shared template.
                _logger.LogInformation(exception, "{Event}: the engine refused the transition.", logEvent);
                ErrorMessageAr = failureAr;
                return;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _logger.LogError(exception, "{Event}: the ticket state did not move.", logEvent);
                ErrorMessageAr = failureAr;
                // Returning skips the reload. The error stays visible and the list still shows the
                // state from before the attempt.
                return;
            }
            finally
            {
                IsBusy = false;
            }
            // The list is re-read so a ticket that was just closed drops out and the counts
            // update.
            await LoadAsync(cancellationToken).ConfigureAwait(true);
        }
    }
}
