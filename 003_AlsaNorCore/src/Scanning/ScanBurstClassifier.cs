using System.Text;

namespace AlsaNor.Core.Scanning;

/// <summary>What to do when the enter key arrives.</summary>
public sealed record BurstDecision(
    bool IsScan,
    ScanConfidence Confidence,
    ScannedCode? Code,
    int CharactersToSwallow);

/// <summary>
/// Decides between a hardware scanner's keystroke burst and a person typing.
///
/// <para>The caller FEEDS this component: characters with a millisecond
/// timestamp, plus an enter. It does not observe keystrokes itself.</para>
///
/// <para>Two triggers mark a burst as a scan, checked on the enter:</para>
/// <list type="number">
/// <item><b>Symbology prefix</b>, the strong one. A burst the caller opened
/// with <see cref="NotePrefix"/> (after an identifier such as <c>]C1</c>,
/// <c>]d2</c>, <c>]e0</c> or <c>]Q3</c>) is a proven scan, and its
/// characters are swallowed.</item>
/// <item><b>Pacing plus length.</b> No gap between characters above
/// <see cref="ScanOptions.MaxGapMs"/>, at least
/// <see cref="ScanOptions.MinLength"/> characters, and the whole burst
/// inside a window that grows with its length. Such a scan is heuristic and
/// nothing is swallowed.</item>
/// </list>
/// <para>A burst that fails both is not a scan.</para>
///
/// <para>Past <see cref="ScanOptions.BurstBreakMs"/> the pending buffer is
/// reset and the current character starts a fresh burst.</para>
/// </summary>
public sealed class ScanBurstClassifier
{
    private readonly ScanOptions _options;
    private readonly StringBuilder _buffer = new(capacity: 64);
    /// <summary>
    /// Negative infinity makes the first gap infinite, so the first character after Reset always
    /// starts a new burst.
    /// </summary>
    private double _lastTimestampMs = double.NegativeInfinity;
    private double _burstStartMs;
    private bool _sawHumanPacedGap;
    private bool _sawPrefix;

    public ScanBurstClassifier(ScanOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        options.Validate();
        _options = options;
    }

    /// <summary>
    /// Whether the current burst opened with a symbology identifier.
    /// </summary>
    public bool IsInsidePrefixedBurst => _sawPrefix;

    /// <summary>Start a burst with a symbology prefix such as <c>]C1</c>.</summary>
    public void NotePrefix(double timestampMs)
    {
        Reset();
        _sawPrefix = true;
        _burstStartMs = timestampMs;
        _lastTimestampMs = timestampMs;
    }

    /// <summary>
    /// Records a character consumed as part of a burst.
    ///
    /// <para>A silence longer than the break ends the burst, and this
    /// character starts a new one.</para>
    /// </summary>
    public void NoteCharacter(char c, double timestampMs)
    {
        var gap = timestampMs - _lastTimestampMs;

        // A break resets the prefix flag too, so a prefix followed by a long silence is treated as
        // no prefix.
        if (gap > _options.BurstBreakMs)
        {
            Reset();
        }
        else if (_buffer.Length == 0)
        {
            // The first character after a prefix must follow it at the
            // scanner's pace; a slower one means the prefix proves nothing.
            if (_sawPrefix && gap > _options.MaxGapMs)
            {
                // Only the prefix is dropped; the character still starts a burst that may pass the
                // pacing test.
                _sawPrefix = false;
            }
        }
        else if (gap > _options.MaxGapMs)
        {
            _sawHumanPacedGap = true;
        }

        if (_buffer.Length == 0)
        {
            // Without a prefix the window is timed from the first character; after a prefix the
            // time since the prefix was noted is replaced here.
            _burstStartMs = timestampMs;
        }

        _buffer.Append(c);
        _lastTimestampMs = timestampMs;
    }

    /// <summary>
    /// Decides on the enter that closed a burst. Resets afterwards, whatever
    /// the answer.
    /// </summary>
    public BurstDecision NoteEnter(double timestampMs)
    {
        var raw = _buffer.ToString();
        var prefixed = _sawPrefix;
        var humanPaced = _sawHumanPacedGap;
        var duration = timestampMs - _burstStartMs;
        // The state is copied before Reset so every return path leaves the classifier empty for
        // the next burst.
        Reset();

        if (raw.Length == 0)
        {
            // No burst, no scan.
            return new BurstDecision(false, ScanConfidence.Heuristic, Code: null, 0);
        }

        // The window grows with the length: with the defaults, 35 x n + 200,
        // giving a 4-character code 340 ms.
        var timeToFinish = _options.PerCharacterAllowanceMs * raw.Length + _options.FixedAllowanceMs;

        // Any single slow gap disqualifies pacing, even if the total duration fits the window.
        var pacedLikeScanner = !humanPaced
            && raw.Length >= _options.MinLength
            && duration <= timeToFinish;

        if (!prefixed && !pacedLikeScanner)
        {
            return new BurstDecision(false, ScanConfidence.Heuristic, Code: null, 0);
        }

        // Even a proven scan may yield a plain code when the text is not valid GS1.
        return new BurstDecision(
            IsScan: true,
            Confidence: prefixed ? ScanConfidence.Certain : ScanConfidence.Heuristic,
            Code: Gs1Parser.Parse(raw),
            CharactersToSwallow: prefixed ? raw.Length : 0);
    }

    /// <summary>Drops the current burst.</summary>
    public void Reset()
    {
        _buffer.Clear();
        _sawPrefix = false;
        _sawHumanPacedGap = false;
        _lastTimestampMs = double.NegativeInfinity;
        _burstStartMs = 0;
    }
}
