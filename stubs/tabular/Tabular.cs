// Stand-in for Microsoft.AnalysisServices.Tabular (the Tabular object model), which is not served
// here. The program only imports the namespace in the data-source files; the analytical model is
// the OLAP issue's.
namespace Microsoft.AnalysisServices.Tabular
{
}
