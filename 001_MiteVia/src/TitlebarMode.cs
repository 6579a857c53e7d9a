/*
 * Names three title bar display modes.
 */
namespace MiteVia
{
    public enum TitlebarMode { AltSpeed, Destination, Location };
}
