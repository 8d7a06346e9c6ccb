// Stand-in for System.Web.Optimization (Microsoft.AspNet.Web.Optimization is not served here):
// the application-wide bundle collection that Global.asax hands to BundleConfig.
namespace System.Web.Optimization
{
    public static class BundleTable
    {
        public static BundleCollection Bundles { get; } = new BundleCollection();
    }
}
