using System.Diagnostics;
using System.Globalization;

namespace AlsaNor.Attendance.Firewall;

/// <summary>
/// إنشاء قاعدة جدار الحماية وفحصها عبر netsh. القاعدة المُنشأة تسمح بالاتصالات الواردة
/// للتطبيق عبر TCP على نطاق المنافذ المحدد، ضمن الملفات الخاصة والنطاق، ومن الشبكة المحلية فقط.
/// </summary>
public sealed class NetshFirewallRuleManager
{
    /// <summary>
    /// مهلة موحدة لأي استدعاء netsh. عند بلوغها تُنهى العملية ويُرمى <see cref="TimeoutException"/>.
    /// </summary>
    public static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(30);

    // تقرأ كل القواعد من مخرجات netsh، وترمي FirewallDiagnosticsUnavailableException
    // إذا لم تُعرف المخرجات بدل أن تُعيد قائمة فارغة مضللة.
    public async Task<IReadOnlyList<FirewallRuleInfo>> GetAllRulesAsync(CancellationToken cancellationToken = default)
    {
        FirewallCommandResult result = await RunNetshAsync(
            "advfirewall firewall show rule name=all verbose",
            cancellationToken).ConfigureAwait(false);

        // An empty or localised output would otherwise parse to zero rules and look like "nothing
        // blocks the app".
        if (!NetshFirewallOutputParser.IsRecognisedOutput(result.StandardOutput))
        {
            throw new FirewallDiagnosticsUnavailableException(
                "تعذّر قراءة قواعد جدار حماية ويندوز على هذا الجهاز. فحص جدار الحماية مبني حاليًا على تسميات إنجليزية في مخرجات netsh (مثل Rule Name وEnabled وAction)، وهي تختلف على واجهة ويندوز العربية أو أي لغة غير إنجليزية. لا يمكن الوثوق بنتيجة \"لا توجد قواعد حظر متعارضة\" حتى يُحل هذا القيد. راجع الدعم الفني.");
        }

        return NetshFirewallOutputParser.Parse(result.StandardOutput);
    }

    /// <summary>
    /// بحث عن قاعدة سماح موجودة لنفس مسار التطبيق ضمن نطاق المنافذ المحدد.
    /// </summary>
    public async Task<FirewallRuleInfo?> FindMatchingAllowRuleAsync(
        string exePath, int portStart, int portEnd, CancellationToken cancellationToken = default)
    {
        IReadOnlyList<FirewallRuleInfo> rules = await GetAllRulesAsync(cancellationToken).ConfigureAwait(false);
        return FirewallRuleQueries.FindMatchingAllowRule(rules, exePath, portStart, portEnd);
    }

    /// <summary>بحث عن قواعد حظر لنفس مسار التطبيق.</summary>
    public async Task<IReadOnlyList<FirewallRuleInfo>> FindConflictingBlockRulesAsync(
        string exePath, CancellationToken cancellationToken = default)
    {
        IReadOnlyList<FirewallRuleInfo> rules = await GetAllRulesAsync(cancellationToken).ConfigureAwait(false);
        return FirewallRuleQueries.FindConflictingBlockRules(rules, exePath);
    }

    public Task<FirewallCommandResult> InstallAllowRuleAsync(
        string exePath,
        int portStart,
        int portEnd,
        CancellationToken cancellationToken = default)
    {
        // A single port is written as "8080" and a range as "8080-8090"; ports are not validated
        // or ordered here.
        string localPort = portStart == portEnd
            ? portStart.ToString(CultureInfo.InvariantCulture)
            : string.Create(CultureInfo.InvariantCulture, $"{portStart}-{portEnd}");

        // The rule is limited to TCP, private and domain profiles, and the local subnet, with edge
        // traversal blocked.
        string arguments = string.Create(
            CultureInfo.InvariantCulture,
            $"advfirewall firewall add rule name=\"{FirewallPaths.RuleName}\" dir=in action=allow program=\"{StripQuotes(exePath)}\" protocol=TCP localport={localPort} profile=private,domain remoteip=localsubnet edge=no");

        return RunNetshAsync(arguments, cancellationToken);
    }

    public Task<FirewallCommandResult> RemoveRuleAsync(
        string ruleName, CancellationToken cancellationToken = default)
        => RunNetshAsync(
            string.Create(CultureInfo.InvariantCulture, $"advfirewall firewall delete rule name=\"{StripQuotes(ruleName)}\" "),
            cancellationToken);

    // قيمة داخل وسيط netsh بين علامتي اقتباس لا يجوز أن تحوي علامة اقتباس تُنهيه.
    private static string? StripQuotes(string? value)
        => value?.Replace("\"", string.Empty, StringComparison.Ordinal);

    private static async Task<FirewallCommandResult> RunNetshAsync(
        string arguments, CancellationToken cancellationToken)
    {
        using Process process = new()
        {
            StartInfo = new ProcessStartInfo("netsh", arguments)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            }
        };

        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The timeout covers reading output and waiting for exit together, not each step
        // separately.
        linked.CancelAfter(CommandTimeout);

        process.Start();

        // The exit code is not checked here, so netsh failure only shows up in the returned
        // result.
        try
        {
            // يُقرأ الخرجان معًا حتى لا تتوقف العملية عند امتلاء أحدهما.
            Task<string> stdoutTask = process.StandardOutput.ReadToEndAsync(linked.Token);
            Task<string> stderrTask = process.StandardError.ReadToEndAsync(linked.Token);

            // Waiting for exit before awaiting the reads still cannot deadlock, because both
            // streams are already being drained.
            await process.WaitForExitAsync(linked.Token).ConfigureAwait(false);

            string stdout = await stdoutTask.ConfigureAwait(false);
            string stderr = await stderrTask.ConfigureAwait(false);

            return new FirewallCommandResult(
                Succeeded: process.ExitCode == 0,
                ExitCode: process.ExitCode,
                StandardOutput: stdout,
                StandardError: stderr);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // انتهت المهلة: تُنهى العملية ويُبلَّغ عن المهلة.
            TryKill(process);
            // The message includes the full netsh arguments, which contain the program path.
            throw new TimeoutException(string.Create(
                CultureInfo.InvariantCulture,
                $"netsh did not finish within {CommandTimeout.TotalSeconds:0} seconds for arguments: {arguments}"));
        }
        catch (OperationCanceledException)
        {
            TryKill(process);
            throw;
        }
    }

    private static void TryKill(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                // The whole process tree is killed so no child of netsh is left running after a
                // timeout or cancellation.
                process.Kill(entireProcessTree: true);
            }
        }
        catch (InvalidOperationException)
        {
            // العملية انتهت بالفعل.
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // تعذّر إنهاء العملية.
        }
    }
}
