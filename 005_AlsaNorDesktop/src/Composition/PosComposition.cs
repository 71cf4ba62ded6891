using AlsaNor.Data.Inventory;
using AlsaNor.Data.Search;
using AlsaNor.Data.Settings;
using AlsaNor.Data.Identity;
using AlsaNor.Data.Sales;
using AlsaNor.Desktop.Services;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Desktop.Composition;

/// <summary>
/// Data and service adapters implementing the POS ViewModel's small interfaces.
/// They hold little logic of their own — each forwards to the data layer's owning store.
/// </summary>
public sealed class ItemStoreCatalogue : IPosCatalogue
{
    private readonly ItemStore _items;
    private readonly ItemSearchService _search;

    public ItemStoreCatalogue(ItemStore items, ItemSearchService search)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(search);
        _items = items;
        _search = search;
    }

    /// <summary>
    /// Passes the barcode straight to the store with no GTIN handling; scans that need the stripped
    /// or padded forms go through FindByGtinAsync.
    /// </summary>
    public Task<ItemCard?> FindByBarcodeAsync(string barcode, CancellationToken cancellationToken = default)
        => _items.FindByBarcodeAsync(barcode, cancellationToken);

    /// <summary>
    /// Looks up a scanned GTIN by trying each of its barcode candidates in turn and
    /// returning the first item found, so the ViewModel never deals with GTIN forms.
    /// </summary>
    public async Task<ItemCard?> FindByGtinAsync(string gtin, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(gtin);
        // Candidates are tried in order and the loop stops at the first hit, so the raw code wins
        // over any shortened or padded form; a miss on every form costs one store lookup per
        // candidate.
        foreach (var candidate in BarcodeCandidates(gtin))
        {
            var card = await _items.FindByBarcodeAsync(candidate, cancellationToken).ConfigureAwait(false);
            if (card is not null)
                return card;
        }
        return null;
    }

    public Task<IReadOnlyList<ItemCard>> SearchAsync(string query, int limit, CancellationToken cancellationToken = default)
        => _items.SearchAsync(query, limit, cancellationToken);

    /// <remarks>
    /// The ranked search behind the as-you-type box; the search service owns the order.
    /// </remarks>
    public Task<ItemSearchOutcome> SearchRankedAsync(string query, int limit, CancellationToken cancellationToken = default)
        => _search.SearchAsync(query, limit, cancellationToken);

    /// <remarks>
    /// The shell reports the item the cashier picked together with the text that had
    /// been typed, so the search service can learn from the pair.
    /// </remarks>
    public Task<bool> RecordSearchChoiceAsync(string typedQuery, Guid chosenItemId, CancellationToken cancellationToken = default)
        => _search.RecordChoiceAsync(typedQuery, chosenItemId, cancellationToken);

    public Task<ItemCard> ReadAsync(Guid itemId, CancellationToken cancellationToken = default)
        => _items.ReadAsync(itemId, cancellationToken);

    /// <summary>The raw code first, then up to three shorter forms, each with one more
    /// leading zero stripped (never stripping a code of eight digits or fewer), and
    /// finally — for a code shorter than fourteen digits — the raw code zero-padded
    /// to GTIN-14.</summary>
    internal static IEnumerable<string> BarcodeCandidates(string gtin)
    {
        // The code is tried exactly as scanned first, so an item stored under the full code never
        // depends on the zero-stripping rules.
        yield return gtin;
        var shorter = gtin;
        // At most three zeros are stripped and never from a code of eight characters or fewer. For
        // "00012345678905" this yields "0012345678905", "012345678905" and "12345678905"; for
        // "012345678" it yields "12345678" and stops.
        for (var step = 0; step < 3 && shorter.Length > 8 && shorter[0] == '0'; step++)
        {
            shorter = shorter[1..];
            yield return shorter;
        }
        // The padding is applied to the raw code, not to the shortest stripped form, so
        // "12345678905" pads to "00012345678905".
        var rawLength = gtin.Length;
        // An empty code gets no padded form, and a code of fourteen or more characters is never
        // padded, so it only ever yields itself and its stripped forms.
        if (rawLength > 0 && rawLength < 14)
            yield return gtin.PadLeft(14, '0');
    }
}

public sealed class SaleCommitPricePreview : IPosPricePreview
{
    private readonly SaleCommitService _sales;

    public SaleCommitPricePreview(SaleCommitService sales)
    {
        ArgumentNullException.ThrowIfNull(sales);
        _sales = sales;
    }

    /// <summary>
    /// A dry run through the same service that commits the sale, so the totals shown before payment
    /// come from the same pricing as the committed sale.
    /// </summary>
    public Task<DryRunTotals> PreviewAsync(SaleDraft draft, CancellationToken cancellationToken = default)
        => _sales.DryRunTotalsAsync(draft, cancellationToken);
}

public sealed class SaleCommitAdapter : IPosSaleCommitter
{
    private readonly SaleCommitService _sales;

    public SaleCommitAdapter(SaleCommitService sales)
    {
        ArgumentNullException.ThrowIfNull(sales);
        _sales = sales;
    }

    public Task<SaleCommitResult> CommitAsync(SaleDraft draft, CancellationToken cancellationToken = default)
        => _sales.CommitAsync(draft, cancellationToken);
}

public sealed class SaleDraftStoreAdapter : IPosDraftStore
{
    private readonly SaleDraftStore _drafts;

    public SaleDraftStoreAdapter(SaleDraftStore drafts)
    {
        ArgumentNullException.ThrowIfNull(drafts);
        _drafts = drafts;
    }

    public Task SaveAsync(Guid draftId, Guid appUserId, Guid? customerId, SaleDraftState state, string label, string? payloadJson, int lineCount, CancellationToken cancellationToken = default)
        => _drafts.SaveAsync(draftId, appUserId, customerId, state, label, payloadJson, lineCount, cancellationToken);

    public Task<StoredSaleDraft?> ReadAsync(Guid draftId, CancellationToken cancellationToken = default)
        => _drafts.ReadAsync(draftId, cancellationToken);

    public Task<SaleDraftSummary?> FindActiveForAsync(Guid appUserId, CancellationToken cancellationToken = default)
        => _drafts.FindActiveForAsync(appUserId, cancellationToken);

    public Task<IReadOnlyList<SaleDraftSummary>> ListHeldAsync(CancellationToken cancellationToken = default)
        => _drafts.ListHeldAsync(cancellationToken);

    public Task DeleteAsync(Guid draftId, CancellationToken cancellationToken = default)
        => _drafts.DeleteAsync(draftId, cancellationToken);
}

public sealed class OpenCashSessionReader : IOpenCashSessionReader
{
    private readonly CashSessionStore _sessions;

    public OpenCashSessionReader(CashSessionStore sessions)
    {
        ArgumentNullException.ThrowIfNull(sessions);
        _sessions = sessions;
    }

    public Task<Guid?> FindOpenAsync(Guid appUserId, CancellationToken cancellationToken = default)
        => _sessions.FindOpenAsync(appUserId, cancellationToken);
}

public sealed class NearestLiveBatchReader : INearestLiveBatchReader
{
    private readonly ShortageBatchReader _batches;

    public NearestLiveBatchReader(ShortageBatchReader batches)
    {
        ArgumentNullException.ThrowIfNull(batches);
        _batches = batches;
    }

    public Task<Guid?> FindNearestLiveBatchAsync(Guid itemId, CancellationToken cancellationToken = default)
        => _batches.FindNearestLiveBatchAsync(itemId, cancellationToken);
}

public sealed class SaleReceiptSource : IPosReceiptSource
{
    private readonly SaleReceiptComposer _receipts;

    public SaleReceiptSource(SaleReceiptComposer receipts)
    {
        ArgumentNullException.ThrowIfNull(receipts);
        _receipts = receipts;
    }

    public Task<ReceiptDocument> ComposeAsync(Guid saleId, CancellationToken cancellationToken = default)
        => _receipts.ComposeAsync(saleId, cancellationToken);

    /// <summary>
    /// The overload without the flag is forwarded to the composer's own two-argument form, so
    /// whatever it treats as the default for reprints applies there.
    /// </summary>
    public Task<ReceiptDocument> ComposeAsync(Guid saleId, bool isReprint, CancellationToken cancellationToken = default)
        => _receipts.ComposeAsync(saleId, isReprint, cancellationToken);
}

public sealed class UsersGateway : IUsersGateway
{
    private readonly AppUserStore _users;

    public UsersGateway(AppUserStore users)
    {
        ArgumentNullException.ThrowIfNull(users);
        _users = users;
    }

    public Task<IReadOnlyList<AppUserAccount>> ListAllAsync(CancellationToken cancellationToken = default)
        => _users.ListAllAsync(cancellationToken);

    public Task<Guid> CreateAsync(string username, string displayNameAr, AlsaNor.Core.Security.PosRole role, string pin, Guid actingAppUserId, CancellationToken cancellationToken = default)
        => _users.CreateAsync(username, displayNameAr, role, pin, actingAppUserId, cancellationToken);

    public Task SetRoleAndActivationAsync(Guid appUserId, AlsaNor.Core.Security.PosRole role, bool isActive, Guid actingAppUserId, CancellationToken cancellationToken = default)
        => _users.SetRoleAndActivationAsync(appUserId, role, isActive, actingAppUserId, cancellationToken);

    public Task SetPinAsync(Guid appUserId, string pin, Guid actingAppUserId, CancellationToken cancellationToken = default)
        => _users.SetPinAsync(appUserId, pin, actingAppUserId, cancellationToken);
}
/// <summary>
/// Records that a sale's receipt was printed, through the data layer's recorder.
/// </summary>
public sealed class ReceiptPrintRecorder : IReceiptPrintRecorder
{
    private readonly SaleReceiptPrintRecorder _recorder;

    public ReceiptPrintRecorder(SaleReceiptPrintRecorder recorder)
    {
        ArgumentNullException.ThrowIfNull(recorder);
        _recorder = recorder;
    }

    public Task RecordPrintedAsync(Guid saleId, CancellationToken cancellationToken = default)
        => _recorder.RecordPrintedAsync(saleId, cancellationToken);
}

/// <summary>
/// Whether printing a receipt opens the cash drawer. The switch is the
/// printer.open_drawer_on_print setting; the drawer opens unless the setting is "false".
/// </summary>
public sealed class DrawerOnPrintPolicy : IDrawerOnPrintPolicy
{
    private readonly PharmacySettingsStore _settings;

    public DrawerOnPrintPolicy(PharmacySettingsStore settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        _settings = settings;
    }

    public async Task<bool> OpenDrawerOnPrintAsync(CancellationToken cancellationToken = default)
    {
        // Reads all settings on every call, so a change to the setting takes effect on the next
        // print without a restart.
        var all = await _settings.ReadSettingsAsync(cancellationToken).ConfigureAwait(false);
        // A missing key means the drawer opens. Only a value equal to "false" in any letter case
        // keeps it shut; "0", "no" or an empty value still open it.
        return !all.TryGetValue("printer.open_drawer_on_print", out var value)
            || !string.Equals(value, "false", StringComparison.OrdinalIgnoreCase);
    }
}

public sealed class CustomerCreditReader : ICustomerCreditReader
{
    private readonly CustomerStore _customers;

    public CustomerCreditReader(CustomerStore customers)
    {
        ArgumentNullException.ThrowIfNull(customers);
        _customers = customers;
    }

    /// <summary>
    /// Amounts come back in minor units as long; a null limit is passed through unchanged for the
    /// caller to interpret.
    /// </summary>
    public Task<(bool IsCreditAllowed, long? CreditLimitMinor, long OutstandingMinor)> ReadAsync(Guid customerId, CancellationToken cancellationToken = default)
        => _customers.ReadCreditStateAsync(customerId, cancellationToken);
}

/// <summary>
/// The customer directory behind the picker and the quick-create strip — one
/// adapter over the data layer's lookup reader and customer store, so the
/// ViewModel sees neither directly.
/// </summary>
public sealed class PosCustomerDirectory : IPosCustomerDirectory
{
    private readonly CustomerLookupReader _lookup;
    private readonly CustomerStore _customers;

    public PosCustomerDirectory(CustomerLookupReader lookup, CustomerStore customers)
    {
        ArgumentNullException.ThrowIfNull(lookup);
        ArgumentNullException.ThrowIfNull(customers);
        _lookup = lookup;
        _customers = customers;
    }

    public Task<IReadOnlyList<CustomerListing>> SearchAsync(string query, int limit, CancellationToken cancellationToken = default)
        => _lookup.SearchAsync(query, limit, cancellationToken);

    public Task<CustomerListing> ReadAsync(Guid customerId, CancellationToken cancellationToken = default)
        => _lookup.ReadAsync(customerId, cancellationToken);

    /// <summary>
    /// Creation goes to the customer store while search and read go to the lookup reader, so a
    /// newly created customer shows in the picker only as soon as the lookup reader sees it.
    /// </summary>
    public Task<Guid> CreateAsync(string fullName, string phone, bool isCreditAllowed, long? creditLimitMinor, CancellationToken cancellationToken = default)
        => _customers.CreateAsync(fullName, phone, isCreditAllowed, creditLimitMinor, cancellationToken);
}
