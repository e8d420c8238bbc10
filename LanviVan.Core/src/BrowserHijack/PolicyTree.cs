using System.Text.Json;

namespace LanviVan.Core.BrowserHijack;

/// <summary>
/// A policy location - a registry hive or a managed-browser column - held as one path-addressed tree.
/// Each branch is flattened into a backslash-separated <i>path</i>: a JSON array indexed from 1, an object
/// by member name, and a scalar as itself.
/// </summary>
public sealed class PolicyTree
{
    /// <summary>
    /// Keys compare case-insensitively, so "Homepage" and "homepage" land on one row and the last
    /// write wins.
    /// </summary>
    private readonly Dictionary<string, string> _values = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Names present as keys even when nothing beneath them holds a scalar, so an empty object or
    /// array still counts as present.
    /// </summary>
    private readonly HashSet<string> _subKeys = new(StringComparer.OrdinalIgnoreCase); // empty object/array
    private static readonly JsonDocumentOptions Lenient = new() { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };

    public bool IsEmpty => _values.Count == 0 && _subKeys.Count == 0;
    public IReadOnlyDictionary<string, string> Values => _values;

    /// <summary>Parks a value at a path, and - for a JSON-shaped value - flattens it further
    /// into <c>path\1\inner</c>, <c>path\name</c> rows.</summary>
    public void Add(string path, string text)
    {
        // Blank paths are dropped, since no lookup could address them.
        if (string.IsNullOrWhiteSpace(path)) return;
        _values[path] = text;
        // A path such as "a\b" records "a" as a subkey; a leading backslash gives 0 and records
        // nothing.
        int slash = path.IndexOf('\\');   // the first segment of an inner path is a key
        if (slash > 0) _subKeys.Add(path[..slash]);

        // Only text opening with a brace or bracket is tried as JSON, so plain strings skip the
        // parse.
        string trimmed = text.TrimStart();
        if (trimmed.StartsWith('{') || trimmed.StartsWith('['))
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(text, Lenient);
                // Depth starts at 1 here, so the path itself is never recorded as a subkey by
                // Flatten; the scalar row above already marks it.
                Flatten(path, doc.RootElement, 1);
            }
            catch (JsonException) { }   // not JSON but shaped like it; the scalar survives as parked
        }
    }

    /// <summary>Marks a path as a key that is present, distinct from an absent one.</summary>
    public void AddSubKey(string name) { if (!string.IsNullOrWhiteSpace(name)) _subKeys.Add(name); }

    public bool IsSubKey(string name) => _subKeys.Contains(name);

    /// <summary>Builds a tree from a JSON object of policies - each member flattened under its own name;
    /// a member that is an object or array is also recorded as a subkey.</summary>
    public static PolicyTree FromJson(JsonElement policies)
    {
        PolicyTree tree = new();
        // A non-object root yields an empty tree rather than failing.
        if (policies.ValueKind != JsonValueKind.Object)
            return tree;
        foreach (JsonProperty p in policies.EnumerateObject())
            tree.Flatten(p.Name, p.Value, 0);
        return tree;
    }

    private void Flatten(string path, JsonElement element, int depth)
    {
        // Nesting deeper than eight levels below the top is dropped silently, bounding recursion
        // on hostile or runaway data.
        if (depth > 8) return;
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                // Only top-level containers become subkeys; nested ones are known solely through
                // the rows beneath them.
                if (depth == 0) _subKeys.Add(path);
                foreach (JsonProperty p in element.EnumerateObject())
                    Flatten(path + @"\" + p.Name, p.Value, depth + 1);
                break;
            case JsonValueKind.Array:
                if (depth == 0) _subKeys.Add(path);
                // Array items are numbered from 1, matching List and Fields, so ["a","b"] becomes
                // path\1 = a and path\2 = b.
                int item = 1;
                foreach (JsonElement e in element.EnumerateArray())
                    Flatten(path + @"\" + item++, e, depth + 1);
                break;
            case JsonValueKind.String:
                // Strings keep their decoded text; numbers and booleans keep raw JSON text, so
                // true is stored as "true".
                _values[path] = element.GetString() ?? "";
                break;
            // Null values fall through and store nothing, reading the same as absent.
            case JsonValueKind.Number: case JsonValueKind.True: case JsonValueKind.False:
                _values[path] = element.GetRawText();
                break;
        }
    }

    /// <summary>The trimmed value stored at an exact path, or <c>null</c> - absent and blank read alike.</summary>
    public string? Text(params string[] path)
        => _values.TryGetValue(string.Join(@"\", path), out string? v) && !string.IsNullOrWhiteSpace(v) ? v.Trim() : null;

    /// <summary>The non-blank values of a numbered list - <c>path\1</c>, <c>path\2</c>, ... ordered by index.</summary>
    public IReadOnlyList<string> List(params string[] path) =>
        _values.Where(kv => kv.Key.StartsWith(string.Join(@"\", path) + @"\", StringComparison.OrdinalIgnoreCase) &&
                           int.TryParse(kv.Key[(string.Join(@"\", path).Length + 1)..], out _) &&
                           !string.IsNullOrWhiteSpace(kv.Value))
            .OrderBy(kv => int.Parse(kv.Key[(string.Join(@"\", path).Length + 1)..]))
            .Select(kv => kv.Value.Trim())
            .ToList();

    /// <summary>One named field of a table whose rows are objects - <c>path\1\field</c>, <c>path\2\field</c>, ...
    /// <see cref="List"/> reads a table of scalars; this reads one deeper. Ordered by row.</summary>
    public IReadOnlyList<string> Fields(string field, params string[] path)
    {
        string prefix = string.Join(@"\", path) + @"\";
        string suffix = @"\" + field;
        return _values
            .Where(kv => kv.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                      && kv.Key.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)
                      && kv.Key.Length > prefix.Length + suffix.Length
                      && int.TryParse(kv.Key[prefix.Length..^suffix.Length], out _)
                      && !string.IsNullOrWhiteSpace(kv.Value))
            .OrderBy(kv => int.Parse(kv.Key[prefix.Length..^suffix.Length]))
            .Select(kv => kv.Value.Trim())
            .ToList();
    }

    /// <summary>The names directly beneath a path that themselves hold further values, deduped.</summary>
    public IReadOnlyList<string> Children(params string[] path)
    {
        // Only keys at least two segments below the path count, so "p\a" alone does not make "a" a
        // child but "p\a\b" does.
        string prefix = string.Join(@"\", path) + @"\";
        return _values.Keys
            .Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Select(k => k[prefix.Length..])
            .Where(rest => rest.Contains('\\'))
            .Select(rest => rest[..rest.IndexOf('\\')])
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Every distinct first path segment of the stored values, together with the subkeys, sorted.</summary>
    public IReadOnlyList<string> TopLevelNames() =>
        _values.Keys.Select(k => k.Contains('\\') ? k[..k.IndexOf('\\')] : k)
            .Concat(_subKeys)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();
}
