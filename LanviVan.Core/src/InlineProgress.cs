namespace LanviVan.Core;

/// <summary>
/// An <see cref="IProgress{T}"/> that calls its handler at once on the reporting thread, so reports
/// keep their order; <see cref="Progress{T}"/> would post them to a captured context instead.
/// </summary>
public sealed class InlineProgress<T>(Action<T> handler) : IProgress<T>
{
    public void Report(T value) => handler(value);
}
