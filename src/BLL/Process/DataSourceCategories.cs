namespace BLL.Process
{
    /// <summary>
    /// Kinds of item whose names are translated in tbl_Messages (ObjectType): packages under the
    /// kind api/Package/Edit writes, data sources under one no other item uses.
    /// </summary>
    public enum MessageType
    {
        Datasource = 4,
        Package = Messages.ObjectType.Package
    }

    /// <summary>
    /// Kinds of row in the lists of the data source pages.
    /// </summary>
    public enum TreeType
    {
        Package = 1,
        Datasource = 2
    }

    public enum CategortType
    {
        DataSource = 2
    }

    public enum DataSourceSubCategory
    {
        Datasource = 1
    }

    /// <summary>
    /// Kinds of item whose earlier states tbl_Versions keeps (Type).
    /// </summary>
    public enum TableTypeEnum
    {
        Datasources = EDMs.VersionObjectType.Datasource
    }
}
