/// <summary>
/// A reply that carries one value.
/// </summary>
public class result<T>
{
    public T value { get; }

    public result(T value)
    {
        this.value = value;
    }
}
