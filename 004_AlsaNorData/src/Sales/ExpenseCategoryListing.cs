namespace AlsaNor.Data.Sales;

/// <summary>
/// One expense category as the categories admin screen lists it (لائحة
/// تصنيفات المصروفات): its id, Arabic name and sort order.
/// </summary>
public sealed record ExpenseCategoryListing(Guid Id, string NameAr, int SortOrder);
