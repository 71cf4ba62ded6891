using AlsaNor.Core.Security;
using AlsaNor.Data.Identity;
using AlsaNor.Desktop.Composition;
using AlsaNor.Desktop.Session;
using AlsaNor.Ui.Infrastructure;

namespace AlsaNor.Ui.Dialogs;

/// <summary>
/// "موافقة صيدلاني": opens <see cref="ApprovalPinDialog"/> over the pharmacists and owners who hold
/// a PIN, and checks the PIN typed there. A wrong PIN opens the prompt again with the reason; a
/// dismissed prompt answers null. The reason handed back is the prompt the approver agreed to.
/// </summary>
public sealed class ApprovalPrompter(DialogService dialogs, IPosUserDirectory users) : IApprovalPrompter
{
    public async Task<(Guid UserId, string Reason)?> PromptAsync(string promptAr)
    {
        var approvers = (await users.ListActiveWithPinAsync().ConfigureAwait(true))
            .Where(u => u.Role >= PosRole.Pharmacist)
            .ToList();
        var shown = promptAr;
        while (true)
        {
            var answer = await dialogs.ShowAsync<(Guid ApproverUserId, string PlainPin)?>(typeof(ApprovalPinDialog),
                new Dictionary<string, object?> { ["PromptAr"] = shown, ["Approvers"] = approvers }).ConfigureAwait(true);
            if (answer is not { } given) return null;
            PinVerifyResult verified = await users.VerifyPinAsync(given.ApproverUserId, given.PlainPin).ConfigureAwait(true);
            if (verified.Outcome == PinVerifyOutcome.Ok) return (given.ApproverUserId, promptAr);
            shown = promptAr + " — " + verified.MessageAr;
        }
    }
}
