namespace LanviVan.Core.Power;

using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using LanviVan.Core.Platform;


// Pure power-plan and restart evidence - the analysis half, no Win32.
// The machine is read elsewhere into a PowerFacts; every offer and warning below is decided from
// those facts alone, so a finding never sees the machine itself.


// Everything the page needs, read once. Immutable.
//
// Unknowns are null (or None / empty), never guessed: a field stays unknown when its read failed
// or does not apply (no battery, a desktop) - and the rules below treat null as "no finding".
public sealed record PowerFacts
{
	// Policy controls the power plans; every action on this page is refused.
	public required bool Managed { get; init; }
	/// <summary>
	/// Text shown with the refusal; may be null even when Managed is true.
	/// </summary>
	public string? ManagedDetail { get; init; }
	// The provider's own view of the active scheme; null when the read failed.
	public required Guid? ActiveScheme { get; init; }

	// The Balanced plan exists: what makes switching back to it possible.
	public required bool BalancedExists { get; init; }

	// The active scheme's processor-state maximum, % (VALUEINDEX) per source; null when that
	// source's read failed.
	public required int? ProcessorMaxAc { get; init; }
	/// <summary>
	/// Only the AC value drives OfferFullProcessor; this one is carried for display.
	/// </summary>
	public required int? ProcessorMaxDc { get; init; }

	// The performance mode Windows 11 computed (PowerGetEffectiveOverlayScheme); null pre-11,
	// when no overlay is in effect, or when the read failed.
	public required EffectivePowerMode? EffectiveMode { get; init; }

	// Current power source: true on mains, false on battery, null when unknown.
	public required bool? OnAc { get; init; }
	/// <summary>
	/// Null when unknown; OfferBalanced and the link rule then require OnAc to be true instead.
	/// </summary>
	public required bool? HasBattery { get; init; }

	// Windows build number; below Windows11Build the best-performance link is offered only on a
	// machine with a battery.
	public required int WindowsBuild { get; init; }

	/// <summary>
	/// Null when unread; FastStartup treats anything but true as off.
	/// </summary>
	public required bool? FastStartupOn { get; init; }

	// Fast Startup is set by policy: no Fast Startup finding is shown.
	public required bool FastStartupByPolicy { get; init; }

	// The hibernation image exists at all.
	public required bool HiberFilePresent { get; init; }

	// Hibernate is enabled.
	public required bool HibernateAvailable { get; init; }
	// Fast Startup is on offer on this machine: capable hardware AND hibernate enabled.
	public required bool FastStartupAvailable { get; init; }

	// What hiberfil.sys is, by inference: Full roughly equals RAM, Reduced a small fraction,
	// Unknown when either size could not be read.
	public HiberFileKind HiberFile { get; init; } = HiberFileKind.Unknown;
	/// <summary>
	/// Null when unread; ReducedSaving then offers no figure.
	/// </summary>
	public required long? HiberFileBytes { get; init; }

	// The pending-restart state.
	public RestartState Restart { get; init; } = RestartState.None;

	// First-seen time of the CURRENT pending restart; null when no restart is pending or the
	// marker is unavailable.
	public DateTimeOffset? RestartPendingSince { get; init; }

	// Kernel boot events; empty when the log could not be read (BootsProblem says why).
	public IReadOnlyList<KernelBoot> Boots { get; init; } = [];
	/// <summary>
	/// Null when the log was read, even if it held no boots.
	/// </summary>
	public string? BootsProblem { get; init; }

	/// <summary>
	/// Null leaves SystemDriveLevel null, so no smaller-file offer is made.
	/// </summary>
	public required long? SystemDriveFreeBytes { get; init; }
	/// <summary>
	/// May be null on its own; it is passed to DiskSpace.Classify as is.
	/// </summary>
	public required long? SystemDriveTotalBytes { get; init; }
}


// The boot history as far as Fast Startup is concerned: the last full boot, the oldest boot
// logged, and the fast starts since that full boot.
public sealed record RestartHistory(DateTimeOffset? LastFull, DateTimeOffset? OldestSeen, int FastStartsSinceFull)
{
	/// <summary>
	/// A non-empty log always sets OldestSeen, so this is false only for an empty one.
	/// </summary>
	public bool AnyRecorded => LastFull is not null || OldestSeen is not null;
}


// The tier-2 rules as pure decisions: rules take facts, never call Win32. Offering an action and
// refusing one are the same decision.
public static class PowerRules
{
	// The processor maximum, %, at which no reduction is in effect.
	public const int FullProcessor = 100;

	/// <summary>
	/// A restart pending on day 1 and checked on day 4 counts 3 days and qualifies.
	/// </summary>
	public const int RestartPendingDays = 3;                   // asked for, not taken
	public const int NoFullRestartDays = 14;                // Fast Startup in sustained use
	/// <summary>
	/// The build number at which Windows 11 begins; below it the best-performance link also
	/// requires a battery.
	/// </summary>
	public const int Windows11Build = 22000;

	// The registry key that holds the power schemes.
	public const string PowerSchemesKey = @"HKLM\SYSTEM\CurrentControlSet\Control\Power\User\PowerSchemes";

	// Offered on the Power saver plan when Balanced exists to go back to, on mains or on a
	// machine without a battery.
	public static bool OfferBalanced(PowerFacts f) => !f.Managed && f.ActiveScheme == PowerPlans.PowerSaver
		&& f.BalancedExists && (f.OnAc == true || f.HasBattery == false);

	// Below FullProcessor on mains, whenever the active scheme is known.
	public static bool OfferFullProcessor(PowerFacts f) => !f.Managed && f.ActiveScheme is not null
		&& f.ProcessorMaxAc is { } ac && ac >= 0 && ac < FullProcessor;

	// On Balanced with a battery-leaning effective mode, on mains or without a battery; below
	// Windows11Build only on a machine with a battery.
	public static bool OfferBestPerformanceLink(PowerFacts f) => !f.Managed && f.ActiveScheme == PowerPlans.Balanced
		&& f.EffectiveMode is EffectivePowerMode.BatterySaver or EffectivePowerMode.BetterBattery
		&& (f.OnAc == true || f.HasBattery == false)
		&& (f.WindowsBuild >= Windows11Build || f.HasBattery == true);

	// Whole calendar days from then to now, in now's offset, at least 0. now.Date, not now - an
	// hour's lag must not turn a day into two.
	public static int DaysBetween(DateTimeOffset then, DateTimeOffset now)
		=> Math.Max(0, (now.Date - then.ToOffset(now.Offset).Date).Days);

	// The last full boot, the oldest logged boot and the fast starts since that full boot.
	public static RestartHistory History(IEnumerable<KernelBoot> boots)
	{
		// Sorting here means the caller's boot order does not matter; equal timestamps keep their
		// input order.
		List<KernelBoot> newestFirst = boots.OrderByDescending(b => b.When).ToList();
		if (newestFirst.Count == 0)
		{
			// An empty log, including one that could not be read, gives no anchor, so FastStartup
			// falls through to None.
			return new RestartHistory(null, null, 0);
		}

		// Null when the log holds no full boot; the count below then takes every fast start and
		// the caller falls back to the oldest boot.
		KernelBoot? full = newestFirst.FirstOrDefault(b => b.BootType == KernelBoot.BootKind.Full);

		// Fast starts since the last full boot; in a log with no full boot at all, every logged
		// fast start.
		int fastSince = newestFirst.Count(b => b.BootType == KernelBoot.BootKind.Fast
			&& (full is null || b.When > full.When));

		// The list is sorted newest first, so its last entry is the oldest logged boot; a log of
		// only fast starts still yields an anchor for the day count.
		return new RestartHistory(full?.When, newestFirst[^1].When, fastSince);
	}

	// The fast-startup advisor's one question, answered from the flag and the boot evidence.
	//
	// A pending restart first seen at least RestartPendingDays ago, else the boot events decide:
	// at least NoFullRestartDays since the last full boot (or, with none logged, the oldest
	// logged one), with fast ones following. The first cause wins, in the order above.
	public static FastStartupEvidence FastStartup(PowerFacts f, DateTimeOffset now)
	{
		// Any unknown flag (FastStartupOn null) counts as off, so an unread setting never produces
		// a warning.
		if (f.Managed || f.FastStartupByPolicy || f.FastStartupOn != true || !f.FastStartupAvailable)
		{
			return FastStartupEvidence.None;
		}

		// Measured from when the pending restart was first seen, not from the as-at time.
		if (f.Restart.RestartPending && f.RestartPendingSince is { } since
			&& DaysBetween(since, now) >= RestartPendingDays)
		{
			return FastStartupEvidence.RestartWaiting;
		}

		// Reached only when no pending restart has waited long enough, so RestartWaiting always
		// takes precedence.
		RestartHistory history = History(f.Boots);
		// Both conditions are needed: a full boot 20 days ago with no fast start after it is an
		// honest long uptime, not Fast Startup skipping restarts.
		if (history.FastStartsSinceFull > 0
			&& (history.LastFull ?? history.OldestSeen) is { } at
			&& DaysBetween(at, now) >= NoFullRestartDays)
		{
			return FastStartupEvidence.NoFullRestart;
		}

		return FastStartupEvidence.None;
	}

	// The system drive's free-space level, for the reading next to the hibernation-file button;
	// null when the free space is unknown.
	public static FreeSpaceLevel? SystemDriveLevel(PowerFacts f)
		=> f.SystemDriveFreeBytes is { } free
			? DiskSpace.Classify(free, f.SystemDriveTotalBytes, true)
			: null;

	// Offered for a full image on a system drive that is low on space.
	public static bool OfferSmallerHiberFile(PowerFacts f) => !f.Managed && f.HiberFilePresent
		&& f.HiberFile == HiberFileKind.Full && SystemDriveLevel(f) is FreeSpaceLevel.Low or FreeSpaceLevel.Critical;

	// The space a reduced image frees: half the full one's size. Null when that size is unknown.
	public static long? ReducedSaving(PowerFacts f) => f.HiberFileBytes is { } bytes and > 0 ? bytes / 2 : (long?)null;

	// What hiberfil.sys is, by its size relative to physical memory: under three tenths of it is
	// Reduced, otherwise Full; Unknown when either size is missing.
	public static HiberFileKind GuessKind(long? fileBytes, long? memoryBytes)
		=> fileBytes is > 0 and var file && memoryBytes is > 0 and var memory
			? file * 10 < memory * 3 ? HiberFileKind.Reduced : HiberFileKind.Full
			: HiberFileKind.Unknown;

	// The boot type out of a boot event's XML - the Data element named BootType. Null when the
	// element is missing, the text is not a number or the XML does not parse. Matched by local
	// name, so namespace-qualified Data elements count too.
	public static int? ParseBootType(string xml)
	{
		try
		{
			// The first matching Data element wins; a later duplicate BootType is ignored.
			XElement? data = XDocument.Parse(xml).Descendants()
				.FirstOrDefault(e => e.Name.LocalName == "Data"
					&& string.Equals((string?)e.Attribute("Name"), "BootType", StringComparison.OrdinalIgnoreCase));

			// Trim lets padded text such as " 1 " still parse; the invariant culture keeps the
			// parse independent of the user's locale.
			return data is not null && int.TryParse(data.Value.Trim(), NumberStyles.Integer,
				CultureInfo.InvariantCulture, out int type) ? type : null;
		}
		catch (XmlException)
		{
			// Only malformed XML is caught; a null argument still throws.
			return null;
		}
	}

	// A policy key with any value at all puts the power plans under management.
	public static bool IsManaged(int policyValueCount) => policyValueCount > 0;

	/// <summary>
	/// An access-denied reply is read as management by policy rather than as a failed read.
	/// </summary>
	public static bool MeansManaged(uint win32Error) => win32Error == 5u;   // ERROR_ACCESS_DENIED
}
