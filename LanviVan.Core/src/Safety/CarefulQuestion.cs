using System.Collections.Generic;

namespace LanviVan.Core.Safety;

/// <summary>
/// The text of a confirmation for a step where a mistake is hard to undo, as a list of paragraphs.
/// </summary>
public sealed record CarefulQuestion(IReadOnlyList<string> Paragraphs);
