/*
 * Pairs a display name with a path, the item type application discovery returns.
 */
namespace CyreRa.Windows.Core;

public sealed record DiscoveredApplication(string Name, string Path);
