/*
 * Reads the Windows Update history through late-bound COM. Read creates an update session, gets
 * its searcher, asks for the total count, and queries up to max entries from index 0. Each entry
 * dated at or after sinceLocal becomes an UpdateHistoryEntry, and the list comes back newest
 * first. Every COM member is reached by name through Invoke, numbers pass through SafeInt, and the
 * KB number is taken from the title by KbFrom. Every COM object is handed to Release in a finally
 * block.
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
	/// One entry of the Windows Update history. https://learn.microsoft.com/en-us/windows/win32/api/wuapi/nn-wuapi-iupdatesearcher-queryhistory
	/// </summary>
	public sealed record UpdateHistoryEntry(DateTime When, string Title, string Kb,
		UpdateOperation Operation, UpdateResult Result, int HResult)
	{
		/// <summary>Security intelligence and definition updates, recognised by their title.</summary>
		public bool IsDefinitionUpdate
		{
			get
			{
				return Title.Contains("Security Intelligence Update", StringComparison.OrdinalIgnoreCase)
				    || Title.Contains("Definition Update", StringComparison.OrdinalIgnoreCase);
			}
		}
		public bool Failed { get { return Result == UpdateResult.Failed || Result == UpdateResult.Aborted; } }
	}

	/// <summary>
	/// The Windows Update history, through the Windows Update Agent COM interface.
	/// https://learn.microsoft.com/en-us/windows/win32/api/wuapi/nn-wuapi-iupdatesearcher-queryhistory
	/// </summary>
	[SupportedOSPlatform("windows")]
	public static class UpdateHistory
	{
		/// <summary>Returns null when unavailable - Windows Update stopped - rather than an empty list.</summary>
		public static IReadOnlyList<UpdateHistoryEntry> Read(DateTime sinceLocal, LanviVan.Core.Logging.ActionLogger logger = null,
			string moduleId = "update-doctor", int max = 400)
		{
			object session = null, searcher = null, result = null;
			try
			{
				var sessionType = Type.GetTypeFromProgID("Microsoft.Update.Session");
				// A missing ProgID or a failed creation gives null, like any later failure.
				if (sessionType == null) { return null; }
				session = Activator.CreateInstance(sessionType);
				if (session == null) { return null; }

				searcher = Invoke(session, "CreateUpdateSearcher", System.Reflection.BindingFlags.InvokeMethod);
				if (searcher == null) { return null; }
				var total = Convert.ToInt32(Invoke(searcher, "GetTotalHistoryCount", System.Reflection.BindingFlags.InvokeMethod));
				// A zero count gives an empty list rather than null, since the agent did answer.
				if (total <= 0) { return Array.Empty<UpdateHistoryEntry>(); }

				// With 1000 entries in the history and the default max of 400, only 400 are
				// fetched before the date filter runs.
				result = Invoke(searcher, "QueryHistory", System.Reflection.BindingFlags.InvokeMethod, 0, Math.Min(total, max));
				if (result == null) { return Array.Empty<UpdateHistoryEntry>(); }

				var count = Convert.ToInt32(Invoke(result, "Count", System.Reflection.BindingFlags.GetProperty));
				var list = new List<UpdateHistoryEntry>(count);
				for (var i = 0; i < count; i++)
				{
					object item = null;
					try
					{
						item = Invoke(result, "Item", System.Reflection.BindingFlags.GetProperty, i);
						if (item == null) { continue; }

						var date = Invoke(item, "Date", System.Reflection.BindingFlags.GetProperty);
						// dates before 2000 are taken as unset
						var utc = (date is DateTime d ? d : DateTime.MinValue);
						if (utc.Year < 2000) { continue; }
						// The agent's date is taken as UTC and converted to local time so it can
						// be compared with sinceLocal.
						var local = DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();
						if (local < sinceLocal) { continue; }

						var title = Invoke(item, "Title", System.Reflection.BindingFlags.GetProperty) as string ?? "Unnamed update";

						list.Add(new UpdateHistoryEntry(
							local, title, KbFrom(title),
							(UpdateOperation) SafeInt(Invoke(item, "Operation", System.Reflection.BindingFlags.GetProperty)),
							(UpdateResult) SafeInt(Invoke(item, "ResultCode", System.Reflection.BindingFlags.GetProperty)),
							SafeInt(Invoke(item, "HResult", System.Reflection.BindingFlags.GetProperty))));
					}
					catch (Exception readError)
					{
						// one unreadable entry must not take the rest with it
						logger?.Debug("Skipped an unreadable update history entry: " + readError.Message, moduleId);
					}
					finally
					{
						// This runs even when continue skips the entry.
						Release(item);
					}
				}
				return list.OrderByDescending(e => e.When).ToList();
			}
			catch (Exception ex)
			{
				logger?.Debug("Could not read Windows Update history: " + ex.Message, moduleId);
				return null;
			}
			finally
			{
				// Released in reverse order of creation; any of them may still be null if an
				// earlier step stopped.
				Release(result);
				Release(searcher);
				Release(session);
			}
		}

		internal static string KbFrom(string title)
		{
			// A title containing "(KB5034441)" gives "KB5034441". A lower-case "kb" in the title
			// still yields an upper-case prefix, and five or nine digits give null.
			var m = KbPattern.Match(title);
			return m.Success ? "KB" + m.Groups[1].Value : null;
		}

		private static readonly Regex KbPattern = new Regex(@"\bKB(\d{6,8})\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

		private static int SafeInt(object value)
		{
			// Null or an unconvertible value becomes 0, so one odd field does not drop the whole
			// entry.
			try { return value == null ? 0 : Convert.ToInt32(value); }
			catch { return 0; }
		}

		private static object Invoke(object target, string name, System.Reflection.BindingFlags flags, params object[] args)
		{
			// When there are no arguments, null is passed, so property reads and parameterless
			// methods get no argument array.
			return target.GetType().InvokeMember(name, flags, null, target, args.Length == 0 ? null : args);
		}

		private static void Release(object comObject)
		{
			// Non-COM objects are skipped and release errors are swallowed, so cleanup cannot
			// replace the result.
			try { if (comObject != null && Marshal.IsComObject(comObject)) { Marshal.ReleaseComObject(comObject); } }
			catch { }
		}
	}
}
