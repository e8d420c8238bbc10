namespace LanviVan.Core.Jobs;

/// <summary>
/// One line of the shop's price list. These live apart from a customer's invoice: they are
/// the shop's own list, so changing a price here must never reach back and reprice a job that was
/// closed months ago.
/// </summary>
public sealed class PriceItem
{
    public string Id { get; set; } = JobRecord.NewId();
    public string Name { get; set; } = string.Empty;
    public BillingItemKind Kind { get; set; } = BillingItemKind.Service;
    public decimal DefaultPrice { get; set; }
    public bool Taxable { get; set; } = true;

    /// <summary>
    /// MemberwiseClone is a shallow copy. It is enough here only while every field is a string, a
    /// value type or an enum.
    /// </summary>
    public PriceItem Copy() => (PriceItem)MemberwiseClone();
}

/// <summary>The shop's price list as it sits on disk.</summary>
public sealed class PriceListFile
{
    public const int CurrentFormat = 1;

    public int Format { get; set; } = CurrentFormat;
    public System.Collections.Generic.List<PriceItem> Items { get; set; } = new();
}

/// <summary>
/// Keeps the shop's price list beside the shop details. Items a job actually used never depend on
/// this file, so it can change freely.
/// </summary>
public sealed class PriceListStore
{
    public const string FileName = "price-list.json";
    public const string UnreadableFileName = "price-list.unreadable.json";
    /// <summary>
    /// The longest a name may be, checked in <see cref="Problems"/>. A pasted name must never be able
    /// to run off the edge of an invoice.
    /// </summary>
    public const int MaxNameLength = 120;
    private const string LogId = "jobs";

    /// <summary>
    /// Indented for reading, with enums written by name.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    private readonly LanviVan.Core.Logging.ActionLogger? _logger;

    public PriceListStore(LanviVan.Core.Logging.ActionLogger? logger = null, string? folder = null)
    {
        _logger = logger;
        Folder = folder ?? LanviVan.Core.Logging.LogPaths.Shop;
    }

    public string Folder { get; }
    public string FilePath => System.IO.Path.Combine(Folder, FileName);

    /// <summary>
    /// The saved list, or the starter one when there is nothing saved or it cannot be read.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<PriceItem> Load()
    {
        try
        {
            if (!System.IO.File.Exists(FilePath))
            {
                return Starter();
            }
            var file = System.Text.Json.JsonSerializer.Deserialize<PriceListFile>(System.IO.File.ReadAllText(FilePath), Json);
            if (file?.Items is null)
            {
                return Starter();
            }
            return file.Items
                .Where(i => i is not null && !string.IsNullOrWhiteSpace(i.Name))
                .Select(Clean)
                .Take(200)
                .ToList();
        }
        catch (System.Text.Json.JsonException ex)
        {
            // Only a JSON parse failure sets the file aside. A read failure leaves the file where
            // it is and just shows the starter list.
            SetAside(ex.Message);
            return Starter();
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
        {
            _logger?.Warning("Could not read the price list, so the starter items are shown.", LogId, ex.Message);
            return Starter();
        }
    }

    /// <summary>
    /// What is wrong with the list before it is written, so a screen can show a known cause instead
    /// of a plain failure.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> Problems(System.Collections.Generic.IEnumerable<PriceItem> items)
    {
        var problems = new System.Collections.Generic.List<string>();
        var list = items.ToList();
        // The limit of 200 here must match the Take in Load.
        if (list.Count > 200)
        {
            problems.Add($"The price list can hold up to {200} items.");
        }
        if (list.Any(i => string.IsNullOrWhiteSpace(i.Name)))
        {
            problems.Add("Every item on the price list needs a name.");
        }
        // Names are trimmed before their length is measured. That matches Clean, which trims
        // before saving.
        if (list.Any(i => i.Name.Trim().Length > MaxNameLength))
        {
            problems.Add($"Item names can be up to {MaxNameLength} characters.");
        }
        // The limit of 10,000,000 applies to prices above it as well as below zero, but both share
        // the message about prices below zero.
        if (list.Any(i => i.DefaultPrice < 0 || i.DefaultPrice > BillingMath.MaxUnitPrice))
        {
            problems.Add("Prices cannot be below zero.");
        }
        return problems;
    }

    /// <returns>False with the reason in the log, never an exception out into the screen.</returns>
    public bool Save(System.Collections.Generic.IEnumerable<PriceItem> items)
    {
        // Clean works on copies, so the caller's items are never changed, even when a new id is
        // given.
        var cleaned = items.Select(Clean).ToList();
        // Problems is given the cleaned copies, so a name with spaces around it is judged after
        // trimming.
        if (Problems(cleaned).Count > 0)
        {
            return false;
        }
        try
        {
            System.IO.Directory.CreateDirectory(Folder);
            var path = FilePath;
            // This writes to a temporary file and then swaps it in, the same way JobStore does. A
            // failed write leaves the old list whole.
            var writing = path + ".tmp";
            System.IO.File.WriteAllText(writing, System.Text.Json.JsonSerializer.Serialize(
                new PriceListFile { Items = cleaned }, Json));
            System.IO.File.Move(writing, path, overwrite: true);
            _logger?.Action("Saved the price list", LogId, null, FilePath);
            return true;
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
        {
            _logger?.Warning("Could not save the price list.", LogId, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Example starter items only, with no prices set.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<PriceItem> Starter() => new[]
    {
        new PriceItem { Id = "starter-diagnostic-fee", Name = "Diagnostic fee", Kind = BillingItemKind.Service },
        new PriceItem { Id = "starter-tune-up", Name = "Tune-up", Kind = BillingItemKind.Service },
        new PriceItem { Id = "starter-virus-removal", Name = "Virus removal", Kind = BillingItemKind.Service },
        new PriceItem { Id = "starter-data-backup", Name = "Data backup", Kind = BillingItemKind.Service },
        new PriceItem { Id = "starter-hourly-labor", Name = "Hourly labor", Kind = BillingItemKind.Labor },
    };

    private static PriceItem Clean(PriceItem item)
    {
        var copy = item.Copy();
        copy.Id = string.IsNullOrWhiteSpace(copy.Id) ? JobRecord.NewId() : copy.Id.Trim();
        copy.Name = (copy.Name ?? string.Empty).Trim();
        // An out-of-range number in the file, for example 99, falls back to Service rather than
        // being saved as is.
        if (!System.Enum.IsDefined(copy.Kind))
        {
            copy.Kind = BillingItemKind.Service;
        }
        return copy;
    }

    private void SetAside(string reason)
    {
        // Kept rather than silently overwritten, so the file can be worked out rather than lost.
        try
        {
            // Each bad file overwrites the previous copy, so only the most recent unreadable list
            // is kept.
            System.IO.File.Copy(FilePath, System.IO.Path.Combine(Folder, UnreadableFileName), overwrite: true);
            _logger?.Warning("The price list could not be read. It was kept as price-list.unreadable.json and the starter items are shown.",
                LogId, reason);
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
        {
            _logger?.Warning("The price list could not be read, and a copy could not be kept.", LogId, ex.Message);
        }
    }
}
