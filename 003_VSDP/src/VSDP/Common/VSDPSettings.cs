/*
 * Defines a callback receiving an option name with its old and new values, and enums choosing
 * navigation style, navigation order and smart tagger behaviour.
 */
namespace VSDP.Common
{
    public delegate void VSDPOptionChangedCallback(string OptionName, object OldValue, object NewValue);

    public enum NavigationStyle
    {
        None,
        Linear,
        Tree
    }

    public enum NavigationOrder
    {
        Alphabetical,
        LineNumber
    }

    public enum SmartTaggerStyle
    {
        None,
        ReparseAlways,
        CursorOnly
    }
}
