using System.Threading.Tasks;

namespace AlsaNor.Desktop.Composition;

/// <summary>
/// Asks an approver to confirm an action.
/// </summary>
public interface IApprovalPrompter
{
    /// <summary>
    /// The approver's identity and the reason they typed, or
    /// <see langword="null"/> when the prompt is dismissed.
    /// </summary>
    Task<(System.Guid UserId, string Reason)?> PromptAsync(string promptAr);
}
