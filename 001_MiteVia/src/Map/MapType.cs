namespace MiteVia.Map
{
    /// <summary>
    /// Map type of older .nmap files, which store it as a number in MapInfo.MapType; newer files
    /// store the map source's name.
    /// </summary>
    public enum MapType
    {
    }
}
