using System;
using System.IO;
using System.Linq;
using System.Windows;
using LanviVan.App.Services;
using LanviVan.Core.Platform;
using LanviVan.Core.Space;

namespace LanviVan.App.ViewModels.Pages;

/// <summary>One drive or folder that can be examined.</summary>
public sealed record SpaceTargetChoice(string Label, string Path, string Detail, bool IsDrive);

/// <summary>How much of a drive to count.</summary>
public sealed record SpaceChoice(string Key, string Label);

/// <summary>
/// One row in the folder table.
/// <para>
/// Three kinds share one shape, so the table, the sort and the expander do not have to know
/// it is a tree. <see cref="SpaceRowKind.More"/> is what was not shown: "and 3,120 smaller
/// folders", with the room they take between them.
/// </para>
/// </summary>
public sealed class SpaceTreeRow : ObservableObject
{
    /// <summary>How wide a bar can be, at most.</summary>
    public const double BarLength = 120;

    private bool _isExpanded;

    /// <summary>Builds one row. The caller supplies <paramref name="parentBytes"/>, the
    /// size of the folder this row sits inside, so the bar can be drawn on its own.</summary>
    public SpaceTreeRow(
        SpaceRowKind kind, SpaceNode node, int level, long parentBytes,
        KnownArea? area = null, long moreCount = 0, long moreBytes = 0)
    {
        // Every figure below is worked out from these values when asked for, so a row never goes
        // stale against its node; only the expanded state changes.
        Kind = kind;
        Node = node;
        Level = level;
        ParentBytes = parentBytes;
        Area = area;
        MoreCount = moreCount;
        MoreBytes = moreBytes;
    }

    /// <summary>What this row stands for.</summary>
    public SpaceRowKind Kind { get; }

    /// <summary>The folder it shows.</summary>
    public SpaceNode Node { get; }

    /// <summary>How deep it sits. The first level is the drive's own contents.</summary>
    public int Level { get; }

    /// <summary>The size of the folder it sits inside, so its share can be drawn.</summary>
    public long ParentBytes { get; }

    /// <summary>The place Windows manages that this folder is, otherwise null.</summary>
    public KnownArea? Area { get; }

    /// <summary>How many folders "More" stands for.</summary>
    public long MoreCount { get; }

    /// <summary>How much room "More" takes together.</summary>
    public long MoreBytes { get; }

    /// <summary>Whether this is a folder row rather than the files row or "more".</summary>
    public bool IsFolder => Kind == SpaceRowKind.Folder;

    /// <summary>Whether this is the row of files that sit directly inside the folder above.
    /// Named because a folder and what is in it are not the same thing.</summary>
    public bool IsFiles => Kind == SpaceRowKind.Files;

    /// <summary>Whether this row stands for what was not shown, rather than a folder.</summary>
    public bool IsMore => Kind == SpaceRowKind.More;

    /// <summary>A width to indent a row by, one step per level.</summary>
    public double IndentWidth => Level * 22;

    /// <summary>The room the row is about.</summary>
    public long Bytes => Kind switch
    {
        SpaceRowKind.Files => Node.OwnAllocated,
        SpaceRowKind.More => MoreBytes,
        _ => Node.Allocated
    };

    /// <summary>What the row is called. The files row is not a folder called "files".</summary>
    public string Name => Kind switch
    {
        SpaceRowKind.Files => "Files in this folder",
        SpaceRowKind.More => "and " + SpaceSummaryText.Count(MoreCount, "smaller folder", "smaller folders"),
        _ => Node.Name
    };

    /// <summary>Where it is, in full, because a path is how somebody finds the same folder
    /// again in Explorer.</summary>
    public string PathText => Node.FullPath;

    /// <summary>The size, in the words a person uses.</summary>
    public string SizeText
    {
        get
        {
            // Only folder rows have a state to explain. The files row and "More" always show their
            // bytes, even zero.
            if (Kind != SpaceRowKind.Folder)
            {
                return ByteSize.Format(Bytes);
            }
            // The order matters: a junction or cloud-only folder says so before any unread check.
            // An unread folder falls back to the size Windows reports only when its area says that
            // size is known.
            return Node.Kind switch
            {
                SpaceNodeKind.Junction => "Not counted",
                SpaceNodeKind.CloudOnly => "In the cloud",
                _ when Node.CouldNotRead && Area is { SizeFromWindows: true } => ByteSize.Format(Area.Allocated),
                _ when Node.CouldNotRead => "Could not read",
                _ => ByteSize.Format(Bytes),
            };
        }
    }

    /// <summary>How much of the folder above this accounts for, for the bar next to it.</summary>
    public double Percent
    {
        get
        {
            // With no size above to compare against, a first-level row is drawn as the whole bar
            // and a deeper row as none, so there is no division by zero.
            if (ParentBytes <= 0)
            {
                return Level == 0 ? 100 : 0;
            }
            // The share is clamped because a child can add up to more than its parent. For
            // example, 150 bytes under 100 would otherwise be 150 and draw past BarLength.
            return Math.Clamp(Bytes * 100.0 / ParentBytes, 0, 100);
        }
    }

    /// <summary>The share of the folder above, the same figure the bar draws. Blank for a
    /// folder on the first level.</summary>
    public string PercentText => Level == 0 && Kind == SpaceRowKind.Folder ? string.Empty : SpaceSummaryText.Percent(Bytes, ParentBytes);

    /// <summary>How wide the bar is: its share of the folder above, with a sliver for
    /// anything that is not empty.</summary>
    public double BarWidth => Math.Max(Bytes > 0 ? 2 : 0, Percent / 100 * BarLength);

    /// <summary>How many files sit in it, directly and not in anything below.</summary>
    public string FilesText => Kind switch
    {
        SpaceRowKind.Files => SpaceSummaryText.Count(Node.OwnFiles, "file", "files"),
        SpaceRowKind.More => string.Empty,
        _ => Node.Kind == SpaceNodeKind.Folder ? SpaceSummaryText.Count(Node.Files, "file", "files") : string.Empty
    };

    /// <summary>A short note about what it is, where that is worth saying.</summary>
    public string Badge => Kind != SpaceRowKind.Folder
        ? string.Empty
        : Node.Kind switch
        {
            SpaceNodeKind.Junction => "Shortcut to another folder",
            SpaceNodeKind.CloudOnly => "Only in the cloud",
            _ when Area != null => "Used by Windows",
            _ when Node.CouldNotRead => "Windows keeps this closed",
            _ => string.Empty,
        };

    /// <summary>Whether a badge should be drawn at all.</summary>
    public bool HasBadge => Badge.Length > 0;

    /// <summary>The tone of that badge. Only something Windows manages is worth catching the
    /// eye.</summary>
    public string BadgeTone => Area != null ? "Accent" : "Info";

    /// <summary>Why, where there is something to say. This is what stops a person deleting a
    /// folder Windows still needs, or believing the small local number without ever learning
    /// that the folder reaches the cloud.</summary>
    public string Note => Kind != SpaceRowKind.Folder
        ? string.Empty
        : Node.Kind switch
        {
            SpaceNodeKind.Junction => "This points to a folder that is counted where it really is, so it is not counted twice.",
            SpaceNodeKind.CloudOnly => "Everything in it is stored online and takes no room on this PC.",
            _ when Area != null => Area.Explanation,
            _ when Node.CouldNotRead => "Windows does not let anyone look inside, not even an administrator.",
            _ => string.Empty,
        };

    /// <summary>Whether a note should be drawn.</summary>
    public bool HasNote => Note.Length > 0;

    /// <summary>The folder's full path and figures, for the row's tooltip. The table is
    /// narrow, so this is said here rather than cut off.</summary>
    public string DetailText
    {
        get
        {
            // For a files row the tooltip gives both on-disk and in-size figures. For "More" it
            // falls back to the node's path.
            if (Kind != SpaceRowKind.Folder)
            {
                return Kind == SpaceRowKind.Files
                    ? ByteSize.Format(Node.OwnAllocated) + " on disk, " + ByteSize.Format(Node.OwnLogical) + " in size"
                    : Node.FullPath;
            }
            // The full breakdown only makes sense for a real folder. A junction or cloud-only
            // folder gets just its path, because its counts stand for nothing on this drive.
            return Node.Kind == SpaceNodeKind.Folder
                ? $"{Node.FullPath}  |  {ByteSize.Format(Node.Allocated)} on disk, {ByteSize.Format(Node.Logical)} in size  |  {Node.Files:N0} files, {Node.Folders:N0} folders" +
                  (Node.UnreadableFolders > 0 ? $", {Node.UnreadableFolders:N0} could not be read" : string.Empty) +
                  (Area != null ? "  |  " + Area.TechnicianNote : string.Empty)
                : Node.FullPath;
        }
    }

    /// <summary>Whether this row can be opened up to show what is inside it.</summary>
    public bool CanExpand => Kind == SpaceRowKind.Folder && Node.Kind == SpaceNodeKind.Folder && Node.Children.Count > 0;

    /// <summary>Whether it is open.</summary>
    public bool IsExpanded
    {
        // The expanded state is the only mutable part of a row; the tree view reads it to decide
        // which children are listed.
        get => _isExpanded;
        set
        {
            // The screen-reader name depends on the state, so it is raised only when the value
            // really changed.
            if (SetProperty(ref _isExpanded, value))
            {
                OnPropertyChanged(nameof(ExpandName));
            }
        }
    }

    /// <summary>What the toggle is called to someone using a screen reader, for which the
    /// arrow is not a word.</summary>
    public string ExpandName => IsExpanded
        ? "Hide the folders inside " + Name
        : "Show the folders inside " + Name;

    /// <summary>Whether there is anywhere for Explorer to go. "More" stands for several
    /// folders, so opening it would land somewhere that is not what it names.</summary>
    public bool CanOpen => Kind != SpaceRowKind.More;

    /// <summary>What opening this row is called to someone using a screen reader.</summary>
    public string OpenName => Kind == SpaceRowKind.Files
        ? "Open " + Node.Name + " in File Explorer"
        : "Open " + Name + " in File Explorer";

    /// <summary>Whether a Windows tool sits behind this folder, in which case the button says
    /// so instead of pointing at a number a person could never clean.</summary>
    public bool HasTool => Area?.ToolId is not null;

    /// <summary>The button's words, where there is a tool.</summary>
    public string ToolText => Area?.ToolText ?? string.Empty;

    /// <summary>Everything a screen reader needs about the row in one sentence, because the
    /// cells on it are separate and on their own none of them says what the row is.</summary>
    public string AutomationName
    {
        get
        {
            // "More" has no percent or file count of its own, so it is read as a name and a
            // combined size.
            if (Kind == SpaceRowKind.More)
            {
                return Name + ", " + SizeText + " together";
            }
            // A first-level row has a blank PercentText, so it is read with its file count instead
            // of a share.
            if (Level == 0)
            {
                return $"{Name}, {SizeText}, {FilesText}";
            }
            return $"{Name}, {SizeText}, {PercentText} of the folder above" +
                   (HasBadge ? ", " + Badge : string.Empty);
        }
    }

}
