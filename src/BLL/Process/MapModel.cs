namespace BLL.Process
{
    /// <summary>
    /// The part of a map a chart's symbols are asked for: the formulas of the latitude and
    /// longitude columns, the bounds shown, the zoom level (0 to 20) and the most symbols wanted.
    /// </summary>
    public class MapModel
    {
        public string lat { get; set; }
        public string lng { get; set; }
        public Bounds bounds { get; set; }
        public int zoomLevel { get; set; }
        public int maxSymbol { get; set; }

        public class Bounds
        {
            public LatLng _southWest { get; set; }
            public LatLng _northEast { get; set; }
        }

        public class LatLng
        {
            public double lat { get; set; }
            public double lng { get; set; }
        }
    }
}
