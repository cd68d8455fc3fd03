/*
 * Names the setup components and whether each is missing, ready or broken.
 */
namespace CyreRa.Windows.Core;

public enum ComponentState { Missing, Ready, Broken }
public enum SetupComponent { WebView2, Sandboxie }
