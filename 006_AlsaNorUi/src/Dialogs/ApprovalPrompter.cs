using AlsaNor.Desktop.Composition;
using AlsaNor.Desktop.Session;
using AlsaNor.Ui.Infrastructure;

namespace AlsaNor.Ui.Dialogs;

/// <summary>
/// "موافقة صيدلاني": opens <see cref="ApprovalPinDialog"/> over the users who hold a PIN and hands
/// back the one picked and the PIN typed, or null when the prompt is dismissed. The PIN is checked
/// by whoever asked (<c>PermissionChecker</c> verifies it and the approver's role).
/// </summary>
public sealed class ApprovalPrompter(DialogService dialogs, IPosUserDirectory users) : IApprovalPrompter
{
    public async Task<(Guid UserId, string Reason)?> PromptAsync(string promptAr)
    {
        var approvers = await users.ListActiveWithPinAsync().ConfigureAwait(true);
        return await dialogs.ShowAsync<(Guid ApproverUserId, string PlainPin)?>(typeof(ApprovalPinDialog),
            new Dictionary<string, object?> { ["PromptAr"] = promptAr, ["Approvers"] = approvers }).ConfigureAwait(true);
    }
}
