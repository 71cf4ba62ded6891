/*
 * Defines immutable record shapes for prescriptions: a per-prescription summary row for the
 * pharmacy queue, and a full detail with its lines whose Arabic status label and unchecked-line
 * count are derived on each read.
 */
using Microsoft.Data.Sqlite;

namespace AlsaNor.Data.Prescriptions;

/// <summary>
/// Header for the pharmacy queue.
/// </summary>
public sealed record PrescriptionQueueRow(
    Guid Id,
    string PatientNameAr,
    string ReviewedByNameAr,
    long ReviewedAtUtcMs,
    long TotalMilli,
    int LineCount,
    int UncheckedCount);

/// <summary>
/// Full prescription + lines, shaped for the checker / editor.
/// </summary>
public sealed record PrescriptionDetail(
    Guid Id,
    string PatientNameAr,
    string PrescriptionDate,
    string Status,
    Guid? ReviewedByUserId,
    string ReviewedByNameAr,
    long TotalMilli,
    IReadOnlyList<PrescriptionLine> Lines)
{
    public string StatusAr => PrescriptionStatuses.LabelAr(Status);

    /// <summary>
    /// Recomputed on every access by scanning Lines, so it tracks the list as given; three lines
    /// with one checked yields 2, an empty list yields 0.
    /// </summary>
    public int UncheckedCount
    {
        get
        {
            int n = 0;
            foreach (PrescriptionLine line in Lines)
            {
                if (!line.IsChecked)
                {
                    n++;
                }
            }
            return n;
        }
    }
}
