namespace AlsaNor.App;

/// <summary>
/// One thing to hand the printing machinery. The same payload in both hosts, so
/// what is printed does not depend on where the app is running.
/// </summary>
public sealed record PrintRequest(
    string Title,
    string ImagePngBase64,
    string Html,
    int WidthMillimetres);
