using System.Collections;

namespace MelneLix.Mediator.Diagnostics.Visualizer.Models;

/// <summary>
/// An immutable sequence with value equality: two sequences are equal when their elements are equal one
/// by one, in order. default(ImmutableSequence&lt;T&gt;) is the empty sequence.
/// </summary>
internal readonly struct ImmutableSequence<T> : IEquatable<ImmutableSequence<T>>, IEnumerable<T>
{
    private readonly T[]? _items;

    public ImmutableSequence(IEnumerable<T> items)
    {
        _items = items.ToArray();
    }

    public static ImmutableSequence<T> Empty => default;

    public bool IsEmpty => Count == 0;

    public int Count => _items?.Length ?? 0;

    private T[] Items => _items ?? Array.Empty<T>();

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public bool Equals(ImmutableSequence<T> other) => Items.SequenceEqual(other.Items);

    public override bool Equals(object? obj) => obj is ImmutableSequence<T> other && Equals(other);

    public override int GetHashCode()
    {
        unchecked
        {
            var hash = 17;
            foreach (var item in Items)
                hash = hash * 31 + (item is null ? 0 : EqualityComparer<T>.Default.GetHashCode(item));
            return hash;
        }
    }
}
