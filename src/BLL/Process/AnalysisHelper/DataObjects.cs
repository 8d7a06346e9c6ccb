using System.Collections.Generic;
using EDMs;

namespace BLL.Process
{
    public partial class AnalysisHelper
    {
        /// <summary>
        /// What the chart designer is shown of a source: its cubes, their dimensions with their
        /// hierarchies and levels, their measures, and the members of a level.
        /// </summary>
        public static class DataObjects
        {
            /// <summary>
            /// A cube of an OLAP source, or the table of a source kept in the program's database
            /// (one dimension: the source, its columns the hierarchies).
            /// </summary>
            public class CubeInfo
            {
                public string Name { get; set; }
                public string Caption { get; set; }
                public List<Dimension> Dimensions { get; set; } = new List<Dimension>();
                public List<Measure> Measures { get; set; } = new List<Measure>();
            }

            /// <summary>
            /// A dimension of a cube, or a source (Name its table, UniqueName [id{n}]).
            /// </summary>
            public class Dimension
            {
                public string Name { get; set; }
                public string Caption { get; set; }
                public string UniqueName { get; set; }
                public long DatasourceId { get; set; }
                public List<Hierarchy> Hierarchies { get; set; } = new List<Hierarchy>();
            }

            /// <summary>
            /// A hierarchy of a dimension, or a column of a source (UniqueName [id{n}].[name]);
            /// CalcId is the id of a calculated column (tbl_OlapCalculatedColumn), 0 for the
            /// source's own columns. DataType is a Tabular data type number.
            /// </summary>
            public class Hierarchy
            {
                public string Name { get; set; }
                public string Caption { get; set; }
                public string UniqueName { get; set; }
                public string Formula { get; set; }
                public int DataType { get; set; }
                public bool IsNumeric { get; set; }
                public bool IsMeasure { get; set; }
                public int CalcId { get; set; }
                public List<Level> Levels { get; set; } = new List<Level>();

                /// <summary>
                /// The hierarchy of a calculated column or measure of a source.
                /// </summary>
                public static Hierarchy getFromCalculate(tbl_OlapCalculatedColumn column)
                {
                    return new Hierarchy
                    {
                        Name = column.Name,
                        Caption = column.Name,
                        UniqueName = "[id" + column.DatasourceId + "].[" + column.Name + "]",
                        Formula = column.Formula,
                        DataType = column.DataType,
                        IsNumeric = Proccessor.IsNumericType(column.DataType),
                        IsMeasure = column.ColumnType == (int)OLAP.OlapHelper.columnTypeEnum.measure,
                        CalcId = column.Id
                    };
                }
            }

            /// <summary>
            /// A level of a hierarchy of a cube.
            /// </summary>
            public class Level
            {
                public string Name { get; set; }
                public string Caption { get; set; }
                public string UniqueName { get; set; }
                public int Depth { get; set; }
            }

            /// <summary>
            /// A measure of a cube.
            /// </summary>
            public class Measure
            {
                public string Name { get; set; }
                public string Caption { get; set; }
                public string UniqueName { get; set; }
                public string DisplayFolder { get; set; }
            }

            /// <summary>
            /// A member of a level: its value (UNIQUE_NAME), caption, rows holding it (Count);
            /// nodes holds LEVEL_IS_OFFICIAL and the other properties of the member.
            /// </summary>
            public class Member
            {
                public string UNIQUE_NAME { get; set; }
                public string CAPTION { get; set; }
                public string OLD_FORMULA { get; set; }
                public int TreeLevel { get; set; }
                public int LevelNum { get; set; }
                public int Count { get; set; }
                public string nodeAlign { get; set; }
                public dynamic nodes { get; set; }
            }
        }
    }
}
