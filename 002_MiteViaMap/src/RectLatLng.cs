namespace MiteVia.Map
{
    /// <summary>
    /// A geographic area, given by its upper left and lower right corners.
    /// </summary>
    public struct RectLatLng
    {
        private PointLatLng topLeft;
        private PointLatLng bottomRight;

        public RectLatLng(PointLatLng topLeft, PointLatLng bottomRight)
        {
            this.topLeft = topLeft;
            this.bottomRight = bottomRight;
        }

        public PointLatLng TopLeft
        {
            get { return topLeft; }
        }

        public PointLatLng BottomRight
        {
            get { return bottomRight; }
        }
    }
}
