/// <summary>
/// An item's name and id.
/// </summary>
public class cq<T1, T2>
{
    public T1 name { get; }
    public T2 id { get; }

    public cq(T1 name, T2 id)
    {
        this.name = name;
        this.id = id;
    }
}
