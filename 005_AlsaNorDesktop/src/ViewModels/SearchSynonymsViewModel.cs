/*
 * Lets a user find an item by name and manage the extra search names attached to it. SearchAsync
 * fills Matches and selects the first one. Changing SelectedItem runs OnSelectedItemChanged, which
 * loads that item's terms through ReloadTermsAsync. AddAsync and RetireAsync act on the selected
 * item and then reload its terms the same way. SelectedItem is the state every step reads, and
 * ReloadTermsAsync checks it again after its read, so a late answer for an earlier item is
 * dropped. Failures are logged and shown as a short Arabic error line, while cancellation
 * propagates.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlsaNor.Core.Search;
using AlsaNor.Data.Inventory;
using AlsaNor.Data.Search;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// ما تعلّمه البرنامج من أسماء الأصناف — لإصلاح المطابقة لا لتعديل الدواء.
/// The extra names search should find an item by. They live beside the item,
/// not inside it — so a wrong name can be retired without renaming the drug,
/// and a name the program learned is marked apart from one a human entered.
/// </summary>
public sealed partial class SearchSynonymsViewModel : ObservableObject
{
    public const string AskAr = "اكتب اسم الدواء لترى مرادفاته وتضيف أو تسحب واحدًا.";
    public const string NoTermsAr = "لا مرادفات لهذا الصنف بعد.";
    public const string RetiredAr = "سُحب المرادف. لن يجده البحث بعد الآن.";

    private readonly ISearchSynonymsGateway _gateway;
    private readonly ILogger<SearchSynonymsViewModel> _logger;

    public SearchSynonymsViewModel(ISearchSynonymsGateway gateway, ILogger<SearchSynonymsViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(gateway);
        ArgumentNullException.ThrowIfNull(logger);
        _gateway = gateway;
        _logger = logger;
    }

    public ObservableCollection<ItemCard> Matches { get; } = new();

    public ObservableCollection<SearchSynonymLine> Terms { get; } = new();

    /// <summary>
    /// Each choice's Value is the kind code that AddAsync hands to the gateway, and the second part
    /// is its Arabic label.
    /// </summary>
    public IReadOnlyList<SearchTermKindChoice> Kinds { get; } =
    [
        new("Local", "محلّيّ"),
        new("Trade", "تجاريّ"),
        new("Scientific", "علميّ"),
        new("Shorthand", "اختصار"),
        new("Misspelling", "خطأ شائع"),
        new("Foreign", "أجنبيّ"),
    ];

    [ObservableProperty] private string _query = string.Empty;
    [ObservableProperty] private ItemCard? _selectedItem;
    [ObservableProperty] private string _newTerm = string.Empty;
    /// <summary>
    /// Starts on the Local kind, so an add works before the user picks a kind.
    /// </summary>
    [ObservableProperty] private SearchTermKindChoice _newKind = new("Local", "محلّيّ");
    [ObservableProperty] private string _statusAr = AskAr;
    [ObservableProperty] private string _errorMessageAr = string.Empty;
    [ObservableProperty] private bool _isBusy;

    [RelayCommand]
    public async Task SearchAsync(CancellationToken cancellationToken = default)
    {
        ErrorMessageAr = string.Empty;
        // An empty or whitespace-only query clears everything and restores the prompt without
        // calling the gateway.
        if (Query.Trim().Length == 0)
        {
            Matches.Clear();
            Terms.Clear();
            SelectedItem = null;
            StatusAr = AskAr;
            return;
        }

        IsBusy = true;
        try
        {
            // The untrimmed query is passed on, and at most 12 items come back.
            var matches = await _gateway.SearchItemsAsync(Query, 12, cancellationToken).ConfigureAwait(true);
            Matches.Clear();
            foreach (var match in matches)
                Matches.Add(match);

            // The old item's terms are cleared here. The first match's terms then arrive through
            // the SelectedItem change handler.
            Terms.Clear();
            if (Matches.Count == 0)
            {
                SelectedItem = null;
                StatusAr = "لا صنفَ بهذا الاسم.";
            }
            else
            {
                SelectedItem = Matches[0];
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogError(exception, "search_synonyms.search_failed");
            ErrorMessageAr = "تعذّر البحث.";
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so the busy flag never stays set.
            IsBusy = false;
        }
    }

    [RelayCommand]
    public async Task AddAsync(CancellationToken cancellationToken = default)
    {
        var item = SelectedItem;
        // No item or a blank term simply does nothing, with no message.
        if (item is null || NewTerm.Trim().Length == 0) return;

        ErrorMessageAr = string.Empty;
        try
        {
            await _gateway.AddTermAsync(item.ItemId, NewTerm.Trim(), NewKind.Value, cancellationToken).ConfigureAwait(true);
            // The input is cleared only after the gateway accepts the term, so a failed add keeps
            // the text for another try.
            NewTerm = string.Empty;
            await ReloadTermsAsync(item.ItemId).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogError(exception, "search_synonyms.add_failed");
            ErrorMessageAr = "تعذّرت الإضافة. قد يكون المرادف موجودًا لهذا الصنف.";
        }
    }

    [RelayCommand]
    public async Task RetireAsync(SearchSynonymLine? line)
    {
        if (line is null || SelectedItem is not { } item) return;

        ErrorMessageAr = string.Empty;
        try
        {
            // A false result means the term was already retired. This is reported as a status, not
            // an error.
            var retired = await _gateway.RetireTermAsync(line.Id, default).ConfigureAwait(true);
            await ReloadTermsAsync(item.ItemId).ConfigureAwait(true);
            // Set after the reload because ReloadTermsAsync overwrites StatusAr with the count
            // line.
            StatusAr = retired ? RetiredAr : "كان المرادف مسحوبًا سلفًا.";
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogError(exception, "search_synonyms.retire_failed");
            ErrorMessageAr = "تعذّر سحب المرادف.";
        }
    }

    private async Task ReloadTermsAsync(Guid itemId)
    {
        try
        {
            // Uses no cancellation token, so once started the read runs to completion.
            var terms = await _gateway.ReadTermsAsync(itemId, default).ConfigureAwait(true);
            // A read for an item no longer selected leaves the newer item's list alone.
            if (SelectedItem?.ItemId != itemId)
                return;
            Terms.Clear();
            foreach (var term in terms)
                Terms.Add(new SearchSynonymLine(term));

            if (Terms.Count == 0)
                StatusAr = NoTermsAr;
            else
            {
                // The rows the program learned by itself are counted apart.
                var learned = Terms.Count(term => term.Term.Source == SearchTermSource.Learned);
                // For example, five terms with two of them Learned give a status carrying 5 and 2,
                // while no Learned terms give only the total. The invariant culture keeps the
                // counts as Western digits.
                StatusAr = learned != 0
                    ? string.Create(CultureInfo.InvariantCulture, $"مرادفات: {Terms.Count} · منها {learned} تعلّمها البرنامج")
                    : string.Create(CultureInfo.InvariantCulture, $"مرادفات: {Terms.Count}");
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogError(exception, "search_synonyms.read_failed");
            ErrorMessageAr = "تعذّرت قراءة المرادفات.";
        }
    }

    /// <summary>
    /// The reload is not awaited. Its errors are caught inside ReloadTermsAsync and shown through
    /// ErrorMessageAr.
    /// </summary>
    partial void OnSelectedItemChanged(ItemCard? value)
    {
        if (value is null)
            Terms.Clear();
        else
            _ = ReloadTermsAsync(value.ItemId);
    }
}
