namespace AlsaNor.Core.Security;

/// <summary>What an approval threshold is measured in.</summary>
public enum ApprovalThresholdKind
{
    /// <summary>
    /// Always means the approval is required regardless of any measured amount.
    /// </summary>
    Always = 0,
    MoneyMilli = 1,
    Units = 2,
    Percent = 3,
}
