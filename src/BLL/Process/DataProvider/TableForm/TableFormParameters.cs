namespace BLL.Process.DataProvider.TableForm
{
    /// <summary>
    /// Settings of the filters of table charts.
    /// </summary>
    public static class TableFormParameters
    {
        /// <summary>
        /// Where a filter control's default value comes from (UserControlProperties.DefaultValue.type).
        /// </summary>
        public enum FilterDefaultValueFrom
        {
            /// <summary>
            /// A default function (see GlobalVariable.GetValueFromFunction).
            /// </summary>
            FromFunction = 3
        }
    }
}
