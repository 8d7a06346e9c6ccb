using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BLL.Log;
using Microsoft.AnalysisServices.AdomdClient;

namespace BLL.Process.DataProvider.OlapForm
{
    /// <summary>
    /// The cubes of OLAP sources, and what each holds (read once per source and cube, kept until
    /// cleared).
    /// </summary>
    public class CubeCacher
    {
        public static CubeCacher Instance { get; } = new CubeCacher();

        private readonly ConcurrentDictionary<string, AnalysisHelper.DataObjects.CubeInfo> cubes = new ConcurrentDictionary<string, AnalysisHelper.DataObjects.CubeInfo>();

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

        /// <summary>
        /// The dimensions and measures of a cube of the source, read through the open connection
        /// the first time.
        /// </summary>
        public async Task<AnalysisHelper.DataObjects.CubeInfo> getCube(AdomdConnection connection, long datasourceId, string cubeName, string username, LogManager.RouteInfo routeInfo)
        {
            var key = datasourceId + "/" + cubeName;
            if (cubes.TryGetValue(key, out var kept))
                return kept;
            var cube = connection.Cubes.Find(cubeName) ?? throw new UserErrorException("مکعب " + cubeName + " یافت نشد");
            var info = AnalysisHelper.Proccessor.Cube(cube);
            cubes[key] = info;
            await LogManager.Instance.Log(routeInfo, "Olap", "ReadCube", "Ok", cubeName, datasourceId.ToString());
            return info;
        }

        /// <summary>
        /// Forgets what was read of a cube of the source.
        /// </summary>
        public void ClearCache(long datasourceId, string cubeName)
        {
            cubes.TryRemove(datasourceId + "/" + cubeName, out _);
        }
    }
}
