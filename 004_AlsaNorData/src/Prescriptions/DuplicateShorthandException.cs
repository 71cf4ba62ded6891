using System.Globalization;

namespace AlsaNor.Data.Prescriptions;

/// <summary>The branch already has a live shorthand with this code.</summary>
public sealed class DuplicateShorthandException : Exception
{
    public DuplicateShorthandException(string code)
        : base(string.Format(CultureInfo.InvariantCulture, "The shorthand '{0}' is already registered in this branch.", code))
        => Code = code;

    /// <summary>The code as it was folded for the comparison.</summary>
    public string Code { get; }
}
