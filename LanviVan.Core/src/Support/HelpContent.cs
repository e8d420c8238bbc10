using System.Collections.Generic;
using System.Linq;

namespace LanviVan.Core.Support;

/// <summary>One question with its plain-English answer. Several lines in Answer become several
/// lines on screen, each its own paragraph.</summary>
public sealed record HelpTopic(string Question, IReadOnlyList<string> Answer);

/// <summary>
/// Everything the in-app Help page and the first-launch welcome say, as plain strings and lists.
/// Keep it plain English and keep every claim true.
/// </summary>
public static class HelpContent
{
    /// <summary>Label on the panel's dismiss control, shown only to a first-time visitor.</summary>
    public const string WelcomeButton = "Got it";

    /// <summary>The welcome panel's heading.</summary>
    public static string WelcomeTitle => "Welcome to Brightfix";

    /// <summary>One line above the welcome bullets.</summary>
    public static string WelcomeIntro => "Brightfix checks, cleans and repairs this computer. Here is how it keeps things safe.";

    /// <summary>One line under the welcome bullets, pointing someone back to this page.</summary>
    public static string WelcomeFooter => "You can read this again any time on the Help page.";

    /// <summary>
    /// The welcome panel is due only when no welcome has been recorded. An empty or missing mark
    /// means nobody has seen it on this computer yet, so it is shown; anything else, including a
    /// different version, means it is not due.
    /// </summary>
    public static bool WelcomeIsDue(string? seenInVersion)
        => string.IsNullOrWhiteSpace(seenInVersion);

    /// <summary>The welcome panel's bullets, in order: the reads-only promise, the preview, the way back, and where the update check goes.</summary>
    public static IReadOnlyList<string> WelcomePoints { get; } =
    [
        "Checks only look. They never change anything.",
        "Before anything changes, you see exactly what will change. Nothing happens until you press Apply.",
        "Windows makes a restore point first. Many changes can also be undone from History and undo.",
        "Nothing about this computer is sent anywhere. The update check only reads one file from app-updates.example.",
    ];

    /// <summary>
    /// The Help page's questions, one per card.
    /// </summary>
    public static IReadOnlyList<HelpTopic> Faq { get; } =
    [
        new HelpTopic(
            "Is it safe to run?",
            new[]
            {
                "Yes. Checks only look at the computer. They never change anything.",
                "Before anything changes, Brightfix shows you exactly what it will do, and nothing happens until you press Apply. It never touches your documents, photos, desktop, downloads or OneDrive.",
                "Changes that are hard to take back ask you a second time, in plain words, before they run.",
            }),

        new HelpTopic(
            "What does a restore point do, and how do I use one if Windows won't start?",
            new[]
            {
                "A restore point is a snapshot of Windows settings, programs and drivers. It does not include your own files. Brightfix asks Windows to make one before its first change each time you use it, named \"Brightfix before\" and the name of the tool.",
                "If Windows starts: open Start, type restore point, and open Create a restore point. Press System Restore and pick the point.",
                "If Windows won't start: turn the computer on, and when the Windows logo appears, hold the power button until it switches off. Do this twice. The third time, Windows opens Automatic Repair. Choose Advanced options, then Troubleshoot, then Advanced options, then System Restore.",
                "Going back to a restore point also takes back anything else installed or changed since it was made.",
            }),

        new HelpTopic(
            "How do I undo something?",
            new[]
            {
                "Open History and undo, or press Undo last change in the sidebar. Changes that can be undone have an Undo button there. Startup programs, privacy settings and a booked disk check can all be put back the way they were.",
                "Cleaning up cannot be undone, because the files are gone. That is why cleanup only clears files that Windows and your programs make again on their own.",
                "For anything without Undo, the restore point made before the change is the way back.",
            }),

        new HelpTopic(
            "Why does it need administrator rights?",
            new[]
            {
                "Most repairs change parts of Windows that only an administrator can change, such as system files, Windows Update and settings shared by everyone who uses the computer. Many checks need the same rights just to read those parts.",
                "Web pages and folders that Brightfix opens for you are handed to your normal desktop, so your browser never runs as administrator.",
            }),

        new HelpTopic(
            "Does it send my data anywhere?",
            new[]
            {
                "No. Brightfix has no account, no tracking and no ads. It sends nothing about this computer anywhere. Logs, reports and backups stay on this computer.",
                "When it opens, it reads one small file from app-updates.example to see if there is a newer version. You can switch that off in Settings.",
                "Update your programs (the App Updates tool) uses winget, the updater built into Windows, which downloads updates from Microsoft and the makers of your programs.",
            }),

        new HelpTopic(
            "Why did Windows warn me when I installed it?",
            new[]
            {
                "Windows SmartScreen warns about programs that not many people have installed yet. Brightfix is new, so you may see \"Windows protected your PC\".",
                "Brightfix is signed by Galmefen Industries LLC. Press More info and check that the publisher says Galmefen Industries LLC, then press Run anyway.",
                "If it names a different publisher, or none at all, do not run it. Download it again from app-updates.example.",
            }),

        new HelpTopic(
            "Will it make my computer faster?",
            new[]
            {
                "It makes no promises about speed. Brightfix clears clutter, switches off startup programs you choose, and fixes known problems.",
                "On a computer slowed down by those things, you may notice a difference. On a healthy computer, you may not.",
            }),

        new HelpTopic(
            "What does it never do?",
            new[]
            {
                "It never cleans the registry or boosts memory. Tools like that promise a lot and often cause new problems.",
                "Driver and firmware updates come only from Windows Update or your PC maker's own app, and only the ones you tick. They never install by themselves.",
                "It never turns off Windows Update, Microsoft Defender, the firewall or User Account Control, and it never touches your personal files.",
            }),
    ];
}
