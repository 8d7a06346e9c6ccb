/// <summary>
/// A reply that carries a success flag and the item it concerns.
/// </summary>
public class dq<T1, T2>
{
    public T1 result { get; }
    public T2 data { get; }

    public dq(T1 result, T2 data)
    {
        this.result = result;
        this.data = data;
    }
}
