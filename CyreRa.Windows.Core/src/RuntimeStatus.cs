/*
 * Pairs a state string with the ids of the processes it concerns.
 */
namespace CyreRa.Windows.Core;

public sealed record RuntimeStatus(string State, IReadOnlyList<int> ProcessIds);
