using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlsaNor.Core.Security;
using AlsaNor.Data.Identity;
using AlsaNor.Data.Purchasing;
using AlsaNor.Desktop.Security;
using AlsaNor.Desktop.Session;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>What the card owes its supplier.</summary>
public interface ISupplierCardGateway
{
    /// <summary>Adds the supplier as a real row.</summary>
    Task<SupplierListing> CreateAsync(NewSupplier supplier, Guid actingAppUserId, CancellationToken cancellationToken = default);

    /// <summary>The suppliers, as the list chooser shows them.</summary>
    Task<IReadOnlyList<SupplierChoice>> ReadSuppliersAsync(CancellationToken cancellationToken = default);
}

/// <inheritdoc cref="ISupplierCardGateway" />
public sealed class SupplierCardGateway : ISupplierCardGateway
{
    private readonly SupplierStore _store;
    private readonly SupplierReader _reader;

    /// <summary>Binds the handler (over a Writing connection) to the reader (over a Reading one).</summary>
    public SupplierCardGateway(SupplierStore store, SupplierReader reader)
    {
        // Both the store and the reader are required; a null is refused when the gateway is
        // constructed, not on first use.
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(reader);
        _store = store;
        _reader = reader;
    }

    /// <inheritdoc />
    public Task<SupplierListing> CreateAsync(NewSupplier supplier, Guid actingAppUserId, CancellationToken cancellationToken = default)
        => _store.CreateAsync(supplier, actingAppUserId, cancellationToken);

    /// <inheritdoc />
    public Task<IReadOnlyList<SupplierChoice>> ReadSuppliersAsync(CancellationToken cancellationToken = default)
        => SupplierChoice.ReadActiveAsync(_reader, cancellationToken);
}

/// <summary>Adds a supplier the list chooser can only offer once it exists.</summary>
public sealed partial class SupplierCardViewModel : ObservableObject
{
    private readonly ISupplierCardGateway _gateway;
    private readonly PosSession _session;
    private readonly PermissionChecker _permissions;
    private readonly ILogger<SupplierCardViewModel> _logger;

    /// <summary>The suppliers already on the card.</summary>
    public ObservableCollection<SupplierChoice> Suppliers { get; } = [];

    /// <inheritdoc cref="SupplierCardViewModel" />
    public SupplierCardViewModel(
        ISupplierCardGateway gateway,
        PosSession session,
        PermissionChecker permissions,
        ILogger<SupplierCardViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(gateway);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(permissions);
        ArgumentNullException.ThrowIfNull(logger);
        _gateway = gateway;
        _session = session;
        _permissions = permissions;
        _logger = logger;
    }

    /// <summary>
    /// Names a threshold breach and asks for the approver's code and device — installed by the script.
    /// </summary>
    public Func<Task<(Guid Approver, string DevicePin)?>>? ApprovalPrompt { get; set; }

    /// <summary>The supplier's name in Arabic.</summary>
    [ObservableProperty]
    public partial string NameAr { get; set; } = string.Empty;

    /// <summary>The supplier's phone.</summary>
    [ObservableProperty]
    public partial string Phone { get; set; } = string.Empty;

    /// <summary>The person to ask for at the supplier's.</summary>
    [ObservableProperty]
    public partial string ContactPerson { get; set; } = string.Empty;

    /// <summary>Where the supplier's goods come from.</summary>
    [ObservableProperty]
    public partial string Address { get; set; } = string.Empty;

    /// <summary>How many days the supplier's invoice may wait. Held as text, validated as a number.</summary>
    [ObservableProperty]
    public partial string PaymentTermsText { get; set; } = "0";

    /// <summary>Why any of it could not be saved, in Arabic.</summary>
    [ObservableProperty]
    public partial string ErrorMessageAr { get; set; } = string.Empty;

    /// <summary>The saved supplier, in Arabic.</summary>
    [ObservableProperty]
    public partial string SummaryAr { get; set; } = string.Empty;

    /// <summary>Reads the suppliers already on the card.</summary>
    [RelayCommand]
    private async Task LoadAsync()
    {
        try
        {
            // Unlike the account screen, the list is cleared before refilling, so a reload after
            // saving does not duplicate suppliers.
            Suppliers.Clear();
            foreach (SupplierChoice supplier in await _gateway.ReadSuppliersAsync().ConfigureAwait(true))
            {
                Suppliers.Add(supplier);
            }
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Reading the supplier list failed.");
            ErrorMessageAr = "تعذّرت قراءة قائمة المورّدين.";
        }
    }

    /// <summary>Adds the supplier once a pharmacist authorizes the change.</summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        ErrorMessageAr = string.Empty;
        SummaryAr = string.Empty;
        // Creating a supplier needs a signed-in user and a pharmacist's approval before any field
        // is checked. Without an installed prompt, the request is declined.
        SignedInUser cashier = _session.User
            ?? throw new InvalidOperationException("No user is signed in; a supplier attributed to nobody is not permitted.");
        Guid actingUserId = _session.RequireActingAppUserId();
        PermissionGrant grant = await _permissions.RequireAsync(
                cashier, PosPermission.PerformProtectedSale, ApprovalPrompt ?? CancelledPrompt)
            .ConfigureAwait(true);
        if (!grant.Granted)
        {
            ErrorMessageAr = string.IsNullOrEmpty(grant.MessageAr)
                ? "إضافة مورّد تحتاج صلاحية صيدلاني."
                : grant.MessageAr;
            return;
        }

        // Only the Arabic name is required; phone, contact and address may be empty and are
        // trimmed before saving.
        if (string.IsNullOrWhiteSpace(NameAr))
        {
            ErrorMessageAr = "اكتب اسم المورّد بالعربية.";
            return;
        }

        // NumberStyles.None accepts only plain digits, so signs, spaces and separators are
        // refused. "30" parses, while " 30" and "-1" do not. Digits beyond int range also fail.
        if (!int.TryParse(
                PaymentTermsText,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out int paymentTerms))
        {
            ErrorMessageAr = "مهلة السداد عدد أيام صحيح، صفر فأكثر.";
            return;
        }

        try
        {
            // The last two arguments are always zero and an empty string; this form offers no
            // field for them.
            SupplierListing saved = await _gateway.CreateAsync(
                    new NewSupplier(NameAr.Trim(), Phone.Trim(), ContactPerson.Trim(), Address.Trim(), paymentTerms, 0L, string.Empty),
                    actingUserId)
                .ConfigureAwait(true);
            SummaryAr = "أُضيف المورّد برقم " + saved.SupplierCode + ".";
            // The fields are reset only after a successful create; on a refusal the entered text
            // stays for correcting.
            NameAr = string.Empty;
            Phone = string.Empty;
            ContactPerson = string.Empty;
            Address = string.Empty;
            PaymentTermsText = "0";
            await LoadAsync().ConfigureAwait(true);
        }
        catch (ArgumentException refusal)
        {
            _logger.LogWarning(refusal, "A supplier was refused before any row was written.");
            ErrorMessageAr = "تحقّق من الحقول: " + refusal.Message;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Creating a supplier failed.");
            ErrorMessageAr = "تعذّرت إضافة المورّد.";
        }
    }

    private static Task<(Guid, string)?> CancelledPrompt() => Task.FromResult<(Guid, string)?>(null);
}
