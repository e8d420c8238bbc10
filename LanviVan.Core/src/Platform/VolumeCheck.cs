/*
 * Runs volume checks and repairs by calling CIM methods. ScheduleChkdsk and ExcludeFromAutoChk use
 * Win32_Volume in root\cimv2, and OfflineScanAndFix uses MSFT_Volume in the Storage namespace.
 * Each public call first checks its drive letters, then runs its work inside Guard. Guard turns
 * WMI, COM, access, timeout and argument errors into a CimCall with Reached false instead of
 * throwing. A reached CimCall still carries the method's own return code, which the Describe
 * methods turn into text. ToUInt and DriveLetterOf read loosely typed property values, giving null
 * or '\0' when a value cannot be converted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;

namespace LanviVan.Core.Platform
{
	/// <summary>
	/// One answer from the CIM repository - whether it was reached at all, what it returned, its
	/// output, and the error when it was not reached.
	/// </summary>
	public sealed record CimCall(bool Reached, uint? ReturnValue, uint? Output, string Error)
	{
		/// <summary>
		/// When the call was not reached, neither a return value nor an output is known.
		/// </summary>
		public static CimCall Failed(string error) { return new CimCall(false, null, null, error); }
	}

	/// <summary>
	/// Running, scheduling and excluding checks through the Win32_Volume methods; the repair
	/// through Storage Management's MSFT_Volume.Repair.
	/// </summary>
	[SupportedOSPlatform("windows")]
	public static class VolumeCheck
	{
		/// <summary>
		/// These calls can run for a long time, so they are given five minutes to answer.
		/// </summary>
		private static readonly TimeSpan CallTimeout = TimeSpan.FromMinutes(5);
		/// <summary>
		/// Accepts only a letter and a colon, such as "C:" or "d:"; "C", "C:\" and "CD:" are
		/// rejected.
		/// </summary>
		private static readonly Regex DriveShape = new Regex(@"^[A-Za-z]:$", RegexOptions.CultureInvariant);

		public static bool IsDriveLetter(string drive)
		{
			return drive != null && DriveShape.IsMatch(drive);
		}

		/// <summary>
		/// Runs chkdsk on the volume through Win32_Volume.Chkdsk, allowing it to be scheduled for the
		/// next boot when the volume is locked.
		/// </summary>
		public static CimCall ScheduleChkdsk(string drive)
		{
			// Only the two-character letter-and-colon form reaches the WQL query below, so the
			// quoted string can hold nothing else.
			if (!IsDriveLetter(drive)) { return CimCall.Failed("Not a drive letter: " + drive); }
			return Guard(() =>
			{
				var scope = new ManagementScope(@"root\cimv2");
				scope.Connect();
				using (var searcher = new ManagementObjectSearcher(scope, new ObjectQuery($"SELECT * FROM Win32_Volume WHERE DriveLetter = '{drive}'")))
				{
					// Only the first matching volume is used: the call returns from inside the
					// loop, and the usings dispose the volume and the parameters on the way out.
					foreach (ManagementObject volume in searcher.Get())
					using (volume)
					using (var input = volume.GetMethodParameters("Chkdsk"))
					{
						// Errors are fixed and indexes are checked thoroughly, but the volume is
						// not forced to dismount and bad sectors are not recovered.
						input["FixErrors"] = true;
						input["VigorousIndexCheck"] = true;
						input["SkipFolderCycle"] = false;
						input["ForceDismount"] = false;
						input["RecoverBadSectors"] = false;
						input["OkToRunAtBootUp"] = true;
						using (var output = volume.InvokeMethod("Chkdsk", input, new InvokeMethodOptions { Timeout = CallTimeout }))
						{
							// Reached is true whatever the return value. A value of 1, for
							// example, means the check was scheduled, so callers read it through
							// DescribeChkdskReturn.
							return new CimCall(true, ToUInt(output?["ReturnValue"]), null, null);
						}
					}
					return CimCall.Failed($"Win32_Volume lists no volume {drive}.");
				}
			});
		}

		/// <summary>
		/// The offline scan and fix, through MSFT_Volume.Repair.
		/// https://learn.microsoft.com/en-us/powershell/module/storage/repair-volume
		/// </summary>
		public static CimCall OfflineScanAndFix(string drive)
		{
			if (!IsDriveLetter(drive)) { return CimCall.Failed("Not a drive letter: " + drive); }
			// Upper-cased once so it compares equal to DriveLetterOf's result, which is also
			// upper-cased.
			var letter = char.ToUpperInvariant(drive[0]);
			return Guard(() =>
			{
				var scope = new ManagementScope(@"root\Microsoft\Windows\Storage");
				scope.Connect();
				// Every volume is listed and filtered here rather than in the query. Volumes
				// without a letter give '\0' and never match.
				using (var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM MSFT_Volume")))
				{
					foreach (ManagementObject volume in searcher.Get())
					using (volume)
					{
						if (DriveLetterOf(volume["DriveLetter"]) != letter) { continue; }
						using (var input = volume.GetMethodParameters("Repair"))
						{
							input["OfflineScanAndFix"] = true;
							using (var output = volume.InvokeMethod("Repair", input, new InvokeMethodOptions { Timeout = CallTimeout }))
							{
								// Output holds the scan outcome, read with DescribeRepairOutput; a
								// value of 13 there means an offline scan and fix is still needed.
								return new CimCall(true, ToUInt(output?["ReturnValue"]), ToUInt(output?["Output"]), null);
							}
						}
					}
					return CimCall.Failed($"MSFT_Volume lists no volume {drive}.");
				}
			});
		}

		/// <summary>
		/// Excludes the given drives from the boot-time check, through Win32_Volume.ExcludeFromAutoChk.
		/// </summary>
		public static CimCall ExcludeFromAutoChk(IReadOnlyCollection<string> drives)
		{
			// An empty list, or a single bad entry, rejects the whole call before any WMI work.
			if (drives.Count == 0 || System.Linq.Enumerable.Any(drives, d => !IsDriveLetter(d)))
			{
				return CimCall.Failed("Not a list of drive letters.");
			}
			return Guard(() =>
			{
				var scope = new ManagementScope(@"root\cimv2");
				// The method is invoked on the Win32_Volume class rather than on a volume
				// instance, and all drives go in one call.
				using (var cls = new ManagementClass(scope, new ManagementPath("Win32_Volume"), null))
				using (var input = cls.GetMethodParameters("ExcludeFromAutoChk"))
				{
					// For example, ["c:", "D:"] is sent as ["C:", "D:"].
					input["Volume"] = System.Linq.Enumerable.Select(drives, d => d.ToUpperInvariant()).ToArray();
					using (var output = cls.InvokeMethod("ExcludeFromAutoChk", input, new InvokeMethodOptions { Timeout = CallTimeout }))
					{
						return new CimCall(true, ToUInt(output?["ReturnValue"]), null, null);
					}
				}
			});
		}

		/// <summary>
		/// Whether the volume's dirty bit is set; null when it is not a drive letter or the volume is not listed.
		/// </summary>
		public static bool? DirtyBit(string drive)
		{
			if (!IsDriveLetter(drive)) { return null; }
			var rows = CimQuery.TryQuery($"SELECT DirtyBitSet FROM Win32_Volume WHERE DriveLetter = '{drive}'",
				null, "wmi", @"root\cimv2", null);
			// A null or empty result gives null, so a volume that is not listed is not reported as
			// clean.
			return rows == null || rows.Count <= 0 ? (bool?) null : CimQuery.GetBool(rows[0], "DirtyBitSet");
		}

		public static string DescribeChkdskReturn(uint? code)
		{
			switch (code)
			{
				case null: return "no answer";
				case 0: return "0, Success - Chkdsk Completed";
				case 1: return "1, Success - Volume Locked and Chkdsk Scheduled on Reboot";
				case 2: return "2, Unsupported File System";
				case 3: return "3, Unknown File System";
				case 4: return "4, No Media In Drive";
				case 5: return "5, Unknown Error";
				// Codes outside the list are still shown; for example, 6 gives "6, not
				// documented".
				default: return $"{code}, not documented";
			}
		}

		public static string DescribeRepairReturn(uint? code)
		{
			switch (code)
			{
				case null: return "no answer";
				case 0: return "0, Success";
				case 1: return "1, Not Supported";
				case 2: return "2, Unspecified Error";
				case 3: return "3, Timeout";
				case 4: return "4, Failed";
				case 5: return "5, Invalid Parameter";
				case 7: return "7, not supported on x86 running in x64";
				case 4096: return "4096, Method Parameters Checked - Job Started";
				case 40001: return "40001, Access Denied";
				case 40004: return "40004, An unexpected I/O error has occurred";
				case 43001: return "43001, The specified file system is not supported";
				case 43006: return "43006, The drive is read only";
				case 43007: return "43007, The repair failed";
				case 43008: return "43008, The scan failed";
				case 43009:
				case 43011:
				// The three codes share one text but keep their own number, so 43011 gives "43011,
				// A snapshot error occurred while scanning this drive".
				case 43012: return $"{code}, A snapshot error occurred while scanning this drive";
				case 43010: return "43010, A scan is already running on this drive";
				case 43013: return "43013, Cannot open drive for direct access";
				case 43014: return "43014, Cannot determine the file system of the drive";
				default: return $"{code}, not documented";
			}
		}

		/// <summary>
		/// The Output value of MSFT_Volume.Repair.
		/// </summary>
		public static string DescribeRepairOutput(uint? output)
		{
			switch (output)
			{
				case null: return "none";
				case 0: return "NoErrorsFound";
				case 1: return "ErrorsFixed";
				case 2: return "MinorErrorsFixedOrCleanup";
				case 3: return "Failed";
				case 13: return "NeedOfflineScanAndFix";
				// Unknown outputs are shown as the bare number, so 5 gives "5".
				default: return $"{output}";
			}
		}

		public static string DescribeExcludeReturn(uint? code)
		{
			switch (code)
			{
				case null: return "no answer";
				case 0: return "0, Success";
				case 1: return "1, Remote Drive";
				case 2: return "2, Removable Drive";
				case 3: return "3, Drive Not Root Directory";
				case 4: return "4, Unknown Drive";
				default: return $"{code}, not documented";
			}
		}

		internal static char DriveLetterOf(object value)
		{
			try
			{
				if (value == null) return '\0';
				var s = value as string;
				// A string gives its first character upper-cased, so "e:" gives 'E' and "" gives
				// '\0'. Other values go through Convert.ToChar.
				return char.ToUpperInvariant(s != null ? (s.Length > 0 ? s[0] : '\0') : Convert.ToChar(value));
			}
			catch (Exception exc) when (exc is InvalidCastException || exc is FormatException || exc is OverflowException)
			{
				// A conversion failure means no usable letter, and no valid drive matches '\0'.
				return '\0';
			}
		}

		private static uint? ToUInt(object value)
		{
			// Negative or too-large numbers throw OverflowException and become null; for example,
			// -1 gives null.
			try { return value == null ? (uint?) null : Convert.ToUInt32(value); }
			catch (Exception exc) when (exc is InvalidCastException || exc is FormatException || exc is OverflowException)
			{
				return null;
			}
		}

		private static CimCall Guard(Func<CimCall> call)
		{
			// Exceptions of other types are not caught here and reach the caller.
			try { return call(); }
			catch (ManagementException wmi) { return CimCall.Failed($"WMI error {wmi.ErrorCode}: {wmi.Message}"); }
			catch (UnauthorizedAccessException denied) { return CimCall.Failed("Access denied: " + denied.Message); }
			catch (COMException com) { return CimCall.Failed($"COM error 0x{com.HResult:X8}: {com.Message}"); }
			catch (Exception exc) when (exc is InvalidOperationException || exc is ArgumentException || exc is TimeoutException)
			{
				return CimCall.Failed(exc.Message);
			}
		}
	}
}
