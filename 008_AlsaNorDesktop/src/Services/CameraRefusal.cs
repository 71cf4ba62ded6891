namespace AlsaNor.Desktop.Services;

/// <summary>Why the invoice camera could not be started. <see cref="ReasonAr"/> is shown as it
/// stands; <see cref="OpensSettings"/> is true when the fix is in Windows' camera privacy settings.</summary>
public sealed record CameraRefusal(string ReasonAr, bool OpensSettings = false);
