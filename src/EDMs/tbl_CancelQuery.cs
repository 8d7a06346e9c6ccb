namespace EDMs
{
    using System;
    using System.Threading.Tasks;

    public partial class tbl_CancelQuery : IDisposable
    {
        public int Id { get; set; }
        public int dataSourceId { get; set; }
        public string MSOLAP { get; set; }
        public string Query { get; set; }
        public int ProcessId { get; set; }

        public async Task Save()
        {
            using (var db = new DashboardAppDataEntities())
            {
                db.tbl_CancelQuery.Add(this);
                await db.SaveChangesAsync();
            }
        }

        // The callers put this row in a using block; it holds nothing to release.
        public void Dispose()
        {
        }
    }
}
