using AlsaNor.Core.Security;

namespace AlsaNor.Desktop.Composition;

/// <summary>
/// Composition-root model for Cashier destinations and role policy.
/// </summary>
public sealed record ShellDestination(
    string Key,
    string LabelAr,
    bool Available,
    bool Primary = false,
    PosRole MinimumRole = PosRole.Cashier);
