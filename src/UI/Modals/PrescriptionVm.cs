/*
 * Lists each scheduled item as "name · schedule label", and makes the form mandatory if any item's
 * schedule requires a prescription. Picking a saved doctor copies that doctor's name and
 * registration number into fields that can still be edited. Save passes a Prescription to the
 * callback only when it is complete. Skip passes null, and only when nothing requires a
 * prescription. The modal is closed before the callback runs.
 */
using CymeNia.Books;
using CymeNia.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CymeNia.UI.Modals;

/// <summary>
/// Schedule H1/H/X have to go out on a prescription. This asks for the
/// doctor and the patient and puts them on the bill. A doctor who is
/// already on the Doctors page can be picked instead of typed.
/// </summary>
public sealed partial class PrescriptionVm : ModalVm
{
    private readonly Action<Prescription?> _done;

    public PrescriptionVm(
        Shell shell, IReadOnlyList<Item> scheduled, string patient, Action<Prescription?> done) : base(shell)
    {
        _done = done;
        Medicines = scheduled.Select(i => i.Name + " · " + Catalog.ScheduleLabel(i.Schedule)).ToList();
        // One item that needs a prescription is enough; this flag drives Heading, Optional and
        // whether Skip does anything.
        Required = scheduled.Any(i => Catalog.PrescriptionRequired(i.Schedule));
        PatientName = patient;
        // Doctors are read once, at construction, and sorted by name for the picker.
        Doctors = shell.Books.Doctors.Values.OrderBy(d => d.Name).ToList();
    }

    public List<string> Medicines { get; }
    public bool Required { get; }
    public bool Optional => !Required;
    public List<Doctor> Doctors { get; }

    public string Heading => Required
        ? "Schedule H1 — the doctor and the patient must go on the bill"
        : "Prescription medicines — record the doctor and the patient";

    [ObservableProperty] private Doctor? pickedDoctor;
    partial void OnPickedDoctorChanged(Doctor? value)
    {
        // Clearing the pick leaves whatever was already in the doctor fields.
        if (value is null) return;
        DoctorName = value.Name;
        DoctorRegNo = value.RegNo;
    }

    [ObservableProperty] private string doctorName = "";
    [ObservableProperty] private string doctorRegNo = "";
    [ObservableProperty] private string patientName = "";
    [ObservableProperty] private string patientAge = "";
    [ObservableProperty] private string rxNo = "";
    [ObservableProperty] private string error = "";

    public override void Submit()
    {
        Save();
    }

    [RelayCommand]
    private void Save()
    {
        var rx = new Prescription(DoctorName, DoctorRegNo, PatientName, PatientAge, RxNo);
        // Prescription.Complete decides whether the form is filled in enough; when it is not, the
        // modal stays open with this message.
        if (!rx.Complete) { Error = "Type the doctor's name and the patient's name."; return; }
        // The modal closes first, so the callback runs after it is gone.
        Close();
        _done(rx);
    }

    [RelayCommand]
    private void Skip()
    {
        // When a prescription is required, Skip is ignored, so this path never reports null for
        // such a bill.
        if (Required) return;
        Close();
        _done(null);
    }
}
