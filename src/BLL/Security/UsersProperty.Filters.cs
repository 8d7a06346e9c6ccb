namespace BLL.Security
{
    public partial class UsersProperty
    {
        /// <summary>
        /// How a filter reads its values (ValuesType): a list of values (0, 4 numbers, 5 dates,
        /// 8 a page's local variable), a range from-to (1 numbers, 2 and 6 dates), a text searched
        /// in formulas (3) or a text a value contains (7).
        /// </summary>
        public static class ValuesTypeEnum
        {
            public const int KeyValueList = 0;
            public const int NumberRange = 1;
            public const int DateRange = 2;
            public const int Formula = 3;
            public const int Number = 4;
            public const int Calendar = 5;
            public const int CalendarRange = 6;
            public const int Text = 7;
            public const int Local = 8;
        }

        /// <summary>
        /// True for a filter the chart's settings exempt it from.
        /// </summary>
        public bool isExceptFilter { get; set; }
    }

    /// <summary>
    /// Kinds of user variable value under the names the chart data uses.
    /// </summary>
    public static class PropertyType
    {
        public const int Filter = UsersProperty.ValuesTypeEnum.KeyValueList;
    }

    /// <summary>
    /// Kinds of filter value under the names the Excel export uses.
    /// </summary>
    public static class propType
    {
        public const int m2m = UsersProperty.ValuesTypeEnum.KeyValueList;
    }
}
