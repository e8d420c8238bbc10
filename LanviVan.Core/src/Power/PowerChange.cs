namespace LanviVan.Core.Power;

/// <summary>
/// The power changes this page can make. The numbers are saved in undo records, so they never change; the
/// module runs them in this order.
/// </summary>
public enum PowerChangeKind
{
    FullProcessor = 0,
    UseBalanced = 1,
    FastStartupOff = 2,
    SmallerHiberFile = 3,
}

/// <summary>One offered power change, carried in <c>PlannedChange.State</c>.</summary>
/// <param name="Kind">What is changed.</param>
/// <param name="Scheme">The power plan it was offered on, where the change is to a plan.</param>
public sealed record PowerChange(PowerChangeKind Kind, Guid? Scheme = null);
