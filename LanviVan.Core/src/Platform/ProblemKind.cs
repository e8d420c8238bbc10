namespace LanviVan.Core.Platform;

/// <summary>
/// The kinds of trouble the event logs record, each from its own event: a blue screen (WER 1001), an unexpected
/// shutdown (Kernel-Power 41), a program crash (Application Error 1000) and a program that hung (Application Hang 1002).
/// </summary>
public enum ProblemKind
{
    BlueScreen,
    UnexpectedShutdown,
    AppCrash,
    AppHang,
}
