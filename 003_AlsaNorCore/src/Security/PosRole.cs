namespace AlsaNor.Core.Security;

/// <summary>The staff roles at the point of sale.</summary>
public enum PosRole
{
    /// <summary>
    /// The explicit numbers are the integer values; renumbering changes the meaning of any stored
    /// role.
    /// </summary>
    Cashier = 0,
    Pharmacist = 1,
    Owner = 2,
}
