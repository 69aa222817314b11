/*
 * Names five display styles, each pinned to an explicit integer value.
 */
namespace BRIVANIX
{
    public enum DISPLAY_STYLE
    {
        SoaScape = 79,
        SoaScapeInverted = 77,
        ArchiMate = 65,
        ArchiColored = 83,
        Node = 78,
    }
}
