/*
 * Pattern ids passed to GetCurrentPattern by the element extension helpers.
 */
namespace FinderChannel
{
    public enum AutomationPatternIdentifier
    {
        Value = 10002,
        LegacyAccessible = 10018
    }
}
