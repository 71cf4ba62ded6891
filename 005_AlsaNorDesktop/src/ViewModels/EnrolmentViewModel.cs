/*
 * Drives the screen that links a till to a cloud account. LoadAsync reads stored credentials to
 * decide whether the till is already enrolled. The link, resume and register-separately commands
 * all go through AttemptAsync, which checks the fields, calls the enrolment client and passes the
 * result to Apply. Apply switches between the form, the linked state and the already-enrolled
 * choice by setting observable flags and Arabic text, while Show keeps MessageAr and ShowMessage
 * in step. Neither IsBusy nor the existing device id raises can-execute changes by itself, so
 * NotifyCommands must run whenever either changes.
 */
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlsaNor.Data.Sync;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// Links this till to its pharmacy's cloud account (PRD §5.3.7, §7.2). Big controls,
/// Arabic only, and one honest screen at a time: linking, the enrolled state, an
/// already-enrolled device, or failure that never blocks selling.
/// </summary>
public sealed partial class EnrolmentViewModel : ObservableObject
{
    private readonly IEnrolmentClient _client;
    private readonly ICloudCredentialStore _store;
    private readonly ILogger<EnrolmentViewModel> _log;
    /// <summary>
    /// Set only by Apply's AlreadyEnrolled case. The resume and separate-registration lambdas use
    /// it with the null-forgiving operator, because their commands stay disabled while it is null.
    /// </summary>
    private string? _existingDeviceId;

    public EnrolmentViewModel(
        IEnrolmentClient client, ICloudCredentialStore store, ILogger<EnrolmentViewModel> log)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(log);
        _client = client;
        _store = store;
        _log = log;

        // Can-execute reads IsBusy, but IsBusy changes do not re-query it. AttemptAsync calls
        // NotifyCommands around each attempt for that reason.
        LinkCommand = new AsyncRelayCommand(LinkAsync, () => !IsBusy);
        ResumeCommand = new AsyncRelayCommand(ResumeAsync, () => !IsBusy && _existingDeviceId is not null);
        RegisterSeparateCommand = new AsyncRelayCommand(RegisterSeparateAsync, () => !IsBusy && _existingDeviceId is not null);
        // Back stays enabled even while an attempt is running. It does nothing if no handler is
        // assigned.
        BackCommand = new RelayCommand(() => BackRequested?.Invoke());
        LoadCommand = new AsyncRelayCommand(LoadAsync);
    }

    public Action? BackRequested { get; set; }

    /// <summary>Assembly metadata key that may carry an admin-chosen default server.</summary>
    public const string DefaultServerMetadataKey = "AlsaNor.DefaultServer";

    /// <summary>
    /// Admin-chosen server from the entry assembly's metadata; the built-in address is only a last-resort fallback.
    /// </summary>
    public static string DefaultServerAddress()
    {
        // GetEntryAssembly can return null, and the key may be absent. Either case leaves
        // configured null, so the built-in address is used.
        var configured = Assembly.GetEntryAssembly()?
            .GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
            .OfType<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => string.Equals(a.Key, DefaultServerMetadataKey, StringComparison.Ordinal))?
            .Value;
        return string.IsNullOrWhiteSpace(configured) ? "https://api.pharmacy-cloud.example/" : configured.Trim();
    }

    public bool ShowForm => !IsEnrolled;
    /// <summary>
    /// The link form hides once enrolled, and also while the already-enrolled choice is shown.
    /// </summary>
    public bool ShowLink => !IsEnrolled && !ShowAlreadyEnrolled;

    [ObservableProperty] private bool _isBusy;

    [NotifyPropertyChangedFor(nameof(ShowForm), nameof(ShowLink))]
    [ObservableProperty] private bool _isEnrolled;

    [ObservableProperty] private bool _showAdvanced;

    [NotifyPropertyChangedFor(nameof(ShowLink))]
    [ObservableProperty] private bool _showAlreadyEnrolled;

    [ObservableProperty] private bool _showMessage;
    [ObservableProperty] private string _tenantUsername = string.Empty;
    [ObservableProperty] private string _password = string.Empty;
    [ObservableProperty] private string _deviceName = string.Empty;
    /// <summary>
    /// Evaluated once per instance, so each new screen starts from the current default.
    /// </summary>
    [ObservableProperty] private string _serverAddress = DefaultServerAddress();
    [ObservableProperty] private string _titleAr = TitleFormAr;
    [ObservableProperty] private string _messageAr = string.Empty;
    [ObservableProperty] private string _hintAr = SellingNeverStopsAr;
    [ObservableProperty] private string _primaryActionAr = LinkAr;
    [ObservableProperty] private string _secondaryActionAr = string.Empty;
    [ObservableProperty] private string _existingDeviceAr = string.Empty;

    public IAsyncRelayCommand LinkCommand { get; }
    public IAsyncRelayCommand ResumeCommand { get; }
    public IAsyncRelayCommand RegisterSeparateCommand { get; }
    public IRelayCommand BackCommand { get; }
    public IAsyncRelayCommand LoadCommand { get; }

    public async Task LoadAsync()
    {
        // ConfigureAwait(true) keeps the continuation on the UI context, so the property setters
        // below raise change events there.
        var credentials = await _store.LoadAsync(CancellationToken.None).ConfigureAwait(true);
        // When not enrolled, the form keeps its initial title, hint and link label.
        IsEnrolled = credentials.IsEnrolled;
        if (IsEnrolled)
        {
            TitleAr = TitleLinkedAr;
            MessageAr = LinkedBodyAr;
            ShowMessage = true;
        }
    }

    private Task LinkAsync() =>
        AttemptAsync((client, input, ct) => client.EnrolAsync(input, ct));

    private Task ResumeAsync() =>
        AttemptAsync((client, input, ct) => client.ResumeAsync(input, _existingDeviceId!, ct));

    private Task RegisterSeparateAsync() =>
        AttemptAsync((client, input, ct) => client.EnrolSeparatelyAsync(input, _existingDeviceId!, ct));

    private async Task AttemptAsync(Func<IEnrolmentClient, EnrolmentInput, CancellationToken, Task<EnrolmentResult>> call)
    {
        // The password is checked untrimmed, so a password made only of spaces passes. Identifier
        // and device name must contain non-space characters.
        if (TenantUsername.Trim().Length == 0 || Password.Length == 0 || DeviceName.Trim().Length == 0)
        {
            Show(MissingFieldsAr);
            return;
        }
        // Only absolute http or https addresses pass. A relative path or an ftp address shows the
        // bad-address message without calling the client.
        if (!Uri.TryCreate(ServerAddress.Trim(), UriKind.Absolute, out var server)
            || (server.Scheme != Uri.UriSchemeHttps && server.Scheme != Uri.UriSchemeHttp))
        {
            Show(BadAddressAr);
            return;
        }

        IsBusy = true;
        // Disables all three attempt commands before the await, so a second click cannot start a
        // parallel attempt.
        NotifyCommands();
        Show(WorkingAr);
        try
        {
            var input = new EnrolmentInput(TenantUsername.Trim(), Password, DeviceName.Trim(), server);
            // If the call throws, Apply is skipped. The finally block still clears the busy state
            // and the password.
            var result = await call(_client, input, CancellationToken.None).ConfigureAwait(true);
            Apply(result);
        }
        finally
        {
            IsBusy = false;
            NotifyCommands();
            // The password is cleared after every attempt, whatever the outcome, so each resume or
            // separate registration needs it typed again.
            Password = string.Empty;
        }
    }

    private void Apply(EnrolmentResult result)
    {
        switch (result.Status)
        {
            case EnrolmentStatus.Enrolled:
            case EnrolmentStatus.Resumed:
                IsEnrolled = true;
                ShowAlreadyEnrolled = false;
                TitleAr = TitleLinkedAr;
                // Both successful outcomes share the linked title and differ only in the message.
                Show(result.Status == EnrolmentStatus.Resumed ? ResumedAr : LinkedBodyAr);
                _log.LogInformation("This till is now linked to its pharmacy's cloud.");
                break;
            case EnrolmentStatus.AlreadyEnrolled:
                // If the server gives no info or no device id, ShowAlreadyEnrolled stays false.
                // Resume and separate registration then remain disabled, even though the title and
                // labels switch.
                _existingDeviceId = result.AlreadyEnrolled?.ExistingDeviceId;
                ShowAlreadyEnrolled = _existingDeviceId is not null;
                TitleAr = TitleAlreadyAr;
                ExistingDeviceAr = DescribeExisting(result.AlreadyEnrolled);
                PrimaryActionAr = ResumeAr;
                SecondaryActionAr = RegisterSeparateAr;
                Show(result.MessageAr ?? ServerErrorAr);
                // Needed because _existingDeviceId has just changed, and the resume and separate
                // commands' can-execute depends on it.
                NotifyCommands();
                break;
            case EnrolmentStatus.Unreachable:
                // PRD §5.3.8: being unable to reach the cloud never stops the till.
                Show(UnreachableAr);
                break;
            case EnrolmentStatus.Locked:
                // The `??` operator only replaces null. An empty server message reaches Show and
                // hides the message panel.
                Show(result.MessageAr ?? LockedAr);
                break;
            case EnrolmentStatus.ServerError:
                Show(result.MessageAr ?? ServerErrorAr);
                break;
            case EnrolmentStatus.Rejected:
            // Any status not listed above is treated like a rejection.
            default:
                Show(result.MessageAr ?? ServerErrorAr);
                break;
        }
    }

    /// <summary>
    /// With name "Front till" and EnrolledAt "X", this gives "Front till — X". With a blank
    /// EnrolledAt it gives just "Front till".
    /// </summary>
    private static string DescribeExisting(AlreadyEnrolledInfo? info) =>
        info is null
            ? string.Empty
            : !string.IsNullOrWhiteSpace(info.EnrolledAt) ? $"{info.ExistingDeviceName} — {info.EnrolledAt}" : info.ExistingDeviceName;

    private void Show(string message)
    {
        MessageAr = message;
        // An empty message hides the message area instead of showing a blank box.
        ShowMessage = message.Length > 0;
    }

    private void NotifyCommands()
    {
        LinkCommand.NotifyCanExecuteChanged();
        ResumeCommand.NotifyCanExecuteChanged();
        RegisterSeparateCommand.NotifyCanExecuteChanged();
    }

    public const string TitleFormAr = "ربط الصيدلية بالسحابة";
    public const string TitleLinkedAr = "هذا الجهاز مربوط بالسحابة";
    public const string TitleAlreadyAr = "هذا الجهاز مسجّل بالفعل";
    public const string LinkAr = "ربط الجهاز";
    public const string ResumeAr = "استئناف على نفس التسجيل";
    public const string RegisterSeparateAr = "تسجيله كجهاز منفصل";
    public const string BackAr = "رجوع";
    public const string SellingNeverStopsAr = "البيع لا يتوقّف: كل عملية محفوظة على هذا الجهاز وتُرفع تلقائيًا.";
    public const string LinkedBodyAr = "سيبدأ رفع البيانات الأساسية في الخلفية. البيع مستمر.";
    public const string WorkingAr = "جارٍ الربط…";
    public const string UnreachableAr = "تعذّر الوصول إلى الخادم. البيع مستمر وكل عملية محفوظة محليّاً.";
    public const string LockedAr = "الحساب مقفل مؤقتًا. حاول بعد قليل.";
    public const string ServerErrorAr = "حدث خطأ غير متوقّع في الخادم. حاول لاحقًا.";
    public const string MissingFieldsAr = "أدخل معرّف الصيدلية وكلمة مرور المالك واسم الجهاز.";
    public const string BadAddressAr = "عنوان الخادم غير صالح.";
    public const string ResumedAr = "تم استئناف التسجيل على نفس الجهاز.";
    public const string IdentifierLabelAr = "معرّف الصيدلية";
    public const string IdentifierHintAr = "مثال: demo-pharmacy";
    public const string PasswordLabelAr = "كلمة مرور المالك";
    public const string DeviceLabelAr = "اسم هذا الجهاز";
    public const string ChooseAnswerAr =
        "أعد كتابة كلمة مرور المالك، ثم اختر: استئناف التسجيل القائم، أو تسجيل هذا الجهاز كجهاز منفصل.";
}
