using System.Collections.Generic;
using System.Linq;
using BLL.Log;
using Microsoft.AnalysisServices.AdomdClient;

namespace BLL.Process.DataProvider.OlapForm
{
    /// <summary>
    /// The cubes of OLAP sources.
    /// </summary>
    public class CubeCacher
    {
        public static CubeCacher Instance { get; } = new CubeCacher();

        public class CubeItem
        {
            public string name { get; set; }
            public string caption { get; set; }
        }

        /// <summary>
        /// The cubes of the database an open connection reaches.
        /// </summary>
        public List<CubeItem> getCubeList(AdomdConnection connection, long datasourceId, string username, LogManager.RouteInfo routeInfo)
        {
            return connection.Cubes.Cast<CubeDef>().Select(m => new CubeItem { name = m.Name, caption = m.Caption }).ToList();
        }
    }
}
