namespace BLL.Process
{
    /// <summary>
    /// Two values kept together.
    /// </summary>
    public class ht<T1, T2>
    {
        public T1 data { get; set; }
        public T2 info { get; set; }
    }

    /// <summary>
    /// Three values kept together.
    /// </summary>
    public class ht<T1, T2, T3>
    {
        public ht() { }

        public ht(T1 item1, T2 item2, T3 item3)
        {
            this.item1 = item1;
            this.item2 = item2;
            this.item3 = item3;
        }

        public T1 item1 { get; set; }
        public T2 item2 { get; set; }
        public T3 item3 { get; set; }
    }
}
