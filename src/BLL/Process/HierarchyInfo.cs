using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BLL.Process
{
    /// <summary>
    /// A level of a chart (tbl_Charts.Hierarchies, SeriesLevel, Provisions): a column or SQL
    /// expression of its source ([id{n}].[column]), how it is sorted, the members it is limited
    /// to, and the user and global variables it is filtered by; other settings are carried as they are.
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class HierarchyInfo
    {
        public string Name { get; set; }
        public string UniqueName { get; set; }
        /// <summary>
        /// The SQL expression of the level; a measure holds its aggregate, e.g. sum([id5].[amount]).
        /// </summary>
        public string formula { get; set; }
        /// <summary>
        /// How a measure adds up (SUM, COUNT, AVG, MIN, MAX) when its formula has no aggregate.
        /// </summary>
        public string aggregation { get; set; }
        /// <summary>
        /// NONE (by the formula), CUSTOM_FORMULA (by sortFormula) or another expression.
        /// </summary>
        public string sortKey { get; set; }
        public string sortFormula { get; set; }
        public string sortOrder { get; set; }
        /// <summary>
        /// The only values of the level shown (none: all).
        /// </summary>
        public List<string> Members { get; set; }
        public bool IsNumeric { get; set; }
        public string NumericFilter { get; set; }
        public int? applyLevel { get; set; }
        /// <summary>
        /// A level the program sets itself (e.g. a map's grid), which the viewer can't change.
        /// </summary>
        public bool? preventChangeByUser { get; set; }
        /// <summary>
        /// The number of rows kept, by the sort of the level (0 or none: all).
        /// </summary>
        public int? Top { get; set; }
        /// <summary>
        /// Ids of the global variables (tbl_GlobalVariables) whose values filter the level.
        /// </summary>
        public List<string> GlobalViariable { get; set; }
        /// <summary>
        /// Keys of the user variables whose values (the viewer's) filter the level.
        /// </summary>
        public List<string> UserProperties { get; set; }
        public bool Refrence { get; set; }
        public string OrgDimensionName { get; set; }
        public string OrgHierarchyName { get; set; }
        [JsonProperty("OrgFormula")]
        private string orgFormula;
        /// <summary>
        /// The formula the level had in the saved chart (its own formula when not set).
        /// </summary>
        [JsonIgnore]
        public string OrgFormula { get => orgFormula ?? formula; set => orgFormula = value; }
        public object OrgRelated { get; set; }
        public object embedded { get; set; }
        /// <summary>
        /// The source of the level when it is not the chart's own.
        /// </summary>
        public int? id { get; set; }
        public string detail { get; set; }
        public string columnAlias { get; set; }

        [JsonExtensionData, System.Web.Script.Serialization.ScriptIgnore]
        public IDictionary<string, JToken> Settings { get; set; }

        /// <summary>
        /// The settings kept in detail.
        /// </summary>
        public class Detail
        {
            public bool? keepFilterUniversal { get; set; }
        }
    }
}
