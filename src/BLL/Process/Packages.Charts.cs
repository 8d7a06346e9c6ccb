using System.Collections.Generic;
using System.Linq;
using EDMs;

namespace BLL.Process
{
    public static partial class Packages
    {
        /// <summary>
        /// A folder above one of the folders asked about: the folder (id), how far up (level,
        /// 0 the folder itself), the folder above (parent) and its name.
        /// </summary>
        public class PackagePath
        {
            public int id { get; set; }
            public int level { get; set; }
            public int parent { get; set; }
            public string name { get; set; }
        }

        public static void hasEditPermission(int id, uint scope, string username)
        {
            hasEditPermission(id, (int)scope, username);
        }

        /// <summary>
        /// False when a folder would go into itself or a folder under it.
        /// </summary>
        public static bool CanMove(List<int> packageIds, int target)
        {
            if (target <= 0)
                return true;
            var above = getParentsPath(target).Select(m => m.Id).ToList();
            return !packageIds.Any(above.Contains);
        }

        /// <summary>
        /// For each folder, itself and the folders above it (for the path shown by each item).
        /// </summary>
        public static List<PackagePath> getParents(List<int> ids)
        {
            var list = new List<PackagePath>();
            foreach (var id in ids.Where(m => m > 0).Distinct())
            {
                var path = getParentsPath(id);
                path.Reverse();
                list.AddRange(path.Select((p, level) => new PackagePath { id = id, level = level, parent = p.Id, name = p.Name }));
            }
            return list;
        }
    }
}
