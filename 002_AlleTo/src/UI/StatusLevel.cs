/*
 * Three severity levels whose underlying values are 0, 1 and 2, rising from Info to Error.
 */
namespace AlleTo.UI
{
    public enum StatusLevel
    {
        Info, Warn, Error
    }
}
