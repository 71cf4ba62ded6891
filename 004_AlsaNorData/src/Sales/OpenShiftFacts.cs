namespace AlsaNor.Data.Sales;

/// <summary>The user's open shift on this device, as the shell's top bar shows it.</summary>
public sealed record OpenShiftFacts(Guid CashSessionId, string SessionNumber, long OpenedAtUtcMs);
