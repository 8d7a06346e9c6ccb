/*
 * Maps a variable name to a datasource's username and value columns, with the time of the last
 * sync.
 */
namespace EDMs
{
    using System;

    public partial class tbl_SyncUserVariables
    {
        public int Id { get; set; }
        public int DatasourceId { get; set; }
        public string VariableName { get; set; }
        public string UsernameColumn { get; set; }
        public string VariableValueColumn { get; set; }
        public DateTime? LastSyncTime { get; set; }
    }
}
