namespace CyreRa.Windows.Infrastructure;

/// <summary>
/// GlobalSettings apply to every box. Keys a clone's box sets itself (FileRootPath, AutoDelete,
/// AutoRecover, NeverDelete) override their global values, and the global Template list is
/// checked by name, so only settings the box cannot override are reviewed here.
/// </summary>
public static class SandboxGlobalPolicy
{
    /// <summary>
    /// A reviewed key conflicts when any of its global values is not already set for that key by
    /// an accepted template; the keys come back in a stable order for the failure code.
    /// </summary>
    public static IReadOnlyList<string> FindConflicts(IReadOnlyDictionary<string, string[]> global,
        IReadOnlyDictionary<string, Dictionary<string, string[]>> acceptedTemplates) =>
        global.Where(pair => Weakens(pair.Key) && !pair.Value.All(value => acceptedTemplates.Values.Any(template =>
                template.Any(setting => setting.Key.Equals(pair.Key, StringComparison.OrdinalIgnoreCase)
                    && setting.Value.Contains(value, StringComparer.OrdinalIgnoreCase)))))
            .Select(pair => pair.Key).Order(StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>
    /// Read as "global_rules_need_review.Key1.Key2" by the desktop messages, which name a category
    /// for each key.
    /// </summary>
    public static string FailureCode(IReadOnlyList<string> conflicts) =>
        "global_rules_need_review" + string.Concat(conflicts.Select(key => "." + key));

    /// <summary>
    /// Registry and IPC roots the box leaves unset could move or share its isolated state; Open*
    /// and Normal*Path rules reopen what the box hides; Breakout* rules run programs outside it;
    /// RecoverFolder copies its files out, which is why the box upgrade removes it from each box.
    /// </summary>
    private static bool Weakens(string key) =>
        key.Equals("KeyRootPath", StringComparison.OrdinalIgnoreCase) || key.Equals("IpcRootPath", StringComparison.OrdinalIgnoreCase)
        || key.Equals("RecoverFolder", StringComparison.OrdinalIgnoreCase)
        || key.StartsWith("Open", StringComparison.OrdinalIgnoreCase) || key.StartsWith("Breakout", StringComparison.OrdinalIgnoreCase)
        || (key.StartsWith("Normal", StringComparison.OrdinalIgnoreCase) && key.EndsWith("Path", StringComparison.OrdinalIgnoreCase));
}
