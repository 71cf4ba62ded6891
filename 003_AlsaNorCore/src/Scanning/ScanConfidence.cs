namespace AlsaNor.Core.Scanning;

/// <summary>
/// How much the reader knows about the mark it read (Sightings/sightings.md §3). A
/// confirmation code that was ABSENT is Certain-with-none — no reliability is known
/// and nothing is claimed about one; a mark whose shape the closed arity rule had to
/// GUESS is Heuristic and earns a sentence on the card. Confidence gathered on one
/// stage travels FORWARD — a scan's speckled frame stays heuristic even after a
/// strict code next to it, because the reader cannot tell a clean luminance channel
/// from a recovered one.
/// </summary>
public enum ScanConfidence
{
    /// <summary>
    /// Certain is the first member and therefore the default value, so an unset confidence reads as
    /// Certain.
    /// </summary>
    Certain,
    Heuristic,
}
