using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using AlsaNor.Attendance.Devices;
using AlsaNor.Attendance.Employees;
using AlsaNor.Attendance.Keys;
using AlsaNor.Attendance.Tokens;
using AlsaNor.Core.Attendance;
using AlsaNor.Core.Time;

namespace AlsaNor.Attendance.CheckIn;

/// <summary>
/// Orchestrates every punch path: each entry point verifies the scanned token first, then proves
/// who is punching, and only then writes through RecordAsync.
/// </summary>
public sealed class AttendanceCheckInService
{
    private const int SqliteErrorConstraint = 19;

    private readonly AttendanceTokenVerifier _verifier;
    private readonly IDeviceKeyStore _keyStore;
    private readonly EmployeeStore _employeeStore;
    private readonly AttendanceEventStore _eventStore;
    private readonly EmployeeDeviceStore _devices;
    private readonly DeviceAssertionVerifier _assertions;
    private readonly IClock _clock;
    private readonly IEmployeeRotaSource _rotas;
    private readonly BusinessCalendar _calendar;
    private readonly ILogger<AttendanceCheckInService> _logger;

    public AttendanceCheckInService(
        AttendanceTokenVerifier verifier,
        IDeviceKeyStore keyStore,
        EmployeeStore employeeStore,
        AttendanceEventStore eventStore,
        EmployeeDeviceStore devices,
        DeviceAssertionVerifier assertions,
        IClock clock,
        IEmployeeRotaSource rotas,
        BusinessCalendar calendar,
        ILogger<AttendanceCheckInService> logger)
    {
        ArgumentNullException.ThrowIfNull(verifier);
        ArgumentNullException.ThrowIfNull(keyStore);
        ArgumentNullException.ThrowIfNull(employeeStore);
        ArgumentNullException.ThrowIfNull(eventStore);
        ArgumentNullException.ThrowIfNull(devices);
        ArgumentNullException.ThrowIfNull(assertions);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(rotas);
        ArgumentNullException.ThrowIfNull(calendar);
        ArgumentNullException.ThrowIfNull(logger);

        _verifier = verifier;
        _keyStore = keyStore;
        _employeeStore = employeeStore;
        _eventStore = eventStore;
        _devices = devices;
        _assertions = assertions;
        _clock = clock;
        _rotas = rotas;
        _calendar = calendar;
        _logger = logger;
    }

    /// <summary>
    /// A failed token returns an empty list, so no employee names are shown to anyone without a
    /// currently valid code.
    /// </summary>
    public async Task<AttendancePrepareResult> PrepareAsync(string tokenText, CancellationToken cancellationToken = default)
    {
        DeviceKeys keys = _keyStore.GetOrCreate();
        AttendanceVerificationResult verification = _verifier.Verify(tokenText, keys);
        if (!verification.IsValid)
            return new AttendancePrepareResult(false, Array.Empty<Employee>());

        IReadOnlyList<Employee> employees = await _employeeStore.ListActiveAsync(cancellationToken).ConfigureAwait(false);
        return new AttendancePrepareResult(true, employees);
    }

    public async Task<AttendanceCheckInResult> SubmitAsync(
        string tokenText,
        Guid employeeId,
        string pin,
        AttendanceDirection direction,
        string? remoteIp,
        CancellationToken cancellationToken = default)
    {
        DeviceKeys keys = _keyStore.GetOrCreate();
        AttendanceVerificationResult verification = _verifier.Verify(tokenText, keys);
        if (!verification.IsValid)
            return new AttendanceCheckInResult(AttendanceCheckInOutcome.TokenInvalidOrExpired);

        // One timestamp is taken and reused for the PIN check, the write and the shift
        // classification, so all three agree on when the punch happened.
        long now = _clock.UnixMillisecondsUtc();
        EmployeeVerificationOutcome pinOutcome = await _employeeStore
            .VerifyPinAsync(employeeId, pin, now, cancellationToken)
            .ConfigureAwait(false);

        // Locked is checked before the general failure so a locked account is reported as locked
        // instead of as a wrong PIN.
        if (pinOutcome == EmployeeVerificationOutcome.Locked)
            return new AttendanceCheckInResult(AttendanceCheckInOutcome.Locked);

        if (pinOutcome != EmployeeVerificationOutcome.Valid)
            return new AttendanceCheckInResult(AttendanceCheckInOutcome.WrongPin);

        // A missing employee after a successful PIN check is reported as a wrong PIN, giving the
        // caller no way to tell unknown ids from bad PINs.
        Employee? employee = await _employeeStore.GetByIdAsync(employeeId, cancellationToken).ConfigureAwait(false);
        if (employee is null)
            return new AttendanceCheckInResult(AttendanceCheckInOutcome.WrongPin);

        // Token is non-null here because IsValid was checked above.
        return await RecordAsync(
            verification.Token!,
            tokenText,
            employee,
            direction,
            now,
            remoteIp,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A punch made by a device the employee holds a key for. There is no
    /// per-employee code on this path on purpose: the employee has already
    /// been chosen on the device, and the key is what proves the request
    /// came from that device rather than from someone reading off a
    /// shoulder. The token still has to verify, so this cannot be used
    /// without the badge in front of the scanner.
    /// </summary>
    public async Task<AttendanceCheckInResult> SubmitSignedAsync(
        string tokenText,
        Guid employeeId,
        AttendanceDirection direction,
        long signatureCounter,
        byte[] signature,
        string? remoteIp,
        CancellationToken cancellationToken = default)
    {
        // The signature array is rejected up front; the token, the device and the counter are only
        // looked at after this.
        ArgumentNullException.ThrowIfNull(signature);

        DeviceKeys keys = _keyStore.GetOrCreate();
        AttendanceVerificationResult verification = _verifier.Verify(tokenText, keys);
        if (!verification.IsValid)
            return new AttendanceCheckInResult(AttendanceCheckInOutcome.TokenInvalidOrExpired);

        long now = _clock.UnixMillisecondsUtc();
        // The token text and the direction name are passed to the assertion check along with the
        // counter, so the signature is checked against this particular punch. Renaming an
        // AttendanceDirection member changes the string it is checked against.
        DeviceAssertionResult assertion = await _assertions
            .VerifyAsync(employeeId, tokenText, direction.ToString(), signatureCounter, signature, now, cancellationToken)
            .ConfigureAwait(false);

        if (!assertion.IsAccepted)
        {
            _logger.LogWarning(
                "A signed punch for employee {EmployeeId} was refused: {Outcome}",
                employeeId, assertion.Outcome);
            // Same wording as a wrong PIN: the caller gets nothing to tell
            // whether the signature, the device or the counter was at fault.
            return new AttendanceCheckInResult(AttendanceCheckInOutcome.WrongPin);
        }

        Employee? employee = await _employeeStore.GetByIdAsync(employeeId, cancellationToken).ConfigureAwait(false);
        if (employee is null)
            return new AttendanceCheckInResult(AttendanceCheckInOutcome.WrongPin);

        return await RecordAsync(
            verification.Token!,
            tokenText,
            employee,
            direction,
            now,
            remoteIp,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Registers a public key against an employee. The employee's PIN is
    /// required and is the same PIN they punch with: a second PIN only to
    /// add a device would be one more thing to forget or to share, and
    /// would not make enrolment any harder to misuse — anyone who could
    /// produce the PIN could produce the same result by punching.
    /// </summary>
    public async Task<AttendanceEnrolResult> EnrolDeviceAsync(
        string tokenText,
        Guid employeeId,
        string pin,
        byte[] publicKeySpki,
        byte[] enrolmentSignature,
        string? deviceLabel,
        string? platform,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(publicKeySpki);
        ArgumentNullException.ThrowIfNull(enrolmentSignature);

        // The same token and PIN gates as a punch come first, so enrolment is never easier to
        // reach than punching.
        var keys = _keyStore.GetOrCreate();
        var verification = _verifier.Verify(tokenText, keys);
        if (!verification.IsValid)
            return new AttendanceEnrolResult(AttendanceEnrolOutcome.TokenInvalidOrExpired, null);

        var now = _clock.UnixMillisecondsUtc();
        var pinOutcome = await _employeeStore
            .VerifyPinAsync(employeeId, pin, now, cancellationToken)
            .ConfigureAwait(false);

        if (pinOutcome == EmployeeVerificationOutcome.Locked)
            return new AttendanceEnrolResult(AttendanceEnrolOutcome.Locked, null);

        if (pinOutcome != EmployeeVerificationOutcome.Valid)
            return new AttendanceEnrolResult(AttendanceEnrolOutcome.WrongPin, null);

        // Possession, not just the PIN. The signature is made on the
        // enrolling machine and is checked against the offered key.
        if (publicKeySpki.Length == 0 ||
            !DeviceAssertionVerifier.ProvesPossession(tokenText, employeeId, publicKeySpki, enrolmentSignature))
        {
            return new AttendanceEnrolResult(AttendanceEnrolOutcome.PossessionNotProven, null);
        }

        // A duplicate public key is expected to surface as a SQLite constraint failure on insert,
        // not as a prior lookup, so two concurrent enrolments of one key cannot both succeed.
        try
        {
            var deviceId = await _devices.EnrolAsync(
                employeeId,
                publicKeySpki,
                Label(deviceLabel),
                Label(platform),
                now,
                cancellationToken).ConfigureAwait(false);

            _logger.LogInformation(
                "Device {DeviceId} was enrolled for employee {EmployeeId}", deviceId, employeeId);
            return new AttendanceEnrolResult(AttendanceEnrolOutcome.Enrolled, deviceId);
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == SqliteErrorConstraint)
        {
            _logger.LogWarning(ex,
                "A public key already enrolled here was offered again for employee {EmployeeId}", employeeId);
            return new AttendanceEnrolResult(AttendanceEnrolOutcome.KeyAlreadyEnrolled, null);
        }
    }

    /// <summary>
    /// A label shown to the employee and to whoever opens a device, so it
    /// must never be empty.
    /// </summary>
    private static string Label(string? raw) =>
        string.IsNullOrWhiteSpace(raw) ? "جهاز" : raw.Trim();

    /// <summary>
    /// Both classifications run before the write and may each be null; the event store call decides
    /// whether the punch is accepted.
    /// </summary>
    private async Task<AttendanceCheckInResult> RecordAsync(
        QrTokenV1 token,
        string tokenText,
        Employee employee,
        AttendanceDirection direction,
        long now,
        string? remoteIp,
        CancellationToken cancellationToken)
    {
        // Punctuality is read from the HR-mastered shift when the employee has
        // one. A failure to read the rota must not refuse the punch — the door
        // still records — so the stamp is simply absent and the row keeps its
        // raw times.
        AttendancePunctualityStamp? punctuality = await ClassifyAsync(employee, direction, now, cancellationToken)
            .ConfigureAwait(false);

        // How early the employee left is judged against the same shift, but
        // only on the way out: on the way in there is nothing to read early.
        AttendanceDepartureStamp? departure = await ClassifyDepartureAsync(employee, direction, now, cancellationToken)
            .ConfigureAwait(false);

        // The departure stamp is passed after the cancellation token, so it is named positionally
        // last; keep that order if the signature changes.
        var writeOutcome = await _eventStore.CheckInAsync(
            token,
            tokenText,
            employee.Id,
            employee.FullName,
            direction,
            now,
            remoteIp,
            punctuality,
            cancellationToken,
            departure).ConfigureAwait(false);

        // The outcome comes from the store, which rejects a reused token and a repeated direction.
        // Only a duplicate direction echoes the name back, because the employee is known; a reused
        // token does not.
        return writeOutcome switch
        {
            AttendanceEventWriteOutcome.Success => new AttendanceCheckInResult(
                AttendanceCheckInOutcome.Success,
                EmployeeFullName: employee.FullName,
                Direction: direction),

            AttendanceEventWriteOutcome.AlreadyUsedToken =>
                new AttendanceCheckInResult(AttendanceCheckInOutcome.AlreadyUsedToken),

            AttendanceEventWriteOutcome.DuplicateDirection => new AttendanceCheckInResult(
                AttendanceCheckInOutcome.DuplicateDirection,
                EmployeeFullName: employee.FullName,
                Direction: direction),

            _ => throw new ArgumentOutOfRangeException(
                nameof(writeOutcome), writeOutcome, "Unhandled attendance event write outcome.")
        };
    }

    /// <summary>
    /// Reads how early the employee left, against the HR-mastered shift for
    /// the weekday the event happened on. Same shape as <see cref="ClassifyAsync"/>
    /// and just as forbidden from refusing the row. When the employee has no
    /// HR row, or the day has no scheduled shift at all, the answer is
    /// "no opinion" and the stamp is absent.
    /// </summary>
    private async Task<AttendanceDepartureStamp?> ClassifyDepartureAsync(
        Employee employee,
        AttendanceDirection direction,
        long nowUnixMs,
        CancellationToken cancellationToken)
    {
        // Only departures are rated, and only for employees linked to an HR record. Arrivals and
        // unlinked employees get no stamp.
        if (direction != AttendanceDirection.Out || employee.HrEmployeeId is not { } hrEmployeeId)
            return null;

        try
        {
            var rota = await _rotas.ReadRotaAsync(hrEmployeeId, cancellationToken).ConfigureAwait(false);
            // Local business time decides the weekday and minute. For example, 17:45 local gives
            // 17 × 60 + 45 = 1065 minutes after midnight.
            var today = _calendar.LocalCalendarOf(nowUnixMs);

            if (rota.For(today.DayOfWeek) is not { } shift)
                return null;

            return AttendanceDepartureRule.Classify(shift, today.Hour * 60 + today.Minute);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(
                ex,
                "The rota for HR employee {HrEmployeeId} could not be read; the departure is recorded without a classification rather than refused",
                hrEmployeeId);
            return null;
        }
    }

    /// <summary>
    /// Reads the punctuality stamp from the HR-mastered shift, when we have
    /// one. Any failure to read the remote rota is logged and treated as
    /// "no stamp" rather than refusing the punch.
    /// </summary>
    private async Task<AttendancePunctualityStamp?> ClassifyAsync(
        Employee employee,
        AttendanceDirection direction,
        long nowUnixMs,
        CancellationToken cancellationToken)
    {
        // Only arrivals are rated here, mirroring the departure rule, so a row carries at most one
        // of the two stamps.
        if (direction != AttendanceDirection.In || employee.HrEmployeeId is not { } hrEmployeeId)
            return null;

        try
        {
            var rota = await _rotas.ReadRotaAsync(hrEmployeeId, cancellationToken).ConfigureAwait(false);
            var today = _calendar.LocalCalendarOf(nowUnixMs);

            if (rota.For(today.DayOfWeek) is not { } shift)
                return null;                       // no shift today: nothing to compare with

            // Minutes since local midnight, e.g. 08:10 gives 490.
            return AttendancePunctualityRule.Classify(shift, today.Hour * 60 + today.Minute);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(
                ex,
                "The rota for HR employee {HrEmployeeId} could not be read; the punch is recorded unclassified rather than refused",
                hrEmployeeId);
            return null;
        }
    }
}
