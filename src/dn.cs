/// <summary>
/// A reply that carries the items a request acted on.
/// </summary>
public class dn<T>
{
    public T items { get; }

    public dn(T items)
    {
        this.items = items;
    }
}
