namespace AlsaNor.Attendance.Firewall;

/// <summary>
/// يحوّل مخرجات <c>netsh advfirewall firewall show rule name=all verbose</c> إلى قواعد
/// مُقرأة. المخرج نصي لا هيكلي، وتسميات العناصر مُترجمة محليًا، لذلك التعرّف عليه مبني
/// على التسميات الإنجليزية "No rules match the specified criteria." و"Rule Name".
/// </summary>
public static class NetshFirewallOutputParser
{
    private const string RuleNameKey = "Rule Name";

    // رسالة netsh الإنجليزية عند عدم وجود أي قاعدة مطابقة.
    private const string NoRulesMatchEnglishMarker = "No rules match the specified criteria.";

    /// <summary>
    /// هل تُعرف هذه "المخرجات" كمخرَج netsh firewall show rule، أي تحوي إما الحقل
    /// المعروض القياسي أو رسالة عدم التطابق المعروفة. يُستخدم قبل التحليل للتمييز بين
    /// "لا يوجد مانع فعليًا" وبين مجرد قراءة فاشلة (مخرج فارغ، أو بلغة غير الإنجليزية).
    /// </summary>
    public static bool IsRecognisedOutput(string netshOutput)
    {
        ArgumentNullException.ThrowIfNull(netshOutput);
        // "Rule Name" is matched case-sensitively, while the no-match message is matched ignoring
        // case.
        return netshOutput.Contains(RuleNameKey, StringComparison.Ordinal)
               || netshOutput.Contains(NoRulesMatchEnglishMarker, StringComparison.OrdinalIgnoreCase);
    }

    public static IReadOnlyList<FirewallRuleInfo> Parse(string netshOutput)
    {
        ArgumentNullException.ThrowIfNull(netshOutput);
        List<FirewallRuleInfo> results = new();
        Dictionary<string, string>? current = null;

        // StringSplitOptions.None (not TrimEntries/RemoveEmptyEntries) so blank lines stay
        // visible — a blank line ends the current rule block.
        string[] lines = netshOutput.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Split('\n', StringSplitOptions.None);

        foreach (string rawLine in lines)
        {
            // Only trailing whitespace is removed here; a line holding just spaces therefore
            // becomes empty and ends the block.
            string line = rawLine.TrimEnd();

            if (line.Length == 0)
            {
                Flush(results, ref current);
                continue;
            }

            // Dash-only lines are skipped before the colon check; without this they would be
            // ignored anyway but could never end a block.
            if (IsSeparatorLine(line))
            {
                continue;
            }

            // The split uses the first colon, so values that contain colons, such as program paths
            // with "C:", stay whole.
            int colon = line.IndexOf(':');
            if (colon <= 0)
            {
                continue;
            }

            string key = line[..colon].Trim();
            string value = line[(colon + 1)..].Trim();

            // A new "Rule Name" line starts a new rule even without a blank line in between, so
            // adjacent blocks are not merged.
            if (string.Equals(key, RuleNameKey, StringComparison.Ordinal))
            {
                Flush(results, ref current);
                current = new Dictionary<string, string>(StringComparer.Ordinal);
            }

            // Keys seen before any "Rule Name" still go into a block, but Flush drops that block
            // because it has no name.
            current ??= new Dictionary<string, string>(StringComparer.Ordinal);
            // A repeated key within one block keeps only its last value.
            current[key] = value;
        }

        Flush(results, ref current);
        return results;
    }

    private static void Flush(List<FirewallRuleInfo> results, ref Dictionary<string, string>? current)
    {
        // Blocks without a Rule Name key are discarded. Missing fields become null despite the
        // non-nullable record parameters, and Enabled is true only for "Yes".
        if (current is { Count: > 0 } && current.TryGetValue(RuleNameKey, out string? name))
        {
            results.Add(new FirewallRuleInfo(
                RuleName: name,
                Enabled: string.Equals(Get(current, "Enabled"), "Yes", StringComparison.OrdinalIgnoreCase),
                Direction: Get(current, "Direction"),
                Profiles: Get(current, "Profiles"),
                Program: Get(current, "Program"),
                Protocol: Get(current, "Protocol"),
                LocalPort: Get(current, "LocalPort"),
                Action: Get(current, "Action")));
        }

        current = null;
    }

    private static string? Get(Dictionary<string, string> dict, string key)
        => dict.TryGetValue(key, out string? value) ? value : null;

    // line consists solely of '-' characters; its length is not checked.
    private static bool IsSeparatorLine(string line)
    {
        foreach (char c in line)
        {
            if (c != '-')
            {
                return false;
            }
        }

        return true;
    }
}
