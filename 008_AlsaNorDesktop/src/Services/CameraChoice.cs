namespace AlsaNor.Desktop.Services;

/// <summary>A colour camera the invoice camera window offers; <see cref="DisplayName"/> is what the
/// picker shows and <see cref="Id"/> is the frame source group it opens.</summary>
public sealed record CameraChoice(string Id, string DisplayName);
