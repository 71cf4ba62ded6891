using System.Globalization;
using Microsoft.Extensions.Logging;
using AlsaNor.Core.Time;

namespace AlsaNor.Desktop.Diagnostics;

/// <summary>
/// What the shell shows after an unhandled exception, and what it logs: the crash
/// panel's Arabic message and the exception text for the support log.
/// </summary>
/// <param name="ReportNumber">The crash time in UTC as yyMMdd.HHmmss — what the cashier
/// reads out to support.</param>
/// <param name="MessageAr">The Arabic line the crash panel shows.</param>
/// <param name="Detail">The full exception text, for the support engineer.</param>
public sealed record CrashReport(string ReportNumber, string MessageAr, string Detail);

/// <summary>
/// What to do with an unhandled exception: log it with its report number and the draft's fate,
/// and build the report the shell shows.
/// </summary>
public sealed class CrashReporter
{
    private readonly ILogger<CrashReporter> _logger;
    private readonly IClock _clock;

    public CrashReporter(ILogger<CrashReporter> logger, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(clock);
        _logger = logger;
        _clock = clock;
    }

    /// <summary>Log the failure at critical with its report number and the draft
    /// rescue's outcome, and build the report the crash panel shows.</summary>
    public CrashReport Capture(Exception exception, string contextAr, DraftRescue rescue)
    {
        ArgumentNullException.ThrowIfNull(exception);
        ArgumentNullException.ThrowIfNull(contextAr);

        // The number has one-second resolution, so two crashes within the same second share a
        // report number; the invariant culture keeps the digits Western whatever the UI culture
        // is.
        var reportNumber = DateTimeOffset.FromUnixTimeMilliseconds(_clock.UnixMillisecondsUtc())
            .ToString("yyMMdd.HHmmss", CultureInfo.InvariantCulture);

        // Logged before the message is built, so the failure reaches the support log even if
        // building the panel text fails.
        LoggerExtensions.LogCritical(_logger, exception,
            "FATAL {ReportNumber}: {Context} (draft rescue: {Rescue})",
            reportNumber, contextAr, rescue);

        // Each part ends in a newline so the rescue line always sits between the report number and
        // the instruction to call support.
        var message =
            "حدث خطأ غير متوقّع وسيُغلق البرنامج.\n" +
            $"رقم البلاغ: {reportNumber}\n" +
            DescribeRescue(rescue) + "\n" +
            "أبلغ الدعم الفني بهذا الرقم.";
        return new CrashReport(reportNumber, message, exception.ToString());
    }

    /// <summary>
    /// Any value other than the three named outcomes reads as "no sale was being prepared", so a
    /// new outcome added to the enum falls through to that text until it gets its own case.
    /// </summary>
    private static string DescribeRescue(DraftRescue rescue) => rescue switch
    {
        DraftRescue.Saved => "الفاتورة الجارية حُفظت وستُعرض عند إعادة التشغيل.",
        DraftRescue.LastCleanCopyKept =>
            "الفاتورة الجارية كانت معطّلة ولم تُحفظ؛ ستُعرض آخر نسخة سليمة منها عند إعادة التشغيل.",
        DraftRescue.Failed => "تعذّر حفظ الفاتورة الجارية — أعد إدخال أصنافها بعد إعادة التشغيل قبل استلام أي نقود.",
        _ => "لم تكن هناك فاتورة قيد الإعداد.",
    };
}
