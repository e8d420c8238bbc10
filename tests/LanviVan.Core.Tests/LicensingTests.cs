/*
 * Exercises licence checking and the trial clock through the verifier, the payload reader, the
 * trial codec and the LicenseService that joins them. Licence and trial files go to the per-test
 * Folder, and an in-memory registry holds the second copy of the trial record. Every service from
 * Service() reads the mutable _now through its clock, so a test moves time by reassigning _now
 * between calls. The verifier key is 32 hashed bytes with no private half, so every licence test
 * here ends in a refusal. Trial tests check that a finished, damaged or deleted record cannot
 * start a second trial.
 */
using System.Security.Cryptography;
using System.Text;
using LanviVan.Core.Licensing;

namespace LanviVan.Core.Tests;

public sealed class LicensingTests : TempFolderTest
{
    // Arbitrary bytes standing in for a public key. No private half exists for them, so nothing
    // here can sign a licence; they only let the verifier get past "this build has no key".
    private static readonly byte[] NotAKey = SHA256.HashData(Encoding.UTF8.GetBytes("not a real key"));
    /// <summary>
    /// Release date passed to both the service and Verify; each payload here that carries
    /// updatesUntil puts it after this date.
    /// </summary>
    private static readonly DateOnly Release = new(2026, 6, 1);

    /// <summary>
    /// Registry copy of the trial record; tests read or overwrite Text directly to edit or erase
    /// that copy.
    /// </summary>
    private readonly MemoryRegistry _registry = new();
    /// <summary>
    /// The clock lambda in Service() reads this field on every call, so reassigning _now moves time
    /// for a service that already exists.
    /// </summary>
    private DateTimeOffset _now = new(2026, 7, 1, 9, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Rebuilt on each access, always under Folder; the Jobs folder is what the installation-hint
    /// test fills.
    /// </summary>
    private LicensePaths Paths => new(
        Path.Combine(Folder, "license.txt"),
        Path.Combine(Folder, "trial.txt"),
        Path.Combine(Folder, "Jobs"),
        Path.Combine(Folder, "Procedures"));

    /// <summary>
    /// writeRegistry is true, so a started trial is written to _registry as well as to the trial
    /// file; the default verifier has no key.
    /// </summary>
    private LicenseService Service(LicenseVerifier? verifier = null) =>
        new(Paths, _registry, writeRegistry: true, verifier ?? new LicenseVerifier(null), Release, clock: () => _now);

    /// <summary>
    /// Licence layout: a header line with the id, then base64url of the JSON payload, a dot and
    /// base64url of the signature, each line ending in CRLF.
    /// </summary>
    private static string LicenseText(string json, byte[] signature) =>
        LicenseCodec.HeaderPrefix + " T-1\r\n"
        + LicenseCodec.ToBase64Url(Encoding.UTF8.GetBytes(json)) + "." + LicenseCodec.ToBase64Url(signature) + "\r\n";

    private const string Payload =
        """{"version":1,"id":"T-1","edition":"technician","name":"Shop","seats":1,"updatesUntil":"2027-01-01"}""";

    [Fact]
    public void ThisBuildCannotCheckLicencesAndSaysSoForLicenceShapedText()
    {
        // The production verifier in this build carries no key, so even licence-shaped text is
        // refused with NoKeyInThisBuild, nothing is saved and technician features stay off.
        var service = new LicenseService(Paths, null, false, LicenseVerifier.Production(), Release, clock: () => _now);
        Assert.False(service.CanCheckLicenses);

        var entered = service.Enter(LicenseText(Payload, new byte[64]));

        Assert.False(entered.Saved);
        Assert.Equal(LicenseStatus.NoKeyInThisBuild, entered.Check.Status);
        Assert.False(File.Exists(Paths.LicenseFile));
        Assert.False(entered.Access.CanUseTechnicianFeatures);
    }

    /// <summary>
    /// Empty and Malformed are decided without touching a key, so the keyless verifier and the one
    /// holding NotAKey must give the same status.
    /// </summary>
    [Theory]
    [InlineData(null, LicenseStatus.Empty)]
    [InlineData("   ", LicenseStatus.Empty)]
    [InlineData("Dear shop, here is your licence: see attached", LicenseStatus.Malformed)]
    [InlineData("abc.", LicenseStatus.Malformed)]
    public void TextThatIsNotALicenceIsRefusedWithItsStatusEvenWithoutAKey(string? text, LicenseStatus expected)
    {
        Assert.Equal(expected, new LicenseVerifier(null).Verify(text, Release).Status);
        Assert.Equal(expected, new LicenseVerifier(NotAKey).Verify(text, Release).Status);
    }

    /// <summary>
    /// A random 64-byte signature cannot verify against NotAKey, so a valid-looking payload and a
    /// wrong version both come back Tampered; the payload that names a keyId comes back WrongKey
    /// instead.
    /// </summary>
    [Theory]
    [InlineData(Payload, LicenseStatus.Tampered)]
    [InlineData("""{"version":2,"id":"T-1","edition":"home","name":"Shop"}""", LicenseStatus.Tampered)]
    [InlineData("""{"version":1,"id":"T-1","edition":"technician","name":"Shop","updatesUntil":"2027-01-01","keyId":"00112233aabbccdd"}""", LicenseStatus.WrongKey)]
    public void ASignatureThatDoesNotCheckOutIsRefusedBeforeTheContentsAreBelieved(string json, LicenseStatus expected)
    {
        // A wrong version or edition is only judged once the signature holds, so unsigned contents
        // can never get as far as being read.
        var check = new LicenseVerifier(NotAKey).Verify(LicenseText(json, RandomNumberGenerator.GetBytes(64)), Release);

        Assert.Equal(expected, check.Status);
        Assert.False(check.IsValid);
        Assert.Null(check.License);
    }

    /// <summary>
    /// Technician with zero seats is accepted, while zero seats on business, a blank id or a
    /// missing updatesUntil are not.
    /// </summary>
    [Theory]
    [InlineData("""{"version":1,"id":"A","edition":"technician","name":"N","seats":0,"updatesUntil":"2027-01-01"}""", true)]
    [InlineData("""{"version":1,"id":"A","edition":"business","name":"N","seats":0,"updatesUntil":"2027-01-01"}""", false)]
    [InlineData("""{"version":1,"id":" ","edition":"technician","name":"N","seats":1,"updatesUntil":"2027-01-01"}""", false)]
    [InlineData("""{"version":1,"id":"A","edition":"technician","name":"N","seats":1}""", false)]
    public void LicencePayloadMustHoldWhatALicenceNeeds(string json, bool wellFormed)
    {
        Assert.Equal(wellFormed, LicenseInfo.FromJsonBytes(Encoding.UTF8.GetBytes(json))!.IsWellFormed);
    }

    /// <summary>
    /// Null is the result for text that is not a JSON object or has an unreadable updatesUntil, as
    /// opposed to a parsed licence that merely fails IsWellFormed.
    /// </summary>
    [Theory]
    [InlineData("not json")]
    [InlineData("""{"updatesUntil":"someday"}""")]
    [InlineData("[1,2]")]
    public void PayloadThatIsNotALicenceReadsAsNone(string json)
    {
        Assert.Null(LicenseInfo.FromJsonBytes(Encoding.UTF8.GetBytes(json)));
    }

    /// <summary>
    /// The trial starts at 2026-07-01 09:00 UTC, so 14 days puts its end on 2026-07-15.
    /// </summary>
    [Fact]
    public void TrialStartsOnceRunsFourteenDaysAndEnds()
    {
        var service = Service();
        Assert.Equal(AccessKind.TrialNotStarted, service.Evaluate().Kind);

        var started = service.StartTrialIfNotStarted();
        Assert.Equal(AccessKind.Trial, started.Kind);
        Assert.Equal(14, started.Trial.DaysLeft);
        Assert.Equal(new DateOnly(2026, 7, 15), started.Trial.EndsOn);
        Assert.NotNull(_registry.Text);
        Assert.True(File.Exists(Paths.TrialFile));

        // 07-01 plus 13 days is 07-14, one day before the end date.
        _now = _now.AddDays(13);
        Assert.Equal(1, service.Evaluate().Trial.DaysLeft);
        // Starting again while it runs changes nothing.
        Assert.Equal(1, service.StartTrialIfNotStarted().Trial.DaysLeft);

        _now = _now.AddDays(1);
        var ended = service.Evaluate();
        Assert.Equal(AccessKind.TrialEnded, ended.Kind);
        Assert.Equal(TrialEndReason.TimeUp, ended.Trial.EndReason);
        Assert.Equal(AccessKind.TrialEnded, service.StartTrialIfNotStarted().Kind);
    }

    /// <summary>
    /// Day 20 is 07-21, past the end; stepping back 19 days lands on 07-02, inside the old window,
    /// yet the trial stays ended and the clock is flagged.
    /// </summary>
    [Fact]
    public void MovingTheClockBackAfterTheTrialEndedDoesNotRevertIt()
    {
        var service = Service();
        service.StartTrialIfNotStarted();
        _now = _now.AddDays(20);
        service.Evaluate();

        _now = _now.AddDays(-19);
        var access = service.Evaluate();

        Assert.Equal(AccessKind.TrialEnded, access.Kind);
        Assert.True(access.Trial.ClockLooksWrong);
    }

    [Fact]
    public void DeletingTheTrialFileDoesNotStartANewTrial()
    {
        var service = Service();
        service.StartTrialIfNotStarted();
        _now = _now.AddDays(20);
        service.Evaluate();

        // Only the file copy is removed; the registry copy still holds the used trial.
        File.Delete(Paths.TrialFile);
        var access = service.StartTrialIfNotStarted();

        Assert.Equal(AccessKind.TrialEnded, access.Kind);
        // The registry copy wrote the file back.
        Assert.Equal(TrialSlot.Valid, TrialCodec.Decode(File.ReadAllText(Paths.TrialFile)).Slot);
    }

    /// <summary>
    /// Both copies of the record are damaged first, then both are erased with a job file left
    /// behind; neither state may start a fresh trial.
    /// </summary>
    [Fact]
    public void ARecordNoOneCanReadOrJobsWithoutARecordCountAsATrialAlreadyUsed()
    {
        var service = Service();
        service.StartTrialIfNotStarted();
        var text = _registry.Text!;
        // One changed character breaks the checksum.
        var edited = text[..^1] + (text[^1] == '0' ? '1' : '0');
        _registry.Text = edited;
        File.WriteAllText(Paths.TrialFile, edited);

        var damaged = service.StartTrialIfNotStarted();
        Assert.Equal(AccessKind.TrialEnded, damaged.Kind);
        Assert.Equal(TrialEndReason.AlreadyUsedHere, damaged.Trial.EndReason);

        // With no record anywhere, a .bfjob file in the Jobs folder is enough to count as earlier
        // use, and no new record is written to the registry.
        _registry.Text = null;
        File.Delete(Paths.TrialFile);
        Directory.CreateDirectory(Paths.JobsFolder);
        File.WriteAllText(Path.Combine(Paths.JobsFolder, "a.bfjob"), "x");

        var hinted = service.StartTrialIfNotStarted();
        Assert.Equal(AccessKind.TrialEnded, hinted.Kind);
        Assert.Equal(TrialEndReason.InstallationHint, hinted.Trial.EndReason);
        Assert.Null(_registry.Text);
    }

    /// <summary>
    /// An empty string, a truncated record and a record with an unexpected leading version field
    /// must all decode to something other than Valid.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("v1|x")]
    [InlineData("v2|2026-07-01T09:00:00.0000000+00:00|2026-07-01T09:00:00.0000000+00:00|2026-07-01|1|0000000000000000")]
    public void TrialTextThatIsNotARecordIsNeverValid(string text)
    {
        Assert.NotEqual(TrialSlot.Valid, TrialCodec.Decode(text).Slot);
    }

    /// <summary>
    /// Write always reports success; Read hands back whatever Text holds, and null means no record.
    /// </summary>
    private sealed class MemoryRegistry : ITrialRegistry
    {
        public string? Text { get; set; }

        public string? Read() => Text;

        public bool Write(string text)
        {
            Text = text;
            return true;
        }
    }
}
