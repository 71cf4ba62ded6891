namespace AlsaNor.Desktop.Onboarding;

/// <summary>
/// The "has the tour been seen" store the shell's startup tour needs.
/// </summary>
public interface ITourStore
{
    /// <summary>True when the tour has been seen.</summary>
    bool HasSeen { get; }

    /// <summary>Record that the tour has been seen.</summary>
    void MarkSeen();
}
