/// <summary>
/// A reply that carries one value (e.g. a success flag).
/// </summary>
public class bh<T>
{
    public T result { get; }

    public bh(T result)
    {
        this.result = result;
    }
}
