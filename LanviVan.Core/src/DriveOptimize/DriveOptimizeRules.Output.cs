namespace LanviVan.Core.DriveOptimize;

public static partial class DriveOptimizeRules
{
    /// <summary>The words for the optimizer's analysis answer code.</summary>
    public static string DescribeAnalysis(uint? code) => code switch
    {
        null => "Windows did not answer.",
        0 => "Done.",
        1 => "Windows refused access.",
        2 => "Windows says this drive does not support it.",
        3 => "Windows has marked this drive for a disk check first.",
        4 => "There is not enough free space on the drive.",
        5 => "Windows found a fault in the drive's file table. Schedule a Disk Check first.",
        6 or 7 => "The check was stopped.",
        8 => "Windows is already optimizing a drive. Try again later.",
        9 or 10 => "Windows' optimizer did not answer.",
        11 => "Windows ran into a problem it did not name.",
        _ => $"Windows answered with code {code}.",
    };

    /// <summary>The two readings of each code, for the log.</summary>
    public static string DescribeAnalysisForLog(uint? code) => code switch
    {
        0 => "0, Success",
        1 => "1, Access Denied",
        2 => "2, Not Supported",
        3 => "3, Volume Dirty Bit Is Set",
        4 => "4, Not Enough Free Space",
        5 => "5, Corrupt Master File Table Detected",
        6 => "6, Call Canceled",
        7 => "7, Call Cancellation Request Too Late",
        8 => "8, Defrag Engine Is Already Running",
        9 => "9, Unable To Connect To Defrag Engine",
        10 => "10, Defrag Engine Error",
        11 => "11, Unknown Error",
        _ => code is null ? "no answer" : $"{code}, not documented",
    };

}
