namespace BLL.Process
{
    /// <summary>
    /// The value an MVC action answers as JSON.
    /// </summary>
    public class mdl_ReturnValue<T>
    {
        public T value { get; set; }

        public mdl_ReturnValue(T value)
        {
            this.value = value;
        }
    }
}
