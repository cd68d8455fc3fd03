/*
 * Immutable user preferences; each parameter default applies when that field is omitted at
 * construction.
 */
namespace CyreRa.Windows.Core;

public sealed record DesktopSettings(
    string Language = "zh-CN",
    string Theme = "system",
    string SandboxiePath = "",
    bool LicenseReviewed = false,
    bool MinimizeToTray = false,
    Guid? DefaultWorkspaceId = null);
