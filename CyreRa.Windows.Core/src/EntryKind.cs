/*
 * Lists the three kinds of workspace entry: application, website and clone.
 */
namespace CyreRa.Windows.Core;

public enum EntryKind { Application, Website, Clone }
