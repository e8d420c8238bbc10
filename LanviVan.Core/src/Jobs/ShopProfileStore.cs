using System.Text.Json;
using LanviVan.Core.Logging;

namespace LanviVan.Core.Jobs;

/// <summary>
/// Reads and writes the one shop the report is being made for, and the
/// counter that gives a customer's work a tidy invoice number.
///
/// <para>
/// This is the only place the file format lives.
/// </para>
/// </summary>
public sealed class ShopProfileStore
{
    private const string LogId = "jobs";

    public const string FileName = "shop.json";

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>A lock, so two reports being made at once cannot draw the same invoice number.</summary>
    private static readonly object CounterGate = new();

    private readonly ActionLogger? _logger;

    public ShopProfileStore(ActionLogger? logger = null, string? folder = null)
    {
        _logger = logger;
        Folder = folder ?? LogPaths.Shop;
    }

    public string Folder { get; }

    public string FilePath => Path.Combine(Folder, FileName);

    /// <summary>The saved shop, or a blank one when there is nothing saved yet.</summary>
    public ShopProfile Load() => TryLoad(out var profile) ? profile : new ShopProfile();

    /// <summary>
    /// Whether the shop details could be read. When nothing is saved yet this
    /// still returns <c>true</c>, with a blank profile.
    /// </summary>
    public bool TryLoad(out ShopProfile profile)
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                profile = new ShopProfile();
                return true;
            }

            // A file holding the JSON literal null comes back as null here, and is treated as a
            // blank profile rather than a failure.
            profile = JsonSerializer.Deserialize<ShopProfile>(File.ReadAllText(FilePath), Json) ?? new ShopProfile();

            // A half-edited file must not be able to aim the report at a
            // file of its own choosing.
            if (profile.LogoFile is not null && !ShopLogo.IsOwnFileName(profile.LogoFile))
            {
                profile.LogoFile = null;
            }

            // Older or hand-edited files may leave these out, and the report code can then use
            // them without checking for null.
            profile.InvoicePrefix ??= string.Empty;
            profile.PaymentTerms ??= string.Empty;
            profile.TaxIdLine ??= string.Empty;
            profile.CurrencyCode ??= string.Empty;
            // A zero or negative counter would hand out a number that cannot be told apart from
            // one never set, so counting always starts at 1.
            if (profile.NextInvoiceNumber < 1) profile.NextInvoiceNumber = 1;

            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _logger?.Warning("Could not read the shop details, so the report uses none.", LogId, ex.Message);
            profile = new ShopProfile();
            return false;
        }
    }

    /// <summary>
    /// Hands out the next invoice number and remembers that it was used.
    ///
    /// <para>
    /// The counter is moved and saved the moment a number is given out, so
    /// there is nothing to remember.
    /// </para>
    ///
    /// <para>
    /// <paramref name="used"/> is the invoice numbers already on jobs the
    /// shop still has, so a number already in use is not handed out again.
    /// </para>
    /// </summary>
    public string? TakeInvoiceNumber(IEnumerable<string> used)
    {
        lock (CounterGate)
        {
            // An unreadable profile gives no number at all, rather than starting again from 1 and
            // repeating numbers already printed.
            if (!TryLoad(out var profile)) return null;

            // Only the counter is moved on; the prefix and the other details are written back
            // exactly as they were read.
            var (number, next) = InvoiceNumbers.Assign(profile.InvoicePrefix, profile.NextInvoiceNumber, used);
            profile.NextInvoiceNumber = next;

            try
            {
                Directory.CreateDirectory(Folder);

                // Written to a temporary file first and moved over, so a
                // half-written file never replaces the profile.
                var target = FilePath;
                var temp = target + ".tmp";
                // The temporary name is fixed, so this relies on the lock above to keep two
                // writers off it within this process.
                File.WriteAllText(temp, JsonSerializer.Serialize(profile, Json));
                File.Move(temp, target, overwrite: true);
                return number;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The number was worked out but not saved, so it is not returned either; handing
                // it out would let the next call give the same one.
                _logger?.Warning("Could not move the invoice counter on, so no invoice number was given out.", LogId, ex.Message);
                return null;
            }
        }
    }

    public bool Save(ShopProfile profile)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            // Unlike the invoice counter this writes the file in place, and it takes no lock, so a
            // save at the same moment as a number being taken can undo the counter step.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(profile, Json));
            _logger?.Action("Saved the shop details for customer reports", LogId, path: FilePath);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger?.Warning("Could not save the shop details.", LogId, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// The logo file on disk, or <see langword="null"/> when there is none
    /// or the file has gone.
    /// </summary>
    public string? LogoPath(ShopProfile profile)
    {
        var name = profile.LogoFile;
        // The name is checked again here, because a profile built in code rather than through
        // TryLoad has not been through that check.
        if (name is null || !ShopLogo.IsOwnFileName(name)) return null;

        var path = Path.Combine(Folder, name);
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// Copies a chosen image into the shop folder.
    ///
    /// <para>
    /// It is copied rather than pointed at, so the report keeps its logo
    /// after the person deletes the file they picked it from. Up to 1 MB, so
    /// it cannot silently make every report generation slow.
    /// </para>
    /// </summary>
    public LogoImportResult ImportLogo(string sourcePath)
    {
        try
        {
            var source = new FileInfo(sourcePath);
            if (!source.Exists)
            {
                return new LogoImportResult(false, "That file is no longer there.");
            }

            // The size is checked before reading, so a huge file is refused without being loaded
            // into memory.
            if (source.Length > ShopLogo.MaxBytes)
            {
                return new LogoImportResult(false, $"That image is too big. Pick one under {ShopLogo.MaxBytesText}.");
            }

            var bytes = File.ReadAllBytes(sourcePath);

            // The contents decide the format, not the name. A renamed file
            // cannot smuggle in something the report should not embed.
            var kind = ShopLogo.Detect(bytes);
            if (kind == LogoKind.None)
            {
                return new LogoImportResult(false, "That file is not a PNG or JPG image.");
            }

            // Checked again on the bytes actually read, since the file may have grown between the
            // size check and the read.
            if (bytes.LongLength > ShopLogo.MaxBytes)
            {
                return new LogoImportResult(false, $"That image is too big. Pick one under {ShopLogo.MaxBytesText}.");
            }

            Directory.CreateDirectory(Folder);
            var name = ShopLogo.FileNameFor(kind);

            // Swapping format should not leave the old one behind where
            // nothing reads it.
            foreach (var old in ShopLogo.OwnFileNames)
            {
                var oldPath = Path.Combine(Folder, old);
                if (File.Exists(oldPath)) File.Delete(oldPath);
            }

            var target = Path.Combine(Folder, name);
            // CreateNew fails if the file is already there; the deletes above are what let a
            // re-import of the same format succeed.
            using (var stream = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
            }

            _logger?.Action("Saved the shop logo for customer reports", LogId, path: target);
            return new LogoImportResult(true, "Logo saved.", name);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            _logger?.Warning("Could not save the shop logo.", LogId, ex.Message);
            return new LogoImportResult(false, "The logo could not be saved. The details are in the log.");
        }
    }

    public void RemoveLogo()
    {
        foreach (var name in ShopLogo.OwnFileNames)
        {
            // Each file is tried on its own, so one that cannot be deleted does not stop the other
            // from going.
            try
            {
                var path = Path.Combine(Folder, name);
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger?.Warning("Could not remove the shop logo.", LogId, ex.Message);
            }
        }
    }
}
