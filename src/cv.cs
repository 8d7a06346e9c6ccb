/// <summary>
/// A reply that carries two values (e.g. a success flag and a message).
/// </summary>
public class cv<T1, T2>
{
    public T1 Item1 { get; }
    public T2 Item2 { get; }

    public cv(T1 item1, T2 item2)
    {
        Item1 = item1;
        Item2 = item2;
    }
}
