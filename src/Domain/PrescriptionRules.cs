/*
 * Records that carry prescription, buyer and sale-result data; a prescription counts as complete
 * once doctor and patient names are non-blank.
 */
using CymeNia.Books;

namespace CymeNia.Domain;

public sealed record Prescription(string DoctorName, string DoctorRegNo, string PatientName, string PatientAge, string RxNo)
{
    /// <summary>
    /// Names that are only whitespace count as missing; the registration number, age and Rx number
    /// are not checked.
    /// </summary>
    public bool Complete => DoctorName.Trim().Length > 0 && PatientName.Trim().Length > 0;
}

public sealed record Buyer(string Name, string Mobile, string? PartyId);

public sealed record SaleResult(Invoice Invoice, Books.Change Change, string Token);
