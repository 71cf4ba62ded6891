using AlsaNor.Core.Import;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>Turns a pharmacy prescription PAGE into lines of text a cashier can read.</summary>
/// <remarks>
/// <para>Where the words come FROM is the <see cref="IPageTextReader"/>'s business, not this
/// class's — this class only asks the chosen readers and reconstructs LINES from the
/// <em>words</em> they report.</para>
/// <para>Why reconstruct lines at all: every reader here hands back PER-WORD boxes, but a
/// prescription is READ one line at a time, so the words of one row are gathered back into
/// one line of text.</para>
/// <para>The image is READ, never KEPT: this gateway only ever sees the path it's handed
/// on disk.</para></remarks>
public sealed class PrescriptionScanGateway : IPrescriptionScanGateway
{
    /// <summary>How close in Y a word must be to a row's first word to count as being on the
    /// same line, as a fraction of that first word's height (at least 1).</summary>
    private const double LineTolerance = 0.6;

    private readonly IReadOnlyList<IPageTextReader> _readers;

    /// <summary>Every reader the caller knows about. The reading with the most characters
    /// wins. Empty means nothing on this machine can read a page yet.</summary>
    public PrescriptionScanGateway(IEnumerable<IPageTextReader> readers)
    {
        ArgumentNullException.ThrowIfNull(readers);
        // The readers are copied once here, so a lazy or later-changed sequence from the caller
        // cannot alter which readers are asked or make a sequence run again on every scan.
        var snapshot = new List<IPageTextReader>(); snapshot.AddRange(readers);
        _readers = snapshot.AsReadOnly();
    }

    /// <summary>Whether any reader is available on this machine at all.</summary>
    public bool HasAReader => _readers.Count > 0;

    /// <summary>Asks every reader to read the page and keeps the best reading.</summary>
    /// <remarks>Comes back null when no reader produced any word — that is a reading in its
    /// own right, not an error, because the cashier can fill lines in by hand. Each reader is
    /// handed its own open stream to the file at <paramref name="imagePath"/>.</remarks>
    public async Task<PrescriptionReading?> ScanAsync(string imagePath, CancellationToken cancellationToken = default)
    {
        // A blank path fails straight away instead of reaching every reader as an unreadable file.
        ArgumentException.ThrowIfNullOrWhiteSpace(imagePath);

        var readings = new List<PrescriptionReading>();

        foreach (var reader in _readers)
        {
            try
            {
                // Each reader gets a fresh stream from position zero, so one reader consuming or
                // seeking the stream cannot starve the next. Opening it inside the try means a
                // missing or locked file counts as that reader failing, and the scan comes back
                // null rather than throwing.
                await using var image = File.OpenRead(imagePath);
                // The caller's cancellation is the one exception let through, so cancelling stops the whole
                // scan instead of only skipping to the next reader.
                var words = await reader.ReadAsync(image, cancellationToken).ConfigureAwait(false);
                // A reading with no words is dropped here, so an empty reader can never win the
                // tie-break against a real one.
                if (words.Count > 0) readings.Add(new PrescriptionReading(reader.NameAr, reader.LeavesTheBuilding, IntoLines(words)));
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                // One reader failing must not stop the next reader from being asked.
            }
        }

        // Most characters first; on a tie, a reader that keeps the image on this machine
        // beats one that sends it away.
        return readings.Count == 0 ? null
            : readings.OrderByDescending(r => r.Characters).ThenBy(r => r.LeftTheBuilding).First();
    }

    /// <summary>Groups the per-word boxes a reader reports into visual lines by Y, walking
    /// from the lowest Y upwards, then orders each line by descending X (right to left) and
    /// joins it back into one <c>WrittenText</c> string.</summary>
    private static IReadOnlyList<string> IntoLines(IReadOnlyList<ScannedWord> words)
    {
        var lines = new List<string>();
        // Sorting once by Y keeps the remaining words in Y order, because Remove does not reorder
        // them. That is what lets index zero stand for the lowest Y.
        var remaining = new List<ScannedWord>(words.OrderBy(w => w.Y));

        while (remaining.Count > 0)
        {
            var anchor = remaining[0]; // the unassigned word with the lowest Y
            // For example, a word 20 high gives a tolerance of 12. A zero or negative height is
            // raised to 1, giving 0.6, so a line still collects words at the same Y.
            var tolerance = Math.Max(anchor.Height, 1d) * LineTolerance;

            // Words are measured against the anchor only, not against each other, so a slanted row
            // can split into several lines instead of chaining into the row below.
            var onThisLine = remaining.Where(w => Math.Abs(w.Y - anchor.Y) <= tolerance).ToList();
            foreach (var w in onThisLine) remaining.Remove(w);

            // Descending X puts right-to-left text in reading order. The sort is stable, so words
            // at equal X keep their Y order.
            lines.Add(string.Join(' ', onThisLine.OrderByDescending(w => w.X).Select(w => w.Text)));
        }

        return lines;
    }
}
