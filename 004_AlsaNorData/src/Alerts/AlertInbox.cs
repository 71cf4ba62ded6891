namespace AlsaNor.Data.Alerts;

/// <summary>One open alert of the local inbox, as the <c>alerts</c> table holds it.</summary>
/// <param name="Id">The alert's id, the one <see cref="AlertStore.DismissAsync"/> takes.</param>
/// <param name="AlertType">The alert type (<see cref="AlsaNor.Core.Alerts.AlertTypeLabels.All"/>).</param>
/// <param name="Severity">"Info", "Warning" or "Critical".</param>
/// <param name="EntityType">The table the alert is about, empty when none.</param>
/// <param name="EntityId">The row the alert is about, null when none.</param>
/// <param name="TitleAr">The Arabic title.</param>
/// <param name="BodyAr">The Arabic body.</param>
/// <param name="CreatedAtUtcMs">When the alert was raised, in milliseconds since the Unix epoch.</param>
public sealed record AlertInboxRow(
    Guid Id,
    string AlertType,
    string Severity,
    string EntityType,
    Guid? EntityId,
    string TitleAr,
    string BodyAr,
    long CreatedAtUtcMs);

/// <summary>One read of the inbox: at most the requested number of rows, and how many alerts are open in all.</summary>
/// <param name="Rows">The newest open alerts, newest first.</param>
/// <param name="OpenCount">Every open alert, the ones not on this page included.</param>
public sealed record AlertInboxPage(IReadOnlyList<AlertInboxRow> Rows, int OpenCount);
