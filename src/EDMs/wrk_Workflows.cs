/*
 * A workflow definition with its Model text and optional Form, Datasource and DatasourceUniversal
 * ids. It records the creator and editor ids with their dates. Its initiators are kept in a set
 * that the property initializer starts empty.
 */
namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class wrk_Workflows
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Model { get; set; }
        public int? Form { get; set; }
        public int? Datasource { get; set; }
        public int? DatasourceUniversal { get; set; }
        public int? Owner { get; set; }
        public DateTime? CreateDate { get; set; }
        public int? EditUser { get; set; }
        public DateTime? EditDate { get; set; }

        public virtual ICollection<wrk_WorkflowInitiators> wrk_WorkflowInitiators { get; set; } = new HashSet<wrk_WorkflowInitiators>();
    }
}
