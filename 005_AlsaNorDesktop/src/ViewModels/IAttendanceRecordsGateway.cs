using AlsaNor.Attendance.CheckIn;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// قراءة سجلّ الحضور خلف عقد واحد يسهل زرعه. يُبنى على
/// <see cref="AttendanceEventStore.ListAllBetweenAsync"/>.
/// </summary>
public interface IAttendanceRecordsGateway
{
    /// <summary>
    /// كلّ حركة في النطاق.
    /// </summary>
    /// <param name="fromUnixMsInclusive">من الساعة (بما هي).</param>
    /// <param name="toUnixMsExclusive">إلى (خارج النطاق).</param>
    /// <param name="cancellationToken">قطع الإيقاف.</param>
    /// <returns>السجلّات.</returns>
    Task<IReadOnlyList<AttendanceEventRecord>> ReadBetweenAsync(
        long fromUnixMsInclusive,
        long toUnixMsExclusive,
        CancellationToken cancellationToken = default);
}
