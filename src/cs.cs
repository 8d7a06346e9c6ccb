/// <summary>
/// A reply that carries a success flag and a list.
/// </summary>
public class cs<T1, T2>
{
    public T1 result { get; }
    public T2 data { get; }

    public cs(T1 result, T2 data)
    {
        this.result = result;
        this.data = data;
    }
}
