using AlsaNor.Data.Audit;
using AlsaNor.Data.Reports;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// قراءة سجلّ التدقيق وتحقُّق السلسلة. القراءة
/// (<see cref="AuditLogReader"/>) والتحقّق (<see cref="AuditChainVerifier"/>)
/// كلاهما لا يكتب قيداً.
/// </summary>
public interface IAuditLogGateway
{
    /// <summary>تُعيد صفحة من قيد التدقيق بعد الترشيح.</summary>
    /// <param name="query">عقد القراءة الثابت.</param>
    /// <param name="cancellationToken">قطع الإيقاف.</param>
    /// <returns>الصفحة وإجمالي الموافقين بلا حدّ.</returns>
    Task<AuditLogPage> ReadAsync(AuditLogQuery query, CancellationToken cancellationToken = default);

    /// <summary>يتحقّق من السلسلة (hash chain) على كامل السجلّ.</summary>
    /// <param name="cancellationToken">قطع الإيقاف.</param>
    /// <returns>النتيجة — سليمة أم انكسار عند أوّل صفّ فاسد.</returns>
    Task<AuditChainVerification> VerifyChainAsync(CancellationToken cancellationToken = default);
}
