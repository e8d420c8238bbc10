namespace LanviVan.Core.Jobs;

/// <summary>Who the computer belongs to. Kept in the locked job file and never written to the log.</summary>
public sealed class JobCustomer
{
    public string Name { get; set; } = string.Empty;

    public string Phone { get; set; } = string.Empty;

    public string Email { get; set; } = string.Empty;
}
