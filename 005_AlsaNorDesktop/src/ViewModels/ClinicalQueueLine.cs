using System.Globalization;
using AlsaNor.Data.Prescriptions;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// One queue row for the window's list: the validated, undispensed prescription
/// the counter may release, named by its patient.
/// </summary>
public sealed record ClinicalQueueLine(PrescriptionQueueRow Row)
{
    /// <summary>The prescription's own id — the actions target this, never the patient's.</summary>
    public Guid PrescriptionId => Row.Id;

    /// <summary>The Arabic line the list shows: the patient's name and how many items.</summary>
    public string LabelAr => string.Create(CultureInfo.InvariantCulture, $"{Row.PatientNameAr} — {Row.LineCount} أصناف");
}
