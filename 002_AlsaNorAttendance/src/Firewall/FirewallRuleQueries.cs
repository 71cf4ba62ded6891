/*
 * Pure queries over rules already parsed from netsh. An allow rule matches when its action is
 * Allow, its program path equals the executable after normalization, and its local ports overlap
 * the requested range. Block rules need only action and path. Neither query looks at Enabled,
 * Direction or Protocol.
 */
using System.Globalization;

namespace AlsaNor.Attendance.Firewall;

/// <summary>
/// استعلامات نقية فوق قائمة قواعد مُقرأة. المُعرّف عند التحقق هو المسار وحده؛
/// الملكية أو الهاش أو البصمة الرقمية لا تدخل في أي قرار.
/// </summary>
public static class FirewallRuleQueries
{
    /// <summary>
    /// Returns the first match in list order, or null when none matches.
    /// </summary>
    public static FirewallRuleInfo? FindMatchingAllowRule(
        IReadOnlyList<FirewallRuleInfo> rules, string exePath, int portStart, int portEnd)
    {
        ArgumentNullException.ThrowIfNull(rules);
        foreach (FirewallRuleInfo rule in rules)
        {
            if (string.Equals(rule.Action, "Allow", StringComparison.OrdinalIgnoreCase)
                && FirewallPaths.PathsMatch(rule.Program, exePath)
                && PortRangeOverlaps(rule.LocalPort, portStart, portEnd))
            {
                return rule;
            }
        }

        return null;
    }

    /// <summary>
    /// Collects every Block rule for the path, whatever its ports; returns an empty list when none.
    /// </summary>
    public static IReadOnlyList<FirewallRuleInfo> FindConflictingBlockRules(
        IReadOnlyList<FirewallRuleInfo> rules, string exePath)
    {
        ArgumentNullException.ThrowIfNull(rules);
        List<FirewallRuleInfo> hits = new();
        foreach (FirewallRuleInfo rule in rules)
        {
            if (string.Equals(rule.Action, "Block", StringComparison.OrdinalIgnoreCase)
                && FirewallPaths.PathsMatch(rule.Program, exePath))
            {
                hits.Add(rule);
            }
        }

        return hits;
    }

    // localport في ويندوز: "Any" أو منفذ مفرد أو قائمة مفصولة بفواصل بين منافذ و/أو مديات.
    private static bool PortRangeOverlaps(string? localPort, int start, int end)
    {
        // A missing or blank localport never matches.
        if (string.IsNullOrWhiteSpace(localPort))
        {
            return false;
        }

        if (string.Equals(localPort, "Any", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        foreach (string token in localPort.Split(','))
        {
            string trimmed = token.Trim();
            int dash = trimmed.IndexOf('-');
            int from;
            int to;
            // A dash at index 0 is not a range separator, so "-5" is parsed as one number.
            if (dash > 0)
            {
                if (!int.TryParse(trimmed[..dash], NumberStyles.Integer, CultureInfo.InvariantCulture, out from)
                    || !int.TryParse(trimmed[(dash + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out to))
                {
                    // Unparsable tokens are skipped, so one bad entry does not hide a later valid
                    // one.
                    continue;
                }
            }
            else
            {
                if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out from))
                {
                    continue;
                }

                to = from;
            }

            // Closed ranges overlap when each starts before the other ends. For example,
            // "8000-8100" against 8090-8200 gives 8000<=8200 and 8100>=8090, so true.
            if (from <= end && to >= start)
            {
                return true;
            }
        }

        return false;
    }
}
