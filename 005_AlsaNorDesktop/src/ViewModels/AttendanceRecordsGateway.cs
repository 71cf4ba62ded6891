using AlsaNor.Attendance.CheckIn;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// قراءة سجلّ الحضور من مخزن أحداث الحضور.
/// </summary>
public sealed class AttendanceRecordsGateway : IAttendanceRecordsGateway
{
    /// <summary>
    /// The range contract is inclusive start and exclusive end. This class passes both bounds
    /// through unchanged, and the monthly split depends on it.
    /// </summary>
    private readonly AttendanceEventStore _events;

    /// <param name="events">مخزن أحداث الحضور.</param>
    public AttendanceRecordsGateway(AttendanceEventStore events)
    {
        ArgumentNullException.ThrowIfNull(events);
        _events = events;
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<AttendanceEventRecord>> ReadBetweenAsync(
        long fromUnixMsInclusive,
        long toUnixMsExclusive,
        CancellationToken cancellationToken = default)
    {
        // النهر كلّه مفوَّض إلى مخزن الأحداث — لا منطق هنا.
        return _events.ListAllBetweenAsync(fromUnixMsInclusive, toUnixMsExclusive, cancellationToken);
    }
}
