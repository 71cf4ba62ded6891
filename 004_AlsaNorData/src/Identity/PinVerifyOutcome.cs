namespace AlsaNor.Data.Identity;

/// <summary>How a PIN check ended; see <see cref="PinVerifyResult"/>.</summary>
public enum PinVerifyOutcome
{
    /// <summary>The PIN matched; the result carries the user.</summary>
    Ok,
    UnknownUser,
    Inactive,
    NoPinSet,
    /// <summary>Refused: the account is locked out, either already or by this attempt.</summary>
    LockedOut,
    WrongPin,
}
