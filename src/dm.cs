/// <summary>
/// A row of a package tree: its kind, name, id and number of children.
/// </summary>
public class dm<T1, T2, T3, T4>
{
    public T1 type { get; }
    public T2 name { get; }
    public T3 id { get; }
    public T4 childs { get; }

    public dm(T1 type, T2 name, T3 id, T4 childs)
    {
        this.type = type;
        this.name = name;
        this.id = id;
        this.childs = childs;
    }
}
