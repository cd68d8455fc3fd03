/*
 * Enumerates the kinds of clone and the states a clone can be in.
 */
namespace CyreRa.Windows.Core;

public enum CloneKind { Website, Sandboxie, Chrome }
public enum CloneState { Creating, Ready, Deleting, Failed }
