namespace LanviVan.Core.Processes;

/// <summary>
/// Makes a list hold exactly the same items, in the same order, as a freshly built list,
/// using remove, insert and move operations.
/// </summary>
public static class ListSync
{
    public static void Apply<T>(IList<T> list, IReadOnlyList<T> desired, Action<int, int> move)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(list);
        ArgumentNullException.ThrowIfNull(desired);
        ArgumentNullException.ThrowIfNull(move);

        var wanted = new HashSet<T>(desired, ReferenceEqualityComparer.Instance);

        for (int i = list.Count - 1; i >= 0; i--)
            if (!wanted.Contains(list[i])) list.RemoveAt(i);

        for (int target = 0; target < desired.Count; target++)
        {
            T item = desired[target];
            if (target < list.Count && ReferenceEquals(list[target], item)) continue;

            int at = -1;
            for (int scan = target + 1; scan < list.Count; scan++)
                if (ReferenceEquals(list[scan], item)) { at = scan; break; }

            if (at >= 0) move(at, target);
            else list.Insert(target, item);
        }

        while (list.Count > desired.Count) list.RemoveAt(list.Count - 1);
    }
}
