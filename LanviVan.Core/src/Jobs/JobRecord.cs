using System.Text.Json.Serialization;

namespace LanviVan.Core.Jobs;

/// <summary>
/// One customer's computer in the shop: who it belongs to, what they said, what they agreed to,
/// what was checked and done, how it measured before and after, and what it was billed.
/// </summary>
/// <remarks>
/// Saved as JSON inside a locked <c>.bfjob</c> file by <see cref="JobStore"/>. Every member is a
/// plain settable property with a default, so an older file with fields missing still reads; the
/// computed members are not saved.
/// </remarks>
public sealed class JobRecord
{
    /// <summary>The record format this program writes.</summary>
    public const int CurrentVersion = 1;

    /// <summary>The format the job was written in.</summary>
    public int Version { get; set; } = CurrentVersion;

    /// <summary>The job's identifier, which also names its file.</summary>
    public string Id { get; set; } = NewId();

    /// <summary>The shop's job number.</summary>
    public string Number { get; set; } = string.Empty;

    /// <summary>
    /// How the job is named on screen and in the log: by its number only, because the customer's
    /// details never go into the log.
    /// </summary>
    [JsonIgnore]
    public string Title => string.IsNullOrWhiteSpace(Number) ? "Job without a number" : "Job " + Number.Trim();

    public JobStatus Status { get; set; }

    public DateTimeOffset CreatedAt { get; set; }

    public DateTimeOffset? ClosedAt { get; set; }

    [JsonIgnore]
    public bool IsClosed => Status == JobStatus.Closed;

    public string TechnicianName { get; set; } = string.Empty;

    public JobCustomer Customer { get; set; } = new();

    public JobDevice Device { get; set; } = new();

    /// <summary>What the customer said was wrong, as they said it.</summary>
    public string ReportedProblem { get; set; } = string.Empty;

    /// <summary>The state the computer came in, as the technician saw it.</summary>
    public string IntakeNotes { get; set; } = string.Empty;

    public JobConsent Consent { get; set; } = new();

    /// <summary>The tools that looked at the computer, once each.</summary>
    public List<JobCheck> Checks { get; set; } = [];

    /// <summary>The work done, as recorded in History.</summary>
    public List<JobRun> Runs { get; set; } = [];

    public List<JobNote> Notes { get; set; } = [];

    /// <summary>The measurements taken when the job started.</summary>
    public JobSnapshot? Before { get; set; }

    /// <summary>The latest measurements, taken after work and at close.</summary>
    public JobSnapshot? After { get; set; }

    /// <summary>Customer reports made from this job, so deleting the job can delete them too.</summary>
    public List<string> ReportFiles { get; set; } = [];

    /// <summary>Estimate and invoice pages made from this job, for the same reason.</summary>
    public List<string> BillingFiles { get; set; } = [];

    public JobEstimate? Estimate { get; set; }

    /// <summary>Every invoice ever made for the job, voided ones included, oldest first.</summary>
    public List<JobInvoice> Invoices { get; set; } = [];

    /// <summary>
    /// The one invoice that is not void, or null. Only one live invoice is allowed per job, so
    /// voiding it is what lets a new one be made.
    /// </summary>
    [JsonIgnore]
    public JobInvoice? CurrentInvoice => Invoices.LastOrDefault(invoice => invoice is not null && !invoice.IsVoid);

    /// <summary>
    /// Written by a newer version of the program, with fields this one would drop on saving.
    /// </summary>
    [JsonIgnore]
    public bool IsFromNewerVersion => Version > CurrentVersion;

    /// <summary>A fresh identifier, for jobs and for billing lines and price items.</summary>
    public static string NewId() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// Mends a record just read from a file: a hand-edited or older file may hold nulls where this
    /// version always has a value, and billing documents need their own clean-up.
    /// </summary>
    public void UpgradeAfterLoad()
    {
        // A JSON null overrides the property defaults, so each is restored here.
        Id ??= string.Empty;
        Number ??= string.Empty;
        TechnicianName ??= string.Empty;
        ReportedProblem ??= string.Empty;
        IntakeNotes ??= string.Empty;
        Customer ??= new();
        Customer.Name ??= string.Empty;
        Customer.Phone ??= string.Empty;
        Customer.Email ??= string.Empty;
        Device ??= new();
        Device.Maker ??= string.Empty;
        Device.Model ??= string.Empty;
        Device.SerialNumber ??= string.Empty;
        Device.WindowsVersion ??= string.Empty;
        Consent ??= new();

        // Null entries inside a list are dropped rather than left for every reader to check.
        Checks = (Checks ?? []).Where(check => check is not null).ToList();
        Runs = (Runs ?? []).Where(run => run is not null).ToList();
        foreach (var run in Runs)
        {
            run.Lines = (run.Lines ?? []).Where(line => line is not null).ToList();
        }
        Notes = (Notes ?? []).Where(note => note is not null).ToList();
        foreach (var note in Notes)
        {
            note.Text ??= string.Empty;
        }
        ReportFiles = (ReportFiles ?? []).Where(path => !string.IsNullOrWhiteSpace(path)).ToList();
        BillingFiles = (BillingFiles ?? []).Where(path => !string.IsNullOrWhiteSpace(path)).ToList();
        if (Before is not null) Before.OpenItems ??= [];
        if (After is not null) After.OpenItems ??= [];

        Estimate?.Normalize();
        Invoices = (Invoices ?? []).Where(invoice => invoice is not null).ToList();
        foreach (var invoice in Invoices)
        {
            invoice.Normalize();
        }

        // Version 1 is the first format, so an older number only needs stamping forward. A newer
        // one is left alone so IsFromNewerVersion still stops it being saved over.
        if (Version < CurrentVersion)
        {
            Version = CurrentVersion;
        }
    }
}
