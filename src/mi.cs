/// <summary>
/// A reply that carries ten values, like a tuple.
/// </summary>
public class mi<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10>
{
    public T1 Item1 { get; }
    public T2 Item2 { get; }
    public T3 Item3 { get; }
    public T4 Item4 { get; }
    public T5 Item5 { get; }
    public T6 Item6 { get; }
    public T7 Item7 { get; }
    public T8 Item8 { get; }
    public T9 Item9 { get; }
    public T10 Item10 { get; }

    public mi(T1 item1, T2 item2, T3 item3, T4 item4, T5 item5, T6 item6, T7 item7, T8 item8, T9 item9, T10 item10)
    {
        Item1 = item1;
        Item2 = item2;
        Item3 = item3;
        Item4 = item4;
        Item5 = item5;
        Item6 = item6;
        Item7 = item7;
        Item8 = item8;
        Item9 = item9;
        Item10 = item10;
    }
}
