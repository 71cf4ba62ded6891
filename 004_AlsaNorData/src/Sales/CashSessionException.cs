/*
 * Defines two exceptions raised around closing a cash session: one when a variance has no written
 * reason, and one when a second drawer count is submitted. Each keeps the session id and an amount
 * in minor units. Each builds its English message with the invariant culture and offers a fixed
 * Arabic message for display.
 */
using System.Globalization;

namespace AlsaNor.Data.Sales;

/// <summary>
/// A cash session is being closed with a variance and no written reason.
/// </summary>
public sealed class CashVarianceReasonRequiredException : Exception
{
    /// <summary>
    /// string.Create with the invariant culture formats the amount the same way whatever the
    /// current thread culture is.
    /// </summary>
    public CashVarianceReasonRequiredException(Guid cashSessionId, long varianceMinor)
        : base(string.Create(CultureInfo.InvariantCulture, $"Cash session {cashSessionId} closes with a variance of {varianceMinor} milli and no "
            + $"written reason; a difference recorded without one can never be explained afterwards."))
    {
        CashSessionId = cashSessionId;
        VarianceMinor = varianceMinor;
    }

    public Guid CashSessionId { get; }

    public long VarianceMinor { get; }

    public string ArabicMessage => "اكتب سبب الفرق قبل إغلاق الورديّة.";
}

/// <summary>
/// The session's count is already on file and a second one was submitted.
/// </summary>
public sealed class CashCountAlreadySubmittedException : Exception
{
    /// <summary>
    /// submittedCountMinor is the count already on file, not the second count that was rejected.
    /// </summary>
    public CashCountAlreadySubmittedException(Guid cashSessionId, long submittedCountMinor)
        : base(string.Create(CultureInfo.InvariantCulture, $"Cash session {cashSessionId} was already counted at {submittedCountMinor} milli; a shift "
            + $"is closed on the count that was submitted, and a second one needs an owner to clear the first."))
    {
        CashSessionId = cashSessionId;
        SubmittedCountMinor = submittedCountMinor;
    }

    public Guid CashSessionId { get; }

    public long SubmittedCountMinor { get; }

    public string ArabicMessage =>
        "سُجّل عدّ الدرج لهذه الورديّة ولا يمكن تغييره. اكتب سبب الفرق، أو اطلب من المالك إلغاء العدّ لإعادة العدّ.";
}
