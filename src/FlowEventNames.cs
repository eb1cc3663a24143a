/*
 * Picks the custom event name when Custom is selected, otherwise the selected name.
 */
namespace Plugin.FlowNodes.Data.Nodes;

internal static class FlowEventNames
{
    public const string Custom = "Custom";

    public static string Resolve(string selectedEventName, string? customEventName)
        => selectedEventName == Custom ? customEventName! : selectedEventName;
}
