/// <summary>
/// A reply that carries a success flag and a message.
/// </summary>
public class bo<T1, T2>
{
    public T1 result { get; }
    public T2 message { get; }

    public bo(T1 result, T2 message)
    {
        this.result = result;
        this.message = message;
    }
}
