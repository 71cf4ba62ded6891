using System.Globalization;

namespace AlsaNor.Data.Prescriptions;

/// <summary>No prescription has the id given.</summary>
public sealed class UnknownPrescriptionException : Exception
{
    public UnknownPrescriptionException(Guid prescriptionId)
        : base(string.Format(CultureInfo.InvariantCulture, "Prescription {0} does not exist.", prescriptionId))
        => PrescriptionId = prescriptionId;

    public Guid PrescriptionId { get; }
}

/// <summary>The prescription (or line) is no longer a draft, so it cannot be edited or reviewed.</summary>
public sealed class PrescriptionNotDraftException : Exception
{
    public PrescriptionNotDraftException(Guid id, string status)
        : base(string.Format(CultureInfo.InvariantCulture, "Prescription {0} is not a draft ({1}).", id, status))
    {
        Id = id;
        Status = status;
    }

    /// <summary>The prescription or line id.</summary>
    public Guid Id { get; }

    /// <summary>The status found, or why the draft was not there.</summary>
    public string Status { get; }
}

/// <summary>A line is not matched to an item, so the prescription cannot be priced.</summary>
public sealed class PrescriptionLineUnmatchedException : Exception
{
    public PrescriptionLineUnmatchedException(Guid prescriptionId, string writtenText)
        : base(string.Format(CultureInfo.InvariantCulture,
            "Prescription {0} cannot be reviewed: '{1}' is not matched to an item.", prescriptionId, writtenText))
    {
        PrescriptionId = prescriptionId;
        WrittenText = writtenText;
    }

    public Guid PrescriptionId { get; }

    /// <summary>The unmatched line's written text.</summary>
    public string WrittenText { get; }
}

/// <summary>The prescription has not been reviewed, so it cannot be collected.</summary>
public sealed class PrescriptionNotReviewedException : Exception
{
    public PrescriptionNotReviewedException(Guid prescriptionId, string status)
        : base(string.Format(CultureInfo.InvariantCulture,
            "Prescription {0} is not reviewed ({1}); it cannot be collected.", prescriptionId, status))
    {
        PrescriptionId = prescriptionId;
        Status = status;
    }

    public Guid PrescriptionId { get; }
    public string Status { get; }
}

/// <summary>At least one line is not checked off, so the prescription cannot be collected.</summary>
public sealed class PrescriptionChecklistIncompleteException : Exception
{
    public PrescriptionChecklistIncompleteException(Guid prescriptionId, long outstanding)
        : base(string.Format(CultureInfo.InvariantCulture,
            "Prescription {0} has {1} line(s) not yet checked.", prescriptionId, outstanding))
    {
        PrescriptionId = prescriptionId;
        Outstanding = outstanding;
    }

    public Guid PrescriptionId { get; }

    /// <summary>How many lines are still unchecked.</summary>
    public long Outstanding { get; }
}
