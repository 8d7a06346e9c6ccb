namespace BLL.Security
{
    /// <summary>
    /// Kinds of item under the names the chart designer uses; a chart's kind is also the
    /// function of designing charts.
    /// </summary>
    public enum ObjType
    {
        Chart = Dashboard.ObjectType.DashboardObject,
        Page = Dashboard.ObjectType.Menu
    }
}
