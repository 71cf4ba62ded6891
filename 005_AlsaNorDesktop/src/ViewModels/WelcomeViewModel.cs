/*
 * Runs the first-run wizard: it creates the pharmacy and its owner account, then records employees
 * and work shifts. Persistence goes through the IFirstRunGateway. The ProvisionAsync call in
 * CreateOwnerAsync returns the signed-in owner, which is kept in _owner. The employee and shift
 * commands pass that owner's AppUserId with each save, and Finish hands the owner to OwnerCreated.
 * Each command clears ErrorMessageAr, checks its input, and sets ErrorMessageAr to a message in
 * place of throwing. IsBusy is set for the length of each save.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlsaNor.Core;
using AlsaNor.Data.Identity;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// The first-run wizard. It creates the pharmacy and its owner account (name, phone, address,
/// PIN), then lets the owner add employees with their wages and define work shifts, and moves
/// on to the discipline step. Each entry is saved as soon as it is added.
/// </summary>
public sealed partial class WelcomeViewModel : ObservableObject
{
    /// <summary>
    /// Does all the writing; this view model keeps only input text, display lists and the signed-in
    /// owner.
    /// </summary>
    private readonly IFirstRunGateway _firstRun;
    private readonly ILogger<WelcomeViewModel> _logger;

    /// <summary>
    /// A null dependency throws before any field is assigned.
    /// </summary>
    public WelcomeViewModel(IFirstRunGateway firstRun, ILogger<WelcomeViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(firstRun);
        ArgumentNullException.ThrowIfNull(logger);
        _firstRun = firstRun;
        _logger = logger;
    }

    /// <summary>Raised once the pharmacy exists and its account has signed in — the app shell may open.</summary>
    public event EventHandler<SignedInUser>? OwnerCreated;

    // --- Step 1: the pharmacy and its account.
    [ObservableProperty] private string _pharmacyNameAr = string.Empty;
    [ObservableProperty] private string _phone = string.Empty;
    [ObservableProperty] private string _address = string.Empty;
    [ObservableProperty] private string _pin = string.Empty;
    [ObservableProperty] private string _pinConfirmation = string.Empty;

    /// <summary>
    /// Changes in two places only: a successful CreateOwnerAsync sets Staff, and GoToDiscipline
    /// sets Discipline.
    /// </summary>
    [ObservableProperty] private FirstRunStep _step = FirstRunStep.Pharmacy;

    [ObservableProperty] private string _employeeCode = string.Empty;
    [ObservableProperty] private string _employeeNameAr = string.Empty;
    [ObservableProperty] private string _employeeJobTitle = string.Empty;
    [ObservableProperty] private string _employeeWageText = string.Empty;
    /// <summary>
    /// Holds the stored wage-type code; SelectedWageType reads and writes through it.
    /// </summary>
    [ObservableProperty] private string _employeeWageType = "Monthly";
    public IReadOnlyList<WageTypeChoice> WageTypeChoices { get; } =
        [.. StaffWageTypes.All.Select(code => new WageTypeChoice(code))];

    /// <summary>
    /// The getter is null when EmployeeWageType matches no code in WageTypeChoices. The setter
    /// ignores null, so a selector that clears its selection keeps the last code.
    /// </summary>
    public WageTypeChoice? SelectedWageType
    {
        get => WageTypeChoices.FirstOrDefault(choice => string.Equals(choice.Code, EmployeeWageType, StringComparison.Ordinal));
        set
        {
            if (value is not null)
            {
                EmployeeWageType = value.Code;
            }
        }
    }

    /// <summary>
    /// Display lines, appended only after the gateway call succeeds.
    /// </summary>
    public ObservableCollection<string> AddedEmployees { get; } = new();

    [ObservableProperty] private string _shiftNameAr = string.Empty;
    [ObservableProperty] private string _shiftStartText = "08:00";
    [ObservableProperty] private string _shiftEndText = string.Empty;
    [ObservableProperty] private string _shiftGraceText = "0";

    public ObservableCollection<string> AddedShifts { get; } = new();

    [ObservableProperty] private string _errorMessageAr = string.Empty;
    /// <summary>
    /// Null until provisioning succeeds; the step-two and step-three commands refuse to write while
    /// it is null.
    /// </summary>
    private SignedInUser? _owner;

    public const string PinConfirmationMessageAr = "الرقمان السرّيان غير متطابقين.";

    public const string AlreadyProvisionedMessageAr =
        "هذا الجهاز فيه حسابات مستخدمين بالفعل. لا يمكن إنشاء حساب مالك جديد — راجع المالك.";

    public const string ProvisioningFailedMessageAr =
        "تعذّر حفظ بيانات الصيدلية وحساب المالك. لم يُكتب أي شيء. أعد المحاولة.";

    public const string NoOwnerYetMessageAr = "أنشئ حساب المالك أولًا.";

    /// <summary>
    /// Only CreateOwnerCommand is named here for a CanExecute refresh when this changes.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CreateOwnerCommand))]
    private bool _isBusy;

    private bool CanCreateOwner() => !IsBusy;

    /// <summary>Step 1 → Step 2. The name and PIN become real here, and the owner signs in.</summary>
    [RelayCommand(CanExecute = nameof(CanCreateOwner))]
    private async Task CreateOwnerAsync()
    {
        ErrorMessageAr = string.Empty;

        // Compared ordinally before any other validation, so the PINs must match character for
        // character.
        if (!string.Equals(Pin, PinConfirmation, StringComparison.Ordinal))
        {
            ErrorMessageAr = PinConfirmationMessageAr;
            return;
        }

        var details = new FirstRunDetails(PharmacyNameAr, Phone, Address, Pin);
        // A null result means the details passed; otherwise it is the message to show.
        var problem = details.ValidateAr();
        if (problem is not null)
        {
            ErrorMessageAr = problem;
            return;
        }

        IsBusy = true;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, where the observable
            // properties below are set.
            var owner = await _firstRun.ProvisionAsync(details).ConfigureAwait(true);
            // The PIN fields are cleared only on success; after a failure they stay filled so the
            // user can retry.
            Pin = string.Empty;
            PinConfirmation = string.Empty;
            _owner = owner;
            Step = FirstRunStep.Staff;
        }
        catch (FirstRunAlreadyCompletedException exception)
        {
            // This exception gets its own message, separate from the general failure below.
            _logger.LogError(exception, "First run was refused: app_users was not empty when the transaction looked");
            ErrorMessageAr = AlreadyProvisionedMessageAr;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // OperationCanceledException is not caught and propagates; the finally block still
            // resets IsBusy.
            _logger.LogError(exception, "First-run provisioning failed and rolled back");
            ErrorMessageAr = ProvisioningFailedMessageAr;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanWriteStepTwoOrThree))]
    private async Task AddEmployeeAsync()
    {
        ErrorMessageAr = string.Empty;
        var owner = _owner;
        if (owner is null)
        {
            ErrorMessageAr = NoOwnerYetMessageAr;
            return;
        }

        if (string.IsNullOrWhiteSpace(EmployeeCode) || string.IsNullOrWhiteSpace(EmployeeNameAr))
        {
            ErrorMessageAr = "أدخل رقم الموظف واسمه.";
            return;
        }

        if (!MoneyEntry.TryParseWholeDinars(EmployeeWageText, out var wageMinorUnits))
        {
            // The wizard's fields carry digits and dinars; a fils amount or a sentence has no
            // reading here, and rejecting it is better than storing something wrong.
            ErrorMessageAr = "أدخل الأجر بالدينار، أرقامًا صحيحة.";
            return;
        }

        IsBusy = true;
        try
        {
            // The wage goes in the minor units that TryParseWholeDinars produced.
            await _firstRun.AddEmployeeAsync(
                EmployeeCode, EmployeeNameAr, EmployeeJobTitle, wageMinorUnits, EmployeeWageType, owner.AppUserId)
                .ConfigureAwait(true);
            // The entry is shown only once the save has returned without throwing, so the list
            // matches what was stored.
            AddedEmployees.Add(string.Create(CultureInfo.InvariantCulture, $"{EmployeeCode} · {EmployeeNameAr}"));
            // EmployeeWageType is left as it is, so the next employee reuses the same wage type.
            EmployeeCode = string.Empty;
            EmployeeNameAr = string.Empty;
            EmployeeJobTitle = string.Empty;
            EmployeeWageText = string.Empty;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogError(exception, "The first-run wizard could not add an employee");
            ErrorMessageAr = "تعذّرت إضافة الموظف. لم يُكتب شيء — أعد المحاولة.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanWriteStepTwoOrThree))]
    private void GoToDiscipline()
    {
        ErrorMessageAr = string.Empty;
        // Unlike the other step-two commands, this does not check _owner.
        Step = FirstRunStep.Discipline;
    }

    private bool CanWriteStepTwoOrThree() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanWriteStepTwoOrThree))]
    private async Task AddShiftAsync()
    {
        ErrorMessageAr = string.Empty;
        var owner = _owner;
        if (owner is null)
        {
            ErrorMessageAr = NoOwnerYetMessageAr;
            return;
        }

        if (string.IsNullOrWhiteSpace(ShiftNameAr))
        {
            ErrorMessageAr = "سمِّ الدوام — مثلًا «الصباحي».";
            return;
        }

        if (!TryParseTimeOfDay(ShiftStartText, out var minuteOfDay))
        {
            ErrorMessageAr = "أدخل بداية الدوام بالشكل 08:00.";
            return;
        }

        // NumberStyles.None allows digits only, so a sign or a separator fails. For example, "15"
        // gives 15 and "-5" fails; anything over 240 is also rejected.
        if (!int.TryParse(ShiftGraceText?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var graceMinutes)
            || graceMinutes is < 0 or > 240)
        {
            ErrorMessageAr = "السماح بالدقائق، من صفر إلى ٢٤٠.";
            return;
        }

        // The end time is optional, and null is passed through when it is left blank.
        int? endMinuteOfDay = null;
        if (!string.IsNullOrWhiteSpace(ShiftEndText))
        {
            if (!TryParseTimeOfDay(ShiftEndText, out var parsedEnd))
            {
                ErrorMessageAr = "أدخل نهاية الدوام بالشكل 16:00، أو اتركها فارغة.";
                return;
            }

            // Only an end equal to the start is rejected. An earlier end is accepted: "22:00" to
            // "06:00" passes as 1320 and 360.
            if (parsedEnd == minuteOfDay)
            {
                ErrorMessageAr = "نهاية الدوام لا تساوي بدايته.";
                return;
            }

            endMinuteOfDay = parsedEnd;
        }

        IsBusy = true;
        try
        {
            await _firstRun.AddWorkShiftAsync(ShiftNameAr, minuteOfDay, graceMinutes, endMinuteOfDay, owner.AppUserId)
                .ConfigureAwait(true);
            // The label uses the text as typed rather than the parsed minutes.
            var window = endMinuteOfDay is null
                ? ShiftStartText
                : string.Create(CultureInfo.InvariantCulture, $"{ShiftStartText} – {ShiftEndText}");
            AddedShifts.Add(string.Create(CultureInfo.InvariantCulture, $"{ShiftNameAr} · {window} · سماح {graceMinutes} دقيقة"));
            // Only the name is cleared, so the start, end and grace values carry over to the next
            // shift.
            ShiftNameAr = string.Empty;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogError(exception, "The first-run wizard could not add a work shift");
            ErrorMessageAr = "تعذّرت إضافة الدوام. لم يُكتب شيء — أعد المحاولة.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanWriteStepTwoOrThree))]
    private void Finish()
    {
        // Finish is only a hand-off: it writes nothing and raises OwnerCreated with the owner from
        // provisioning.
        var owner = _owner;
        if (owner is null)
        {
            ErrorMessageAr = NoOwnerYetMessageAr;
            return;
        }

        ErrorMessageAr = string.Empty;
        OwnerCreated?.Invoke(this, owner);
    }

    /// <summary>
    /// Accepts only a two-digit 24-hour "HH:mm" after trimming. "8:00" and null fail, and on
    /// failure minuteOfDay is 0.
    /// </summary>
    internal static bool TryParseTimeOfDay(string? text, out int minuteOfDay)
    {
        minuteOfDay = 0;
        if (!DateTime.TryParseExact(
                text?.Trim(),
                "HH:mm",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var time))
        {
            return false;
        }

        // Counts minutes from midnight, so "16:30" gives 16 × 60 + 30 = 990.
        minuteOfDay = (time.Hour * 60) + time.Minute;
        return true;
    }
}
