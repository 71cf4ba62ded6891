using System.Runtime.CompilerServices;

namespace AlsaNor.Data.Identity;

/// <summary>The outcome of a PIN check. <see cref="User"/> is set only on <see cref="PinVerifyOutcome.Ok"/>.</summary>
public sealed record PinVerifyResult(PinVerifyOutcome Outcome, SignedInUser? User, long? LockedUntilUnixMs, int FailedAttempts)
{
    /// <summary>
    /// The UI message for a non-success outcome.
    /// </summary>
    public string MessageAr => Outcome switch
    {
        PinVerifyOutcome.Ok => string.Empty,
        PinVerifyOutcome.LockedOut => "الحساب مقفل مؤقتًا بسبب محاولات خاطئة متكرّرة. حاول بعد قليل.",
        PinVerifyOutcome.NoPinSet => "لم يُضبط رقم سرّي لهذا المستخدم. راجع المالك.",
        PinVerifyOutcome.Inactive => "هذا المستخدم غير مفعّل.",
        _ => "الرقم السرّي غير صحيح.",
    };
}
