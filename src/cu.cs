/// <summary>
/// A reply that carries one value (e.g. a success flag).
/// </summary>
public class cu<T>
{
    public T Item1 { get; }

    public cu(T item1)
    {
        Item1 = item1;
    }
}
