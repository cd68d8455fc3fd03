/*
 * Raises progress messages during a deletion, keyed by the Guid of the item.
 */
namespace CyreRa.Windows.Core;

public interface IDeletionProgressSource {
    event Action<Guid, string> DeletionProgress;
}
