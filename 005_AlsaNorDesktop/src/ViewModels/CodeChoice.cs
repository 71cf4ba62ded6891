namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// A closed-set field, paired with what an operator is meant to read.
/// </summary>
/// <typeparam name="TCode">The domain enum.</typeparam>
public sealed record CodeChoice<TCode>(TCode Code, string LabelAr);

internal static class CodeChoice
{
    /// <summary>
    /// The label function runs once per code, in the order the codes are given.
    /// </summary>
    public static IReadOnlyList<CodeChoice<TCode>> From<TCode>(IEnumerable<TCode> codes, Func<TCode, string> labelAr) =>
        GridItems.Of(codes.Select(code => new CodeChoice<TCode>(code, labelAr(code))));
}
