/*
 * Marks whether a 12-hour clock time falls before or after noon.
 */
namespace Velvarel.Node.Web.Utility
{
    public enum Meridiem
    {
        AM,
        PM
    }
}
