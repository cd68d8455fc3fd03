/*
 * Routes desktop consent checks and recordings to the native consent store, always under
 * ProbeStore's desktop root.
 */
using CyreRa.Windows.Infrastructure;
using CyreRa.Windows.Infrastructure.Desktop;

namespace CyreRa.Windows.App.Desktop;

internal static class DesktopConsent
{
    public static bool HasCurrent => NativeConsentStore.HasCurrent(ProbeStore.DesktopRoot);

    /// <summary>
    /// The language string is passed through to the store unchanged.
    /// </summary>
    public static void Record(string language)
    {
        NativeConsentStore.Record(ProbeStore.DesktopRoot, language);
    }
}
