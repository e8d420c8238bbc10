using LanviVan.Core.Licensing;

namespace LanviVan.Core.Background;

/// <summary>
/// Everything <see cref="BackgroundRunPlanner.Decide"/> needs to know. A pile of facts already gathered. Reading the license sits
/// behind <see cref="Access"/>, reading the clock behind the times, so the rule is decided here and checks without either.
/// </summary>
/// <param name="Job">What the task asked for.</param>
/// <param name="IsElevated">Whether this run is elevated.</param>
/// <param name="IsPortable">Whether Brightfix is running from a portable folder.</param>
/// <param name="Access">What this PC is licensed for.</param>
/// <param name="Settings">What the user switched on, and when.</param>
/// <param name="NowLocal">Local now.</param>
/// <param name="AutopilotTurnedOnLocal">When Autopilot was last switched on, in local time.</param>
/// <param name="LastAutopilotLocal">The last Autopilot run, in local time, or <see langword="null"/> if there has not been one.</param>
/// <param name="OnAcPower">Whether this PC is plugged in, or <see langword="null"/> if that could not be read.</param>
/// <param name="WatchdogCheckCount">How many Watchdog checks this version offers.</param>
/// <param name="StartupHistoryCheckCount">How many Startup Time History checks this version offers.</param>
public sealed record BackgroundInputs(
	BackgroundJob Job,
	bool IsElevated,
	bool IsPortable,
	TechnicianAccess Access,
	PlusSettings Settings,
	DateTime NowLocal,
	DateTime AutopilotTurnedOnLocal,
	DateTime? LastAutopilotLocal,
	bool? OnAcPower,
	int WatchdogCheckCount,
	int StartupHistoryCheckCount = 0);

/// <summary>
/// What a background run decided. Built by <see cref="BackgroundRunPlanner.Decide"/>, a plain function, so every branch is checkable.
/// </summary>
/// <param name="Refusal">Why the run refused outright, or <see langword="null"/> if it did not. A refusal stops every job.</param>
/// <param name="ExitCode">The process exit code: <c>0</c>, <c>2</c>, <c>3</c> or <c>5</c>.</param>
/// <param name="RemoveTask">Whether the scheduled task should be taken away (a license that allows none of the jobs).</param>
/// <param name="RunWatchdog">Whether Watchdog should run.</param>
/// <param name="WatchdogSkip">Why Watchdog did not run, or <see langword="null"/> if it did.</param>
/// <param name="RunAutopilot">Whether Autopilot should run.</param>
/// <param name="AutopilotSkip">Why Autopilot did not run, or <see langword="null"/> if it did.</param>
/// <param name="RecordAutopilotSkip">Whether to write a record that Autopilot asked and was not let. True only when the PC was on battery.</param>
/// <param name="RunStartupHistory">Whether Startup Time History should run.</param>
/// <param name="StartupHistorySkip">Why Startup Time History did not run, or <see langword="null"/> if it did.</param>
public sealed record BackgroundDecision(
	string? Refusal,
	int ExitCode,
	bool RemoveTask,
	bool RunWatchdog,
	string? WatchdogSkip,
	bool RunAutopilot,
	string? AutopilotSkip,
	bool RecordAutopilotSkip,
	bool RunStartupHistory = false,
	string? StartupHistorySkip = null)
{
	/// <summary>Whether the run refused outright.</summary>
	public bool Refused => Refusal is not null;
}

/// <summary>
/// Decides what a <c>--background</c> run of Brightfix does.
/// </summary>
/// <remarks>
/// <para>
/// A full background run does Watchdog, then Autopilot if it is due, then Startup Time History. A run for one job does only that job.
/// Every reason here is phrased for the person who switched it on.
/// </para>
/// <para>
/// A run refuses outright when it is not elevated, when it is a portable copy, or when the license allows none of what the task asked for.
/// When the license allows none of the jobs at all, the task is taken away.
/// </para>
/// </remarks>
public static class BackgroundRunPlanner
{
	/// <summary>Said when the task runs as a person rather than as an administrator.</summary>
	public const string NotElevatedReason = "The background run is not running as administrator, so it did nothing. "
		+ "The scheduled task runs it that way; started by hand, it needs an administrator prompt.";

	/// <summary>Said on a portable copy, which never runs in the background.</summary>
	public const string PortableReason = "A portable copy never runs in the background.";

	/// <summary>Said when this PC is not licensed for a job, so the background run may not do it.</summary>
	public const string NotLicensedReason = "Autopilot, Watchdog and Startup Time History need Brightfix Plus (a Plus, "
		+ "Technician or Business license, or the Founders year), so the background run did nothing.";

	/// <summary>Said when Watchdog is off in Settings.</summary>
	public const string WatchdogOffReason = "Watchdog is off in Settings.";

	/// <summary>Said when this version lists no Watchdog checks, so there is nothing to run.</summary>
	public const string NoChecksReason = "This version has no Watchdog checks yet.";

	/// <summary>Said when Autopilot is off in Settings.</summary>
	public const string AutopilotOffReason = "Autopilot is off in Settings.";

	/// <summary>Said when a full run finds Autopilot not yet due.</summary>
	public const string NotDueReason = "Autopilot is not due yet.";

	/// <summary>Said when Startup Time History is off in Settings.</summary>
	public const string StartupHistoryOffReason = "Startup Time History is off in Settings.";

	/// <summary>Said when this version reports no Startup Time History check, so there is nothing to run.</summary>
	public const string NoStartupHistoryCheckReason = "This version has no Startup Time History check.";

	/// <summary>Said when the PC is on battery, so Autopilot waited for AC power.</summary>
	public const string OnBatteryReason = "The PC was on battery, so Autopilot waited. "
		+ "It runs the next time the PC is plugged in and Brightfix checks.";

	/// <summary>
	/// Decides what to do with the <paramref name="inputs"/>. Refusals come first, in this order: elevation, portable, then the license.
	/// </summary>
	/// <param name="inputs">What the run decides from.</param>
	/// <returns>What to do, and why, for whichever way the run went.</returns>
	/// <exception cref="ArgumentNullException"><paramref name="inputs"/> is <see langword="null"/>.</exception>
	public static BackgroundDecision Decide(BackgroundInputs inputs)
	{
		ArgumentNullException.ThrowIfNull(inputs);

		// Elevation is checked before portability and the license, so a run that is both
		// unelevated and portable reports code 2, not 5.
		if (!inputs.IsElevated)
			return Refuse(NotElevatedReason, 2);

		if (inputs.IsPortable)
			return Refuse(PortableReason, 5);

		var autopilotLicensed = Editions.Allows(inputs.Access, Feature.Autopilot);
		var watchdogLicensed = Editions.Allows(inputs.Access, Feature.Watchdog);
		var startupHistoryLicensed = Editions.Allows(inputs.Access, Feature.StartupHistory);
		// A run for one job refuses only when that job is unlicensed; a full run refuses only when
		// none of the three is. Startup Time History has no arm of its own, so it is reached only
		// through the full run.
		var runsSomething = inputs.Job switch
		{
			BackgroundJob.Autopilot => autopilotLicensed,
			BackgroundJob.Watchdog => watchdogLicensed,
			_ => autopilotLicensed || watchdogLicensed || startupHistoryLicensed,
		};
		if (!runsSomething)
		{
			// The task is taken away only when nothing at all is licensed. A run for Watchdog
			// alone on a PC licensed just for Autopilot refuses with code 3 but keeps the task.
			var noneLicensed = !autopilotLicensed && !watchdogLicensed && !startupHistoryLicensed;
			// Refuse builds every flag false; only RemoveTask is changed here.
			return Refuse(NotLicensedReason, 3) with { RemoveTask = noneLicensed };
		}

		var settings = inputs.Settings;

		// A job not asked for keeps a null skip and a false run flag, so a null skip alone does
		// not mean the job ran.
		var wantsWatchdog = inputs.Job is BackgroundJob.All or BackgroundJob.Watchdog;
		string? watchdogSkip = null;
		if (wantsWatchdog)
		{
			// Order sets which reason is shown: license, then the setting, then whether any checks
			// exist. A licensed Watchdog that is off and has no checks reports it is off.
			if (!watchdogLicensed)
				watchdogSkip = NotLicensedReason;
			else if (!settings.WatchdogOn)
				watchdogSkip = WatchdogOffReason;
			else if (inputs.WatchdogCheckCount == 0)
				watchdogSkip = NoChecksReason;
		}
		// True only when asked for and no skip reason was set; the same rule gives runAutopilot
		// and runStartupHistory.
		var runWatchdog = wantsWatchdog && watchdogSkip is null;

		var wantsAutopilot = inputs.Job is BackgroundJob.All or BackgroundJob.Autopilot;
		string? autopilotSkip = null;
		var recordAutopilotSkip = false;
		if (wantsAutopilot)
		{
			if (!autopilotLicensed)
				autopilotSkip = NotLicensedReason;
			else if (!settings.AutopilotOn)
				autopilotSkip = AutopilotOffReason;
			else if (inputs.Job == BackgroundJob.All && !AutopilotSchedule.IsDue(
				inputs.NowLocal,
				inputs.LastAutopilotLocal,
				inputs.AutopilotTurnedOnLocal,
				settings.AutopilotDay,
				settings.AutopilotTime))
				autopilotSkip = NotDueReason;
			else if (inputs.OnAcPower == false)
			{
				autopilotSkip = OnBatteryReason;
				// This is the one skip that is recorded, so a cleanup that was due but waited for
				// power is not lost without a trace.
				recordAutopilotSkip = true;
			}
		}
		var runAutopilot = wantsAutopilot && autopilotSkip is null;

		// Startup Time History runs only as part of a full run, never on its own.
		var wantsStartupHistory = inputs.Job == BackgroundJob.All;
		string? startupHistorySkip = null;
		if (wantsStartupHistory)
		{
			if (!startupHistoryLicensed)
				startupHistorySkip = NotLicensedReason;
			else if (!settings.StartupHistoryOn)
				startupHistorySkip = StartupHistoryOffReason;
			else if (inputs.StartupHistoryCheckCount == 0)
				startupHistorySkip = NoStartupHistoryCheckReason;
		}
		var runStartupHistory = wantsStartupHistory && startupHistorySkip is null;

		// Reaching here means no refusal, so exit code 0 and the task stays, even when every job
		// was skipped.
		return new BackgroundDecision(null, 0, false,
			runWatchdog, watchdogSkip,
			runAutopilot, autopilotSkip, recordAutopilotSkip,
			runStartupHistory, startupHistorySkip);
	}

	/// <summary>
	/// Every refusal runs no job and keeps the task; callers change RemoveTask with a with
	/// expression when needed.
	/// </summary>
	private static BackgroundDecision Refuse(string why, int code) =>
		new(why, code, false, false, null, false, null, false, false, null);
}
