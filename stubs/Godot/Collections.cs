// Stand-in for the Godot engine (GodotSharp 4.4.1): Godot's collections as plain .NET lists and
// dictionaries.
using System.Collections;

namespace Godot.Collections;

public class Array : IEnumerable<Variant>
{
    private readonly List<Variant> _items = [];
    public Array() { }
    public int Count => _items.Count;
    public Variant this[int index] { get => _items[index]; set => _items[index] = value; }
    public void Add(Variant item) => _items.Add(item);
    public IEnumerator<Variant> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class Array<T> : IList<T>, IReadOnlyList<T>
{
    private readonly List<T> _items = [];
    public Array() { }
    public Array(IEnumerable<T> items) { _items.AddRange(items); }
    public int Count => _items.Count;
    public bool IsReadOnly => false;
    public T this[int index] { get => _items[index]; set => _items[index] = value; }
    public void Add(T item) => _items.Add(item);
    public void Clear() => _items.Clear();
    public bool Contains(T item) => _items.Contains(item);
    public void CopyTo(T[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);
    public int IndexOf(T item) => _items.IndexOf(item);
    public void Insert(int index, T item) => _items.Insert(index, item);
    public bool Remove(T item) => _items.Remove(item);
    public void RemoveAt(int index) => _items.RemoveAt(index);
    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
