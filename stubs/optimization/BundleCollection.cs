// Stand-in for System.Web.Optimization (Microsoft.AspNet.Web.Optimization is not served here):
// only the members the program calls. BundleConfig registers no bundle, so this holds none.
using System.Collections.Generic;

namespace System.Web.Optimization
{
    public class BundleCollection : List<object>
    {
    }
}
