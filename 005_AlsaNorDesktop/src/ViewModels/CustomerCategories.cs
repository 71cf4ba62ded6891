namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// The Arabic word for a customer's category as the customer file reads it — the stored code stays
/// English (<c>Wholesale</c> or <c>Retail</c>); the pharmacist sees Arabic.
/// </summary>
public static class CustomerCategories
{
    /// <summary>An unknown code falls through as its own text, so a new category still shows, just untranslated.</summary>
    public static string LabelAr(string category) => category switch
    {
        "Wholesale" => "زبون جملة",
        "Retail" => "زبون مفرد",
        _ => category,
    };
}
