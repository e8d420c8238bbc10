using System.Collections.Generic;

namespace LanviVan.Core.Scoring;

/// <summary>
/// A check group: a question and the diagnostic keys it covers.
/// </summary>
internal sealed record CoreCheck(string Question, IReadOnlyList<string> Keys);
