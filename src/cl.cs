/// <summary>
/// A reply that carries one value (e.g. a list).
/// </summary>
public class cl<T>
{
    public T Item1 { get; }

    public cl(T item1)
    {
        Item1 = item1;
    }
}
