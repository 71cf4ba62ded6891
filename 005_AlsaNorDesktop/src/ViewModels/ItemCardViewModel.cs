using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlsaNor.Core;
using AlsaNor.Core.Inventory;
using AlsaNor.Core.Pricing;
using AlsaNor.Core.Security;
using AlsaNor.Data.Identity;
using AlsaNor.Data.Inventory;
using AlsaNor.Data.Settings;
using AlsaNor.Desktop.Security;
using AlsaNor.Desktop.Session;
using AlsaNor.Hardware.Printing;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// The item card (P1-03): one screen that adds an item, keeps its catalogue,
/// prints its barcode labels and opens its ledger — which before this screen had no way in
/// except a direct row write. Searching here never learns a price: the search is the POS's own,
/// which returns no cost, bound to the caller rather than the UI.
/// </summary>
public sealed partial class ItemCardViewModel : ObservableObject
{
    /// <summary>Matches the POS's limit: the statement is one trip either way, and the
    /// difference is one row a shop never adds when the first screen is narrow.</summary>
    private const int SearchLimit = 25;
    private readonly IItemCardGateway _gateway;
    /// <summary>
    /// Holds the session rather than a fixed id: an id resolved once at construction would
    /// keep saving as the previous user after <see cref="PosSession.SignOut"/> — and these
    /// connections run as a database superuser that ignores RLS, so "the server enforces
    /// it" is not a backstop here (<c>docs/SECURITY.md</c> §5.2).
    /// </summary>
    private readonly PosSession _session;
    private readonly PermissionChecker _permissions;
    private readonly IReceiptPrinter _printer;
    private readonly ILogger<ItemCardViewModel> _logger;

    /// <summary>
    /// Null means the form is a new item. Save creates when it is null and updates when it holds
    /// the item's id.
    /// </summary>
    private Guid? _editingItemId;
    /// <summary>Raised when a ledger is asked for, with the item it is asked for.</summary>
    public event EventHandler<ItemLedgerRequest>? LedgerRequested;

    /// <summary>
    /// The prices <see cref="EditSelectedAsync"/> loaded, so a save changes nothing it did
    /// not change. Without these, opening an item to fix its name and saving silently wrote
    /// the previous price back as the new one — and <c>price.changed</c> only fires on a
    /// real change, so the edit looked like one the owner had made. In integer minor units:
    /// <see cref="MoneyEntry"/> is dinars to three places, and a <see langword="double"/>
    /// comparison against that is not exact.
    /// </summary>
    private long _loadedPackPriceMilli;
    private long _loadedUnitPriceMilli;

    /// <summary>
    /// The owner's cash-rounding step, read with the catalogue. Drives the
    /// derived-subpack-price hint on the card — the same number the composer emits on the
    /// label, so the card and the printed band agree by construction. Starts at 0, which
    /// shows no hint.
    /// </summary>
    [ObservableProperty]
    private long _cashRoundingStepMilli;

    /// <summary>
    /// Why the owner cannot save, where a cashier can — in Arabic, for the screen. The
    /// authority is the same <see cref="PermissionChecker"/> <see cref="SaveAsync"/> asks at
    /// press time; this only tells the user before they have filled the form in.
    /// </summary>
    public const string SaveNeedsOwnerAr =
        "إضافة صنف أو تعديل أسعاره من صلاحية المالك. املأ ما تشاء، ولن يُحفظ إلّا بدخول المالك.";

    /// <summary>
    /// Honest about there being no second device. <c>docs/BUSINESS_RULES.md</c> §16 names a
    /// label printer and this card printed one while its doc comment called that "the second
    /// device" — neither existed. The note sits next to the label controls so a shop that
    /// needs an adhesive-stock printer is told what it gets, not handed a working-looking
    /// settings page.
    /// </summary>
    public const string LabelDeviceNoticeAr =
        "الملصقات تُطبع على نفس رول الوصولات ومن نفس الطابعة الحرارية — "
        + "لا توجد إعدادات لطابعة ملصقات منفصلة في هذا الإصدار. "
        + "الورق ليس لاصقًا، وملصق واحد في كل سطر، ويُقطع الشريط في النهاية ويُفصل باليد على الخط المتقطّع.";

    /// <summary>
    /// These strings are the stored sale-mode values. Changing one here without changing the stored
    /// data leaves existing items with a mode that no choice matches.
    /// </summary>
    public static readonly string[] SaleModes = { "Pack", "Unit", "Subpack", "Both" };

    /// <summary>
    /// These are the stored base-unit codes, listed in the order the picker shows them.
    /// </summary>
    public static readonly string[] BaseUnitCodes =
    {
        "tablet", "capsule", "ml", "g", "bottle", "tube", "piece", "sachet", "ampoule", "patch", "suppository",
    };

    /// <summary>The base units with the Arabic name the receipts print.</summary>
    public static IReadOnlyList<CodeChoice<string>> BaseUnitChoices { get; } =
        CodeChoice.From<string>(BaseUnitCodes, ArabicUnitLabels.Base);

    /// <summary>The sale modes with the Arabic name a shop reads.</summary>
    public static IReadOnlyList<CodeChoice<string>> SaleModeChoices { get; } =
        CodeChoice.From<string>(SaleModes, ArabicSaleModeLabel);

    /// <summary>
    /// The dinar sale of a subpack the composer would print — <c>LineRounding.SubpackPrice</c>
    /// applied to the pack price, rounded up to the owner's step (D-29 "بعد الضرب", the same
    /// order the POS line applies it). Empty until the pack price, both unit counts and a
    /// non-zero step are in hand: an empty string renders nothing, so a half-filled form never
    /// shows a price the tablet would not actually use. This is the one number both the
    /// tablet's line and the composer's subpack band end in — the same inputs produce the same
    /// rounded value by construction, not by eyeballing a second implementation.
    /// </summary>
    public string DerivedSubpackPriceAr
    {
        get
        {
            // The hint appears only when every input is whole and the step is positive.
            // NumberStyles.None rejects signs, spaces and group separators, so "-3", " 3" or
            // "1,000" hide the hint rather than show a price from a misread number.
            if (CashRoundingStepMilli <= 0
                || !int.TryParse(UnitsPerPackText, NumberStyles.None, CultureInfo.InvariantCulture,
                    out var unitsPerPack)
                || !int.TryParse(UnitsPerSubpackText, NumberStyles.None, CultureInfo.InvariantCulture,
                    out var unitsPerSubpack)
                || !MoneyEntry.TryParseWholeDinars(PackPriceText, out var packPriceMilli)
                || packPriceMilli <= 0)
            {
                return string.Empty;
            }

            // The constructor re-checks divisibility; a line the shop is typing transitionally
            // is simply not shown until it forms.
            PackModel pack;
            try
            {
                // An empty base unit is replaced by "unit" only so PackModel.Create can run for
                // the hint. The form's own BaseUnitCode is left as it is, and TryBuildDraft sends
                // that value, not this one.
                pack = PackModel.Create(BaseUnitCode.Length == 0 ? "unit" : BaseUnitCode,
                    unitsPerPack, unitsPerSubpack);
            }
            catch (ArgumentException)
            {
                // This covers counts that parse but do not form a valid pack, such as 30 per pack
                // and 7 per subpack. It returns empty rather than throwing out of a property
                // getter that the binding reads on every keystroke.
                return string.Empty;
            }

            // The pack price is already known to be positive and the step non-zero here, so the
            // result is always a real rounded price. For example, a 10 000-dinar pack of 30 units
            // sold in subpacks of 10 makes three subpacks. If SubpackPrice divides and then rounds
            // up to a 250 000-milli step, it returns 3 500 000 milli.
            var derived = LineRounding.SubpackPrice(Money.FromMilli(packPriceMilli), pack,
                CashRoundingStepMilli);
            // Integer division turns milli into whole dinars before N0 groups them, so 3 500 000
            // milli renders as "3,500". The invariant culture keeps the separator the same on
            // every Windows culture.
            return FormattableString.Invariant($"سعر الشريط المشتقّ: {derived.Milli / 1000:N0}");
        }
    }

    // ---- Search -----------------------------------------------------------

    [ObservableProperty] private string _searchText = string.Empty;

    public ObservableCollection<ItemCard> Results { get; } = new();
    [ObservableProperty] private ItemCard? _selectedResult;

    // ---- The form ---------------------------------------------------------

    [ObservableProperty] private string _nameAr = string.Empty;
    [ObservableProperty] private string _nameEn = string.Empty;
    [ObservableProperty] private string _scientificName = string.Empty;
    [ObservableProperty] private string _strengthText = string.Empty;
    [ObservableProperty] private string _barcode = string.Empty;

    [ObservableProperty] private string _baseUnitCode = "tablet";
    [ObservableProperty] private string _unitsPerPackText = "1";
    [ObservableProperty] private string _unitsPerSubpackText = string.Empty;
    [ObservableProperty] private string _saleMode = "Pack";

    [ObservableProperty] private string _packPriceText = "0";
    /// <summary>The price a customer whose file is on the "wholesale"
    /// sale price rung pays per pack. 0 = none on the pack. <c>docs/BUSINESS_RULES.md</c> §7.</summary>
    [ObservableProperty] private string _packWholesalePriceText = "0";
    [ObservableProperty] private string _unitPriceText = "0";
    [ObservableProperty] private string _unitCostText = "0";
    [ObservableProperty] private string _reorderLevelText = "0";
    [ObservableProperty] private string _reorderQtyText = "0";
    [ObservableProperty] private bool _requiresPrescription;
    [ObservableProperty] private bool _isControlled;
    [ObservableProperty] private bool _trackBatches = true;
    [ObservableProperty] private bool _isActive = true;

    // ---- Status -----------------------------------------------------------

    [ObservableProperty] private string _errorMessageAr = string.Empty;
    [ObservableProperty] private string _summaryAr = string.Empty;
    [ObservableProperty] private string _editingSku = string.Empty;

    // ---- Categories -------------------------------------------------------

    public ObservableCollection<CatalogueChoice> Categories { get; } = new();
    [ObservableProperty] private CatalogueChoice? _selectedCategory;
    [ObservableProperty] private string _newCategoryNameAr = string.Empty;

    // ---- Manufacturers ----------------------------------------------------

    public ObservableCollection<CatalogueChoice> Manufacturers { get; } = new();
    [ObservableProperty] private CatalogueChoice? _selectedManufacturer;
    [ObservableProperty] private string _newManufacturerNameAr = string.Empty;

    /// <summary>
    /// The seed catalogue's forms, with the name a shop reads rather than the raw code the
    /// card binds <c>SelectedValue</c> to.
    /// </summary>
    public ObservableCollection<CatalogueChoice> Forms { get; } = new();
    [ObservableProperty] private CatalogueChoice? _selectedForm;

    // ---- Labels -----------------------------------------------------------

    /// <summary>
    /// Arabic is the default, not a nicety: every string a pharmacy reads — the "Saved" this
    /// card used to show, a catalogue name, a list member — is Arabic. This field is a number,
    /// so there is nothing Arabic to say here; <c>LabelDeviceNoticeAr</c> and the action
    /// buttons carry the Arabic.
    /// </summary>
    [ObservableProperty] private string _labelCopiesText = "1";

    /// <summary>Owner maintenance surface: must only run on an already-authenticated operator desktop (D-36), staging the identity the item-card writes attribute to.</summary>
    public ItemCardViewModel(
        IItemCardGateway gateway,
        PosSession session,
        PermissionChecker permissions,
        IReceiptPrinter printer,
        ILogger<ItemCardViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(gateway);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(permissions);
        ArgumentNullException.ThrowIfNull(printer);
        ArgumentNullException.ThrowIfNull(logger);
        _gateway = gateway;
        _session = session;
        _permissions = permissions;
        // The banner reads the session even though `_session` is never reassigned — the screen
        // is a singleton and in-place activation updates this same instance, so the wire the VM
        // used to miss was "banner does not update", not "session is stale".
        session.Changed += (_, _) =>
        {
            // CanSave and SaveNoticeAr are computed from _session.User and have no backing field.
            // Nothing else tells the binding that they changed when a user signs in or out, so
            // without this the save row and notice would keep the previous user's state.
            OnPropertyChanged(nameof(CanSave));
            OnPropertyChanged(nameof(SaveNoticeAr));
        };
        _printer = printer;
        _logger = logger;
    }

    /// <summary>The GUI supplies an Arabic owner modal (D-12); when none is assigned, a
    /// prompt that offers no owner is used instead.</summary>
    public Func<Task<(Guid OwnerUserId, string Password)?>>? ApprovalPrompt { get; set; }

    [RelayCommand]
    public async Task AddCategoryAsync(CancellationToken cancellationToken = default)
    {
        ErrorMessageAr = string.Empty;
        SummaryAr = string.Empty;
        var name = NewCategoryNameAr.Trim();
        if (name.Length == 0)
        {
            ErrorMessageAr = "اكتب اسم القسم أوّلًا.";
            return;
        }

        // The null check comes before RequireActingAppUserId so a signed-out user gets an Arabic
        // message rather than whatever that call does with no user.
        if (_session.User is null)
        {
            ErrorMessageAr = "سجّل الدخول أوّلًا.";
            return;
        }
        var actingAppUserId = _session.RequireActingAppUserId();

        try
        {
            var categoryId = await _gateway
                .CreateCategoryAsync(name, actingAppUserId, cancellationToken).ConfigureAwait(true);

            NewCategoryNameAr = string.Empty;
            // The catalogue is reloaded before the selection is made because Replace clears the
            // collection. Selecting by id afterwards picks the new instance, not one that has just
            // been removed.
            await LoadCatalogueAsync().ConfigureAwait(true);
            SelectedCategory = Categories.FirstOrDefault(c => c.Id == categoryId);
            SummaryAr = $"أُضيف القسم «{name}».";
        }
        catch (UnauthorizedAccessException)
        {
            ErrorMessageAr = "إضافة قسم من صلاحية المالك.";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The filter lets cancellation pass through untouched. Every other failure, including
            // a name clash the gateway does not map, becomes one Arabic message.
            _logger.LogError(ex, "item_category.create_failed");
            ErrorMessageAr = "تعذّرت إضافة القسم. قد يكون الاسم مستعملًا أصلًا.";
        }
    }

    [RelayCommand]
    public async Task AddManufacturerAsync(CancellationToken cancellationToken = default)
    {
        ErrorMessageAr = string.Empty;
        SummaryAr = string.Empty;
        var name = NewManufacturerNameAr.Trim();
        if (name.Length == 0)
        {
            ErrorMessageAr = "اكتب اسم الشركة أوّلًا.";
            return;
        }

        if (_session.User is null)
        {
            ErrorMessageAr = "سجّل الدخول أوّلًا.";
            return;
        }
        var actingAppUserId = _session.RequireActingAppUserId();

        try
        {
            var manufacturerId = await _gateway
                .CreateManufacturerAsync(name, actingAppUserId, cancellationToken).ConfigureAwait(true);

            NewManufacturerNameAr = string.Empty;
            await LoadCatalogueAsync().ConfigureAwait(true);
            SelectedManufacturer = Manufacturers.FirstOrDefault(m => m.Id == manufacturerId);
            SummaryAr = $"أُضيفت الشركة «{name}».";
        }
        catch (DuplicateManufacturerException ex)
        {
            // A shop that connects before anyone reads the catalogue gets a clean message
            // here — before the index this was the Postgres text a person
            // cannot read. Reaching this without a check is the entire reason the index is
            // there: the invariant holds under concurrency, not just for the shop that happens
            // to be against the tablet.
            ErrorMessageAr = $"الشركة «{ex.NameAr}» مسجَّلةٌ أصلًا.";
        }
        catch (UnauthorizedAccessException)
        {
            ErrorMessageAr = "إضافة شركة من صلاحية المالك.";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "manufacturer.create_failed");
            ErrorMessageAr = "تعذّرت إضافة الشركة.";
        }
    }

    // ---- Derived ----------------------------------------------------------

    /// <summary>
    /// Whether this user may save. Reads the session so the gate matches
    /// <see cref="PermissionChecker"/> rather than restating it. A cashier may fill the
    /// card in first and find out at press time unless this is shown: that is a form
    /// that punishes the wrong person.
    /// </summary>
    public bool CanSave
    {
        get
        {
            var user = _session.User;
            return user is not null && PosPermissionMatrix.IsGrantedTo(user.Role, PosPermission.CatalogueEdit);
        }
    }

    /// <summary>Empty when saving is allowed. Arabic — this string is shown to the user.</summary>
    public string SaveNoticeAr => CanSave ? string.Empty : SaveNeedsOwnerAr;

    /// <summary>True while an existing item is open for editing rather than a new one being entered.</summary>
    public bool IsEditing => _editingItemId is not null;

    /// <summary>
    /// The SKU is read from EditingSku, which is set in the same call that sets the id, so the edit
    /// title always names the item being edited.
    /// </summary>
    public string ModeTextAr => _editingItemId is null
        ? "صنف جديد"
        : $"تعديل: {EditingSku}";

    /// <summary>
    /// Why a zero price is not an error and not a licence to sell free — the owner needs to
    /// be told with the price box still empty, before they have pressed anything. Its absence
    /// was the gap in <c>docs/LIVE_OPERATION_PLAYBOOK.md</c>: it said the cashier "is stopped",
    /// and the thing that did the stopping — the <c>"السعر غير محدّد"</c> button — is on the
    /// POS, not on this card, and the card never said so.
    /// </summary>
    public static string MissingPricesNoteAr =>
        "سعر الشريط يُشتقّ ولا يُكتب: سعر العلبة ÷ عدد الأشرطة، مقرَّبًا لفوق إلى خطوة النقد "
        + "(D-29)، ويُطبَّق عند البيع متى كانت «طريقة البيع» = «بالشريط». "
        + "سعر الجملة يُكتب ويُحفَظ هنا، ويُختار بصفة الزبون «جملة» في ملفه — "
        + "لا يختاره الكاشير ولا يظهر كزرّ في نقطة البيع، وسلّة بلا زبون لا تصل إليه أبدًا. "
        + "ويُطبَّق فعلًا عند إتمام البيع.";

    partial void OnBaseUnitCodeChanged(string value) => OnPropertyChanged(nameof(DerivedSubpackPriceAr));

    partial void OnUnitsPerPackTextChanged(string value) => OnPropertyChanged(nameof(DerivedSubpackPriceAr));

    partial void OnUnitsPerSubpackTextChanged(string value) => OnPropertyChanged(nameof(DerivedSubpackPriceAr));

    partial void OnPackPriceTextChanged(string value) => OnPropertyChanged(nameof(DerivedSubpackPriceAr));

    partial void OnCashRoundingStepMilliChanged(long value) => OnPropertyChanged(nameof(DerivedSubpackPriceAr));

    // ---- Commands ---------------------------------------------------------

    [RelayCommand]
    private async Task LoadCatalogueAsync()
    {
        try
        {
            var (categories, manufacturers, forms) = await _gateway
                .ReadCatalogueAsync().ConfigureAwait(true);
            Replace(Categories, categories);
            Replace(Manufacturers, manufacturers);
            Replace(Forms, forms);

            // The rounding step the derived-subpack-price hint renders with. Read once per
            // catalogue load — the moment the owner is in this card — so a step saved on
            // another terminal appears the next time the card opens, without the tablet
            // holding a long subscription to a destructively-changeable table
            // (docs/BUSINESS_RULES.md §9.5).
            CashRoundingStepMilli = await _gateway
                .ReadCashRoundingStepMilliAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Reading the item card's pickers failed.");
            ErrorMessageAr = "تعذّرت قراءة التصنيفات والشركات والأشكال.";
        }
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        ErrorMessageAr = string.Empty;
        // Results and selection are cleared even for a blank query, so an empty search box always
        // leaves an empty list and no stale selection for Edit or Ledger.
        Results.Clear();
        SelectedResult = null;
        if (string.IsNullOrWhiteSpace(SearchText))
        {
            return;
        }

        try
        {
            // The gateway returns at most SearchLimit matches, and the list shows them in the
            // order they come back.
            var matches = await _gateway.SearchAsync(SearchText, SearchLimit).ConfigureAwait(true);
            foreach (var match in matches)
            {
                Results.Add(match);
            }

            // A summary is set only when nothing matched. A successful search leaves SummaryAr as
            // it was.
            if (Results.Count == 0)
            {
                SummaryAr = "لا نتائج. اكتب البيانات وأضف الصنف.";
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Item search from the card screen failed.");
            ErrorMessageAr = "تعذّر البحث.";
        }
    }

    /// <summary>
    /// Reads the selected item's real card and puts it in the form. Separate from
    /// <see cref="SearchAsync"/> deliberately: the search result carries no prices, and
    /// filling the prices here from a price search would put the POS list's price into the
    /// price box of a card someone is about to save.
    /// </summary>
    [RelayCommand]
    private async Task EditSelectedAsync()
    {
        ErrorMessageAr = string.Empty;
        SummaryAr = string.Empty;
        var selected = SelectedResult;
        if (selected is null)
        {
            ErrorMessageAr = "اختر صنفًا من النتائج أولًا.";
            return;
        }

        try
        {
            // The card is read by id at press time. An item deleted since the search comes back
            // null and is reported rather than loaded.
            var card = await _gateway.ReadForEditAsync(selected.ItemId).ConfigureAwait(true);
            if (card is null)
            {
                ErrorMessageAr = "الصنف لم يعد موجودًا.";
                return;
            }

            LoadForm(card);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Reading an item for edit failed.");
            ErrorMessageAr = "تعذّرت قراءة بطاقة الصنف.";
        }
    }

    /// <summary>
    /// Fires <see cref="LedgerRequested"/> for the selected item. Synchronous because it
    /// does no IO: the shell is the thing that reads, in the
    /// screen it opens — the same one it opens from the POS, because it is one screen.
    /// </summary>
    [RelayCommand]
    private void OpenLedger()
    {
        ErrorMessageAr = string.Empty;
        var selected = SelectedResult;
        if (selected is null)
        {
            ErrorMessageAr = "اختر صنفًا من النتائج أولًا.";
            return;
        }

        // This does nothing when no handler is attached. The request carries the id and Arabic
        // name from the search result, not from the form.
        LedgerRequested?.Invoke(this, new ItemLedgerRequest(selected.ItemId, selected.NameAr));
    }

    [RelayCommand]
    private async Task PrintLabelsAsync(CancellationToken cancellationToken = default)
    {
        ErrorMessageAr = string.Empty;
        SummaryAr = string.Empty;

        // Labels need a saved item, because the code printed must be one the store already holds.
        if (_editingItemId is null)
        {
            ErrorMessageAr = "افتح صنفًا محفوظًا أولًا — الملصق يحمل باركود الصنف كما هو مخزّن.";
            return;
        }

        // The barcode is used when present, and the SKU otherwise. Either way the label carries a
        // code the item can be found by.
        var code = string.IsNullOrWhiteSpace(Barcode) ? EditingSku : Barcode.Trim();
        if (string.IsNullOrWhiteSpace(code))
        {
            ErrorMessageAr = "لا يوجد باركود ولا رمز للصنف.";
            return;
        }

        // NumberStyles.None accepts only digits, and 1 to 50 copies are allowed. An empty, signed
        // or out-of-range count is refused before anything reaches the printer.
        if (!int.TryParse(LabelCopiesText, NumberStyles.None, CultureInfo.InvariantCulture, out var copies)
            || copies is < 1 or > 50)
        {
            ErrorMessageAr = FormattableString.Invariant(
                $"عدد النسخ رقم بين 1 و {50}.");
            return;
        }

        // Refuse before printing rather than leave a label that scans wrongly. The printer's
        // dot width is the whole answer to "will the row fit".
        var dotsPerLine = _printer.Capabilities.DotsPerLine;
        bool fits;
        try
        {
            // Fits throws ArgumentException for a code Code 128 cannot encode. That case is
            // separated from a code that encodes but is too wide for the paper.
            fits = BarcodeLabelComposer.Fits(code, dotsPerLine);
        }
        catch (ArgumentException)
        {
            // Code 128 has no lowercase form and no non-ASCII symbol.
            ErrorMessageAr = "الباركود يحتوي حروفًا لا يدعمها Code 128 (يُقبل ASCII فقط).";
            return;
        }

        if (!fits)
        {
            ErrorMessageAr = FormattableString.Invariant(
                $"الباركود أطول من أن يُطبع بوضوح على ورق بعرض {dotsPerLine} نقطة. اختصره أو استخدم ورقًا أعرض.");
            return;
        }

        try
        {
            // The same code that was checked by Fits is the one composed, so a label that passed
            // the width check prints that exact value.
            await _printer.PrintAsync(
                BarcodeLabelComposer.Compose(
                    new BarcodeLabelRequest(NameAr.Trim(), code, string.Empty, copies)),
                cancellationToken).ConfigureAwait(true);

            // The count is only reported as printed once PrintAsync has completed without
            // throwing.
            SummaryAr = FormattableString.Invariant($"طُبع {copies} ملصقًا.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "item_card.labels_failed: the barcode labels did not print.");
            ErrorMessageAr = "تعذّرت طباعة الملصقات. تحقّق من الطابعة.";
        }
    }

    /// <summary>Clears the form to add a new item.</summary>
    [RelayCommand]
    private void NewCard()
    {
        _editingItemId = null;
        // The baselines are reset along with the id. Otherwise a new item's prices would be
        // compared against the prices of the item that was open before it.
        _loadedPackPriceMilli = 0;
        _loadedUnitPriceMilli = 0;
        EditingSku = string.Empty;
        NameAr = string.Empty;
        NameEn = string.Empty;
        ScientificName = string.Empty;
        StrengthText = string.Empty;
        Barcode = string.Empty;
        SelectedCategory = null;
        SelectedManufacturer = null;
        SelectedForm = null;
        BaseUnitCode = "tablet";
        UnitsPerPackText = "1";
        UnitsPerSubpackText = string.Empty;
        SaleMode = "Pack";
        PackPriceText = "0";
        PackWholesalePriceText = "0";
        UnitPriceText = "0";
        UnitCostText = "0";
        ReorderLevelText = "0";
        ReorderQtyText = "0";
        RequiresPrescription = false;
        IsControlled = false;
        TrackBatches = true;
        IsActive = true;
        ErrorMessageAr = string.Empty;
        SummaryAr = string.Empty;
        // IsEditing and ModeTextAr read _editingItemId, which is a plain field and raises no
        // notification of its own. Both have to be announced by hand here and in LoadForm.
        OnPropertyChanged(nameof(IsEditing));
        OnPropertyChanged(nameof(ModeTextAr));
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        ErrorMessageAr = string.Empty;
        SummaryAr = string.Empty;

        // Also checked by the command: the row binds IsEnabled to CanSave, which
        // covers the button and not F12, a second window, or a test. The staged identity the
        // writes below attribute to; refuses rather than recording them against nobody.
        var actingUser = _session.User
            ?? throw new InvalidOperationException(
                "No user is signed in; an item card attributed to nobody is not permitted.");
        // This is taken only after a user is known. It is the identity every write below is
        // recorded against, read at press time so that a sign-out is honoured.
        var actingUserId = _session.RequireActingAppUserId();

        // This is the first of two gates, and it checks only whether this user may edit the
        // catalogue at all. The price-cut gate comes later, because it needs the parsed draft to
        // know how far the price falls.
        var auth = await _permissions
            .RequireAsync(actingUser, PosPermission.CatalogueEdit, ApprovalPrompt ?? CancelledPrompt)
            .ConfigureAwait(true);
        if (!auth.Granted)
        {
            ErrorMessageAr = string.IsNullOrEmpty(auth.MessageAr)
                ? "إضافة الأصناف وتعديل أسعارها تحتاج صلاحية."
                : auth.MessageAr;
            return;
        }

        // Validation runs after the permission check and before the threshold read. A refused user
        // never sees field errors, and a malformed form never costs a settings read or an approval
        // prompt.
        if (!TryBuildDraft(out var draft))
        {
            return;
        }

        // The price-cut check runs only on a valid draft. Its reductions are measured against the
        // baseline LoadForm stored, not against whatever is in the price boxes.
        if (!await ApprovePriceCutAsync(actingUser, draft).ConfigureAwait(true))
        {
            return;
        }

        try
        {
            // An update keeps the form as the user typed it and does not reload the card. The
            // loaded price baselines therefore stay those from when the item was opened.
            if (_editingItemId is { } editingItemId)
            {
                await _gateway.UpdateAsync(editingItemId, draft, actingUserId).ConfigureAwait(true);
                SummaryAr = $"حُفظ التعديل على {EditingSku}.";
                return;
            }

            // A created item is read back so the form gets the item's id and SKU. Printing labels
            // straight after creating it needs both, and PrintLabelsAsync refuses while
            // _editingItemId is null.
            var itemId = await _gateway.CreateAsync(draft, actingUserId).ConfigureAwait(true);

            // The card stays open on the new item with its SKU — the owner normally wants to
            // print the item's labels straight after creating it.
            var card = await _gateway.ReadForEditAsync(itemId).ConfigureAwait(true);
            if (card is not null)
            {
                LoadForm(card);
            }

            SummaryAr = $"أُضيف الصنف برقم {EditingSku}.";
        }
        catch (DuplicateBarcodeException ex)
        {
            ErrorMessageAr = $"الباركود مسجَّل مسبقًا للصنف: {ex.OwnerNameAr}";
        }
        catch (ItemNotFoundException)
        {
            ErrorMessageAr = "الصنف لم يعد موجودًا.";
        }
        catch (ArgumentException argument)
        {
            // Fail-closed before the transaction: no row is partially defined to recover
            // from, so this is a legible message, not the contradictions it guards against.
            _logger.LogWarning(argument, "An item card was refused before any row was written.");
            ErrorMessageAr = "تحقّق من الحقول: " + argument.Message;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Saving an item card failed.");
            ErrorMessageAr = "تعذّر حفظ بطاقة الصنف.";
        }
    }

    /// <summary>
    /// Gates a cut to <c>docs/BUSINESS_RULES.md</c> §9.2: lowering either price at or past the
    /// owner's threshold needs the owner at the terminal, recorded as <c>price.reduced</c> with
    /// the full before and after — a price set at 10 000 instead of 100 000 is the difference
    /// between a loss and a windfall, and nobody notices which on the night it is entered.
    /// Nothing is applied until this passes: the form is validated and parsed into integer
    /// minor units first (fail closed, before the transaction — the bad input reaches no
    /// database at all), and every save is an absolute, idempotent set of those units
    /// (P-N1/P-N2). A threshold that cannot be read refuses the save.
    /// </summary>
    private async Task<bool> ApprovePriceCutAsync(SignedInUser actingUser, NewItem draft)
    {
        // The larger of the two reductions decides, so a cut to the unit price alone still needs
        // approval even when the pack price rises. PercentReduction is given the baseline first
        // and the new price second.
        var percent = System.Math.Max(
            OwnerApprovalMatrix.PercentReduction(_loadedPackPriceMilli, draft.PackSalePriceMilli),
            OwnerApprovalMatrix.PercentReduction(_loadedUnitPriceMilli, draft.DefaultSalePriceMilli));
        var operation = OwnerApprovalMatrix.For("PriceCut");
        ApprovalThresholds settings;
        try
        {
            settings = await _gateway.ReadApprovalThresholdsAsync().ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure to read the thresholds, except cancellation, refuses the save. Without a
            // threshold there is no way to tell whether the cut needed the owner.
            _logger.LogError(ex, "«خفض سعر»'s threshold could not be read; nothing was saved.");
            ErrorMessageAr = "تعذّرت قراءة عتبة الموافقة. لم يُحفظ شيء.";
            return false;
        }

        // Below the threshold the save goes ahead with no prompt. Only a cut at or past it reaches
        // the owner modal.
        if (!settings.NeedsApproval(operation, percent))
        {
            return true;
        }

        // When no ApprovalPrompt is assigned, CancelledPrompt is used and offers no owner, so a
        // cut that needs approval is refused rather than passed.
        var auth = await _permissions
            .RequireAsync(actingUser, operation.Permission, requireApprovalPin: true,
                ApprovalPrompt ?? CancelledPrompt)
            .ConfigureAwait(true);
        if (auth.Granted)
        {
            return true;
        }

        // The percent is formatted with the invariant culture, so the digits read the same
        // whatever the Windows culture is.
        ErrorMessageAr = FormattableString.Invariant($"خفض السعر {percent}٪ يحتاج موافقة المالك. لم يُحفظ شيء.");
        return false;
    }

    /// <summary>
    /// Validates the whole form and builds the draft, refusing the save and returning false on
    /// the first failure with its Arabic message. Every failure here ends in false: the card
    /// is fail-closed by contract.
    /// </summary>
    private bool TryBuildDraft(out NewItem draft)
    {
        // The draft is null whenever this returns false. Callers must read it only after a true
        // result, as SaveAsync does.
        draft = null!;
        if (string.IsNullOrWhiteSpace(NameAr))
        {
            ErrorMessageAr = "اكتب اسم الصنف بالعربية.";
            return false;
        }

        // NumberStyles.None refuses a sign, so zero is the only value below 1 that can parse. The
        // explicit check keeps a pack of zero units out.
        if (!int.TryParse(UnitsPerPackText, NumberStyles.None, CultureInfo.InvariantCulture, out var unitsPerPack)
            || unitsPerPack < 1)
        {
            ErrorMessageAr = "عدد الوحدات في العلبة رقم صحيح، واحد فأكثر.";
            return false;
        }

        int? unitsPerSubpack = null;
        // A blank subpack count is allowed and means the item has no subpack, which is sent as
        // null. A non-blank value must be a whole number of at least 1.
        if (!string.IsNullOrWhiteSpace(UnitsPerSubpackText))
        {
            if (!int.TryParse(UnitsPerSubpackText, NumberStyles.None, CultureInfo.InvariantCulture,
                    out var per)
                || per < 1)
            {
                ErrorMessageAr = "عدد الحبّات في الشريط رقم صحيح، واحد فأكثر، أو اتركه فارغًا.";
                return false;
            }

            // A shop that cannot divide the pack evenly cannot sell the subpack either; saying
            // so beats storing a ratio that makes the batch quantity unrepresentable.
            if (unitsPerPack % per != 0)
            {
                ErrorMessageAr = "عدد الحبّات في الشريط يجب أن يقسم عدد حبّات العلبة بلا باقٍ.";
                return false;
            }

            unitsPerSubpack = per;
        }

        // Prices are stored as an integer of minor units; that is what makes "no float
        // money" true for the price sheet. The parse is culture-invariant —
        // double.TryParse(string) uses CurrentCulture, so a cashier whose Windows culture
        // groups thousands as "10 000" got a silent false and a "بيانات غير صحيحة" save.
        if (!MoneyEntry.TryParseWholeDinars(PackPriceText, out var packMilli))
        {
            ErrorMessageAr = "أدخل سعر العلبة بالدينار.";
            return false;
        }

        if (!MoneyEntry.TryParseWholeDinars(UnitPriceText, out var unitMilli))
        {
            ErrorMessageAr = "أدخل سعر الحبّة بالدينار.";
            return false;
        }

        if (!MoneyEntry.TryParseWholeDinars(PackWholesalePriceText, out var wholesaleMilli))
        {
            ErrorMessageAr = "أدخل سعر الجملة بالدينار (أو صفرًا إذا لا يوجد).";
            return false;
        }

        // The cost is in fils, accepted and stored as the integer it is. The POS saves
        // minor units the same way, so a cost typed in one place never lands half a unit
        // off from a cost typed in the other.
        if (!UnitCostEntry.TryParseMilli(UnitCostText, out var costMilli))
        {
            ErrorMessageAr = "أدخل الكلفة بالفلس (لا بالدينار).";
            return false;
        }

        // NumberStyles.None refuses a minus sign, so the reorder values are always zero or more,
        // as the message says.
        if (!long.TryParse(ReorderLevelText, NumberStyles.None, CultureInfo.InvariantCulture,
                out var reorderLevel))
        {
            ErrorMessageAr = "حدّ التنبيه رقم صحيح، صفر فأكثر.";
            return false;
        }

        if (!long.TryParse(ReorderQtyText, NumberStyles.None, CultureInfo.InvariantCulture,
                out var reorderQty))
        {
            ErrorMessageAr = "كمية إعادة الطلب رقم صحيح، صفر فأكثر.";
            return false;
        }

        draft = new NewItem(
            NameAr.Trim(),
            NameEn.Trim(),
            ScientificName.Trim(),
            BaseUnitCode,
            unitsPerPack,
            unitsPerSubpack,
            SaleMode,
            packMilli,
            unitMilli,
            SelectedCategory?.Id,
            SelectedManufacturer?.Id,
            SelectedForm?.Id,
            StrengthText.Trim(),
            // Empty here means "let the gateway number it".
            string.Empty,
            costMilli,
            reorderLevel,
            reorderQty,
            RequiresPrescription,
            IsControlled,
            TrackBatches,
            IsActive,
            string.Empty,
            Barcode.Trim(),
            wholesaleMilli);
        return true;
    }

    // ---- Helpers ----------------------------------------------------------

    private static string ArabicSaleModeLabel(string saleMode) => saleMode switch
    {
        "Pack" => "بالعلبة",
        "Unit" => "بالوحدة",
        "Subpack" => "بالشريط",
        "Both" => "بالعلبة وبالوحدة",
        _ => saleMode,
    };

    /// <summary>Fills the form from an item's real card. The prices the POS list carries
    /// are display prices and must never end up in a price box on the way back down.</summary>
    private void LoadForm(ItemEditCard card)
    {
        _editingItemId = card.ItemId;
        EditingSku = card.Sku;

        var f = card.Draft;
        NameAr = f.NameAr;
        NameEn = f.NameEn;
        ScientificName = f.ScientificName;
        StrengthText = f.StrengthText;
        Barcode = f.Barcode;
        // Find returns null for an id missing from the loaded pickers, so the field shows empty
        // when the catalogue has not loaded or no longer holds that entry.
        SelectedCategory = Find(Categories, f.CategoryId);
        SelectedManufacturer = Find(Manufacturers, f.ManufacturerId);
        SelectedForm = Find(Forms, f.DosageFormId);
        BaseUnitCode = f.BaseUnitCode;
        UnitsPerPackText = f.UnitsPerPack.ToString(CultureInfo.InvariantCulture);
        UnitsPerSubpackText = f.UnitsPerSubpack?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        SaleMode = f.SaleMode;
        // Prices go back to the shop as whole dinars, which saving re-derives through
        // MoneyEntry.
        PackPriceText = (f.PackSalePriceMilli / 1000).ToString(CultureInfo.InvariantCulture);
        UnitPriceText = (f.DefaultSalePriceMilli / 1000).ToString(CultureInfo.InvariantCulture);
        PackWholesalePriceText = (f.PackWholesalePriceMilli / 1000).ToString(CultureInfo.InvariantCulture);
        // Also the loaded baseline for the price-cut gate (P-N2): a save is a cut only
        // against what was on the form when it was opened.
        _loadedPackPriceMilli = f.PackSalePriceMilli;
        _loadedUnitPriceMilli = f.DefaultSalePriceMilli;
        // The stored cost is shown as its integer minor units, and parsing that back yields
        // the same value — so opening and saving an item never changes its cost.
        UnitCostText = f.UnitCostMilli.ToString(CultureInfo.InvariantCulture);
        ReorderLevelText = f.ReorderLevelBase.ToString(CultureInfo.InvariantCulture);
        ReorderQtyText = f.ReorderQtyBase.ToString(CultureInfo.InvariantCulture);
        RequiresPrescription = f.RequiresPrescription;
        IsControlled = f.IsControlled;
        TrackBatches = f.TrackBatches;
        IsActive = f.IsActive;

        OnPropertyChanged(nameof(IsEditing));
        OnPropertyChanged(nameof(ModeTextAr));
    }

    /// <summary>
    /// A null id or one not in the list both give null. The search is linear, which is enough for
    /// picker-sized lists.
    /// </summary>
    private static CatalogueChoice? Find(IReadOnlyList<CatalogueChoice> list, Guid? id)
    {
        if (id is not { } wanted)
        {
            return null;
        }

        foreach (var choice in list)
        {
            if (choice.Id == wanted)
            {
                return choice;
            }
        }

        return null;
    }

    /// <summary>Replaces a picker's contents with the rows just read.</summary>
    private static void Replace(ObservableCollection<CatalogueChoice> target, IReadOnlyList<CatalogueChoice> rows)
    {
        // Clearing the collection drops the instance a Selected* property may still point at.
        // Callers reselect by id after this.
        target.Clear();
        foreach (var row in rows)
        {
            target.Add(row);
        }
    }

    // The fallback when nothing prompts: no owner is offered, so an approval is not granted.
    private static Task<(Guid OwnerUserId, string Password)?> CancelledPrompt() =>
        Task.FromResult<(Guid OwnerUserId, string Password)?>(null);
}
