namespace LanviVan.Core.SlowPc;

/// <summary>
/// One load the rules attributed part of a slowness to, and how much of it
/// they did.
/// </summary>
/// <param name="Kind">Which load.</param>
/// <param name="Share">
/// The fraction of <see cref="SlowPcConclusion.ResponsivenessScore"/> this cause
/// accounts for on its own, from 0 to 1. Causes overlap — a CPU thrash and a
/// disk thrash are judged separately and their shares can sum past 1 — so no
/// cause's share is quoted as a share of the <em>whole</em> score.
/// </param>
/// <param name="Detail">What the rule saw, in the tool's own register.</param>
public sealed record SlowCause(SlowCauseKind Kind, double Share, string Detail);
