/// <summary>
/// A reply that carries the items a request acted on and what came of it.
/// </summary>
public class dp<T1, T2>
{
    public T1 items { get; }
    public T2 info { get; }

    public dp(T1 items, T2 info)
    {
        this.items = items;
        this.info = info;
    }
}
