/*
 * Turns AdomdClient's cube metadata into the designer's data objects. Cube walks a CubeDef's
 * non-measure dimensions, their hierarchies and levels, then lists its measures. Member converts
 * one level member, putting its extra properties in a dynamic nodes object. Neither method keeps
 * state, so they work on results from any connection, as LevelMembers does with
 * Select(Proccessor.Member).
 */
using System.Dynamic;
using System.Linq;
using Microsoft.AnalysisServices.AdomdClient;

namespace BLL.Process
{
    public partial class AnalysisHelper
    {
        /// <summary>
        /// Turns what an Analysis Services server reports of a cube (AdomdClient's metadata) into
        /// the designer's data objects.
        /// </summary>
        public static class Proccessor
        {
            /// <summary>
            /// Whether a Tabular data type number (Int64 6, Double 8, Decimal 10) is a number.
            /// </summary>
            public static bool IsNumericType(int dataType)
            {
                // Any other number gives false, so getFromCalculate marks a calculated column of
                // another DataType as not numeric.
                return dataType == 6 || dataType == 8 || dataType == 10;
            }

            /// <summary>
            /// A cube's dimensions (with their hierarchies and levels) and measures.
            /// </summary>
            public static DataObjects.CubeInfo Cube(CubeDef cube)
            {
                var info = new DataObjects.CubeInfo { Name = cube.Name, Caption = cube.Caption };
                foreach (Dimension d in cube.Dimensions)
                {
                    // The measures come from cube.Measures below, so skipping the measure
                    // dimension keeps them from also appearing as hierarchies.
                    if (d.DimensionType == DimensionTypeEnum.Measure)
                        continue;
                    var dimension = new DataObjects.Dimension { Name = d.Name, Caption = d.Caption, UniqueName = d.UniqueName };
                    // Formula repeats the hierarchy's unique name, and each level's LevelNumber
                    // becomes its Depth.
                    foreach (Hierarchy h in d.Hierarchies)
                        dimension.Hierarchies.Add(new DataObjects.Hierarchy
                        {
                            Name = h.Name,
                            Caption = h.Caption,
                            UniqueName = h.UniqueName,
                            Formula = h.UniqueName,
                            Levels = h.Levels.Cast<Level>().Select(l => new DataObjects.Level { Name = l.Name, Caption = l.Caption, UniqueName = l.UniqueName, Depth = l.LevelNumber }).ToList()
                        });
                    info.Dimensions.Add(dimension);
                }
                foreach (Measure m in cube.Measures)
                    info.Measures.Add(new DataObjects.Measure { Name = m.Name, Caption = m.Caption, UniqueName = m.UniqueName, DisplayFolder = m.DisplayFolder });
                return info;
            }

            /// <summary>
            /// A member of a level, with its properties in nodes.
            /// </summary>
            public static DataObjects.Member Member(Member member)
            {
                dynamic nodes = new ExpandoObject();
                nodes.LEVEL_IS_OFFICIAL = true;
                // ChildCount is used twice, here and as Count, so a cube member's Count is its
                // child count, not the row count that GetMember's SQL branch gives.
                nodes.CHILDREN_CARDINALITY = member.ChildCount;
                // A top-level member has no Parent, so PARENT_UNIQUE_NAME is null.
                nodes.PARENT_UNIQUE_NAME = member.Parent?.UniqueName;
                return new DataObjects.Member
                {
                    UNIQUE_NAME = member.UniqueName,
                    CAPTION = member.Caption,
                    OLD_FORMULA = member.UniqueName,
                    TreeLevel = member.LevelDepth,
                    LevelNum = member.LevelDepth,
                    Count = (int)member.ChildCount,
                    nodeAlign = "right",
                    nodes = nodes
                };
            }
        }
    }
}
