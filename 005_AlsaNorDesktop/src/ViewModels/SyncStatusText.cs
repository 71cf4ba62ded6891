using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using AlsaNor.Data.Sync;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// The operator-facing words for the engine's honest health. Every string the user can read about
/// sync is Arabic, every one is derived from a <see cref="SyncSnapshot"/>, and none of them says
/// the data is safe when it is not. Pure and static so the gauge, the banner and the checkout hold
/// card can never drift apart in what they claim.
/// </summary>
public static class SyncStatusText
{
    /// <summary>The only claim this app ever makes that its data is somewhere safe.</summary>
    public const string SyncedAr = "متزامن";

    /// <summary>Deliberately calm: offline is an expected state, not a fault, and sales continue.</summary>
    public const string OfflineAr = "غير متصل — العمل محفوظ محليًا وسيُرفع تلقائيًا";

    /// <summary>
    /// Also the fallback for any severity or recovery state that Status does not name.
    /// </summary>
    public const string FailedAr = "فشل المزامنة";

    /// <summary>Present pull lag NEVER collapses into <see cref="SyncedAr"/> — that is the whole point.</summary>
    public const string LaggingAr = "المزامنة متأخّرة";

    public const string RecoveryRequiredAr = "بانتظار استرجاع من السحابة — البيع متوقّف مؤقتًا";

    public const string RecoveryInProgressAr = "جارٍ استرجاع أحدث حالة من السحابة… شاشة البيع معطّلة مؤقتًا";

    public const string NeverPulledAr = "لم يصل أي تحديث من السحابة إلى هذا الجهاز بعد";

    public const string NeverPushedAr = "لم يُقبل أي رفع من هذا الجهاز بعد";

    public const string EmergencyBannerAr = "تم تجاوز الاسترجاع مؤقتًا — بانتظار بيانات السحابة";

    /// <summary>
    /// The server has declared this device's enrolment revoked. Selling is NOT stopped, but the
    /// device has to be re-enrolled, and that is said here rather than left to be discovered as a
    /// stuck circle.
    /// </summary>
    public const string RevokedAr =
        "أُوقِفت مزامنة هذا الجهاز. البيع مستمر وكل عملية محفوظة محليّاً.";

    /// <summary>The server has suspended the whole pharmacy account, not just this device.</summary>
    public const string TenantSuspendedAr =
        "حساب الصيدلية موقوف مؤقتًا. البيع مستمر وكل عملية محفوظة محليّاً.";

    /// <summary>
    /// The device can no longer prove it is this enrolment. Re-linking the device fixes it.
    /// </summary>
    public const string UnauthenticatedAr =
        "انتهت جلسة المزامنة. أعد ربط الجهاز من شاشة المزامنة. البيع مستمر.";

    /// <summary>
    /// The gate sentences keep "البيع مستمر" because none of these account states stops selling.
    /// </summary>
    public const string AwaitingBaselineAr =
        "جارٍ رفع البيانات الأساسية إلى السحابة. البيع مستمر.";

    public const string HaltedSecurityAr =
        "تم إيقاف المزامنة لأسباب أمنية. البيع مستمر وكل عملية محفوظة محليّاً.";

    public const string HaltedIntegrityAr =
        "تم إيقاف المزامنة بعد فحص سلامة فاشل. البيع مستمر.";

    /// <summary>
    /// Maps the ACCOUNT gate's persisted state id to its honest sentence, or null when the gate is
    /// open.
    /// </summary>
    public static string? ForGateState(string gateState) => gateState switch
    {
        "sync_revoked" => RevokedAr,
        "tenant_suspended" => TenantSuspendedAr,
        "sync_unauthenticated" => UnauthenticatedAr,
        "awaiting_baseline" => AwaitingBaselineAr,
        "halted_security" => HaltedSecurityAr,
        "halted_integrity" => HaltedIntegrityAr,
        _ => null,
    };

    /// <summary>
    /// The one headline sentence. While no recovery is active the account gate speaks first; the
    /// recovery states come next, and otherwise the severity decides.
    /// </summary>
    public static string Status(SyncSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // The ACCOUNT gate dominates connectivity, so open it first.
        if (snapshot.Recovery == RecoveryState.NotNeeded)
        {
            string? gateSentence = ForGateState(snapshot.GateState);
            if (gateSentence is not null)
            {
                return gateSentence;
            }
        }

        if (snapshot.Recovery == RecoveryState.InProgress)
        {
            return RecoveryInProgressAr;
        }

        if (snapshot.Recovery == RecoveryState.Required)
        {
            return RecoveryRequiredAr;
        }

        if (snapshot.Recovery == RecoveryState.Bypassed)
        {
            return EmergencyBannerAr;
        }

        if (snapshot.Recovery == RecoveryState.Completed)
        {
            return "تمّت الاستعادة";
        }

        if (snapshot.Recovery == RecoveryState.Failed)
        {
            return FailedAr;
        }

        // Any severity other than the three named, including values added later, reads as a
        // failure and never as synced.
        return snapshot.Severity switch
        {
            SyncSeverity.Ok => SyncedAr,
            SyncSeverity.Info => OfflineAr,
            SyncSeverity.Warning => LaggingAr,
            _ => FailedAr,
        };
    }

    /// <summary>How many changes are waiting to reach the cloud, or empty when none are.</summary>
    public static string PendingBadge(int pendingCount)
    {
        // Zero and negative counts give an empty badge, so no "0 waiting" text appears.
        return pendingCount <= 0
            ? string.Empty
            : string.Format(CultureInfo.InvariantCulture, "{0} بانتظار الرفع", pendingCount);
    }

    /// <summary>
    /// The last successful push as an Arabic phrase, named for what the operator's question is:
    /// "did my sale get saved". It says when headquarters last ACCEPTED something from this device,
    /// not when this device last ASKED.
    /// </summary>
    public static string LastPush(SyncSnapshot snapshot, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        return snapshot.LastPushSuccessUtc is DateTimeOffset when
            ? "آخر رفع ناجح: " + Ago(now - when)
            : NeverPushedAr;
    }

    /// <summary>
    /// The last pull, named for what it proves: the local database has caught up with the server,
    /// so a tablet screen showing stock or a price is not older than that moment.
    /// </summary>
    public static string LastPull(SyncSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // Uses the snapshot's PullLag as given and takes no clock. A null lag means no pull has
        // ever succeeded.
        return snapshot.PullLag is TimeSpan lag
            ? "آخر تحديث من السحابة: " + Ago(lag)
            : NeverPulledAr;
    }

    /// <summary>The age of the oldest unsent change, as Arabic, or empty when nothing is waiting.</summary>
    public static string OldestPending(SyncSnapshot snapshot, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        return snapshot.OldestPendingUtc is DateTimeOffset when
            ? "أقدم عنصر معلّق منذ " + Ago(now - when)
            : string.Empty;
    }

    /// <summary>
    /// The operator-facing sentence for an unhealthy state, naming the OLDEST unsent change with its
    /// age. Empty while healthy, so a green screen can never carry an alarming sentence.
    /// </summary>
    public static string Banner(SyncSnapshot snapshot, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // Priority order: recovery, then dead-lettered work, then lost authentication, then
        // failure, then lag. Gate states are not consulted here; Status carries them.
        if (snapshot.Recovery == RecoveryState.InProgress)
        {
            return RecoveryInProgressAr;
        }

        if (snapshot.Recovery == RecoveryState.Required)
        {
            return "بانتظار استرجاع من السحابة — البيع متوقّف مؤقتًا"
                + " — وضع الطوارئ (يتطلب Owner PIN)";
        }

        if (snapshot.Recovery == RecoveryState.Bypassed)
        {
            return EmergencyBannerAr + ". ما بِيع أو عُدِّل من الويب قبل الاستعادة لا يظهر هنا بعد.";
        }

        // Dead-lettered items outrank connectivity because they are sales that will not upload on
        // their own. The value is shown in whole dinars.
        if (snapshot.DeadLetteredCount > 0)
        {
            return string.Format(CultureInfo.InvariantCulture,
                "{0} عمليات بقيمة {1} د.ع لم تُسجَّل وتحتاج مراجعة.",
                snapshot.DeadLetteredCount,
                MoneyText.FormatWholeDinars(AlsaNor.Core.Money.FromMilli(snapshot.DeadLetteredValueMinor)));
        }

        if (snapshot.Connectivity == ConnectivityState.Unauthenticated)
        {
            return "الخادم لم يعد يقبل هوية هذا الجهاز. لن تصل أي عملية جديدة إلى السحابة حتى تُعاد"
                + " المصادقة، والبيع مستمر وكل عملية محفوظة محليًا.";
        }

        if (snapshot.Severity == SyncSeverity.Critical)
        {
            // With no pending timestamp there is no age to name, so a sentence without a duration
            // is used.
            return snapshot.OldestPendingUtc is DateTimeOffset failedFrom
                ? string.Format(CultureInfo.InvariantCulture,
                    "لم تصل بياناتك إلى السحابة منذ {0}. إذا تعطّل هذا الجهاز الآن، لن تجد مبيعات هذه"
                    + " الفترة عند الدخول من الويب.",
                    Duration(now - failedFrom))
                : "المزامنة متوقّفة على هذا الجهاز. ما يُباع الآن لن يصل إلى السحابة حتى تُستأنف، والبيع"
                    + " مستمر وكل عملية محفوظة محليًا.";
        }

        if (snapshot.Severity == SyncSeverity.Warning)
        {
            // Pull lag is mentioned only above SyncSeverityLadder.WarningPullLag. A smaller lag
            // falls through to the oldest-pending sentence below.
            if (snapshot.PullLag is TimeSpan lag && lag > SyncSeverityLadder.WarningPullLag)
            {
                return string.Format(CultureInfo.InvariantCulture,
                    "لم يصل تحديث من السحابة منذ {0}. ما بِيع أو عُدِّل من الويب قد لا يظهر هنا،"
                    + " وقد تكون الكميات والأسعار على هذه الشاشة قديمة.",
                    Duration(lag));
            }

            // A null lag during Warning means nothing has ever been pulled. That gets its own sentence
            // instead of an age.
            if (snapshot.PullLag is null)
            {
                return "لم يصل أي تحديث من السحابة إلى هذا الجهاز بعد. ما بِيع أو عُدِّل من الويب لا"
                    + " يظهر على هذا الجهاز.";
            }

            return snapshot.OldestPendingUtc is DateTimeOffset laggedFrom
                ? string.Format(CultureInfo.InvariantCulture,
                    "أقدم عملية غير مرفوعة عمرها {0}. البيع مستمر وكل عملية محفوظة محليًا.",
                    Duration(now - laggedFrom))
                : "المزامنة متأخّرة. البيع مستمر وكل عملية محفوظة محليًا.";
        }

        return string.Empty;
    }

    /// <summary>The phrase the operator reads after asking a time question: "أقدم بيع غير مرفوع عمرُه 6 ساعات".</summary>
    public static string Ago(TimeSpan elapsed)
    {
        return "قبل " + Duration(elapsed);
    }

    /// <summary>A whole-unit Arabic duration, rounded down. Seconds are never shown: to the operator "47 seconds" reads as a bug, not as honesty.</summary>
    public static string Duration(TimeSpan elapsed)
    {
        // A timestamp ahead of the clock gives a negative span, shown as "الآن" rather than a
        // negative count.
        if (elapsed < TimeSpan.Zero)
        {
            return "الآن";
        }

        // Each unit is truncated, not rounded. 59.9 minutes gives 59 minutes, 90 minutes gives "1
        // ساعة", and 47 hours gives "1 يوم".
        long minutes = (long)elapsed.TotalMinutes;
        // Zero up to just under one minute shows as "less than a minute".
        if (minutes < 1)
        {
            return "أقل من دقيقة";
        }

        if (minutes < 60)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} دقيقة", minutes);
        }

        long hours = (long)elapsed.TotalHours;
        if (hours < 24)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} ساعة", hours);
        }

        return string.Format(CultureInfo.InvariantCulture, "{0} يوم", (long)elapsed.TotalDays);
    }
}
