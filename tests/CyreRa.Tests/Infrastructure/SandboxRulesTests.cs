/*
 * Tests the sandbox configuration policies using in-memory dictionaries that map keys to value
 * lists, plus delegate fakes in place of the sandbox API. It covers which embedded default
 * templates count as reviewed and which global rules need review. It covers the exact settings for
 * a desktop box versus a probe box, the validation and upgrade of older boxes, and the ordered
 * writes and recovery file of SandboxConfigurationUpgrade. It also covers reading a section
 * through a query delegate, parsing process-id output, the stop and reopen retry loops, and which
 * existing boxes preparation may take over.
 */
using System.Text.Json;
using CyreRa.Windows.Core;
using CyreRa.Windows.Infrastructure;
namespace CyreRa.Tests.Infrastructure;

public class SandboxRulesTests {
    /// <summary>
    /// A fixed id lets expected values spell it out; the preparation rows use it both in lower case
    /// and in upper case.
    /// </summary>
    static readonly Guid Id = Guid.Parse("0123456789abcdef0123456789abcdef");
    static ProbeManifest Manifest(string file) => new(1, Id, "sandboxie", System.IO.Path.Combine(System.IO.Path.GetTempPath(), "apps", file), "ready");
    /// <summary>
    /// The settings the desktop writes for a box; most tests copy these and then change one key.
    /// </summary>
    static Dictionary<string, string[]> Desktop(string file = "Discord.exe") => SandboxConfigurationPolicy.Settings(Manifest(file), true);
    /// <summary>
    /// The copy is deep and uses case-insensitive keys, so edits never reach the original
    /// dictionary.
    /// </summary>
    static Dictionary<string, string[]> Copy(IReadOnlyDictionary<string, string[]> d) => new(d.ToDictionary(x => x.Key, x => x.Value.ToArray()), StringComparer.OrdinalIgnoreCase);

    // An older box as the first desktop versions wrote it: level 9, AutoRecover on, Sandboxie's own defaults kept.
    static Dictionary<string, string[]> Legacy() {
        var box = Copy(Desktop());
        // Each change here becomes one write in the upgrade log checked later: ConfigLevel to 10,
        // AutoRecover to n, Template and BorderColor removed, and BoxNameTitle set to -.
        box.Remove("BoxNameTitle");
        box["ConfigLevel"] = ["9"]; box["AutoRecover"] = ["y"];
        box["Template"] = ["FileCopy", "BlockPorts"]; box["BorderColor"] = ["#00FF00,ttl,6"];
        return box;
    }

    static Dictionary<string, Dictionary<string, string[]>> EmbeddedDefaults() {
        // The defaults come from a resource embedded in SandboxTemplatePolicy's assembly; they are
        // keyed by template name and then by setting name.
        using var stream = typeof(SandboxTemplatePolicy).Assembly.GetManifestResourceStream("CyreRa.Windows.Infrastructure.Compatibility.SandboxieDefaults-v1.18.8.json")!;
        return JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string[]>>>(stream)!;
    }

    [Fact]
    public void DefaultTemplatesNamedByTheCodeAreEmbeddedAndTmplKeysAreIgnored() {
        var defaults = EmbeddedDefaults();
        // The code's default list names exactly the embedded templates, so a stock install can pass.
        Assert.True(SandboxTemplatePolicy.Matches("DefaultTemplates", new Dictionary<string, string[]> { ["Template"] = [.. defaults.Keys] }));
        // Keys starting with Tmpl., in either case, are ignored by Matches, so adding them leaves
        // COM matching.
        var section = Copy(defaults["COM"]); section["Tmpl.Title"] = ["title"]; section["tmpl.Class"] = ["Misc"];
        Assert.True(SandboxTemplatePolicy.Matches("COM", section));
    }

    [Theory]
    [InlineData("changed")]
    [InlineData("extra")]
    [InlineData("missing")]
    [InlineData("reordered")]
    [InlineData("unknown")]
    public void TemplateThatDiffersFromTheReviewedOneDoesNotMatch(string change) {
        var section = Copy(EmbeddedDefaults()["WindowsExplorer"]);
        var name = "WindowsExplorer";
        switch (change) {
            case "changed": section["FakeAdminRights"] = [.. section["FakeAdminRights"].Skip(1), "evil.exe,y"]; break;
            case "extra": section["OpenFilePath"] = ["*"]; break;
            case "missing": section.Remove("BreakoutDocumentProcess"); break;
            case "reordered": section["ClosedClsid"] = [.. section["ClosedClsid"].Reverse()]; break;
            case "unknown": name = "NotReviewed"; break;
        }
        Assert.False(SandboxTemplatePolicy.Matches(name, section));
    }

    [Theory]
    [InlineData("MSI_Lite", "MSI_Lite")]
    [InlineData("", "unknown")]
    [InlineData("Evil-Name", "unknown")]
    [InlineData("C:\\Users\\me", "unknown")]
    [InlineData("Ünicode", "unknown")]
    [InlineData("A12345678901234567890123456789012345678901234567", "A12345678901234567890123456789012345678901234567")]
    [InlineData("A123456789012345678901234567890123456789012345678", "unknown")]
    public void DiagnosticNamePassesOnlyShortPlainNames(string name, string expected) =>
        Assert.Equal(expected, SandboxTemplatePolicy.DiagnosticName(name));

    [Fact]
    public void GlobalRulesThatWeakenABoxAreFlaggedUnlessAnAcceptedTemplateSetsThem() {
        var accepted = EmbeddedDefaults().Where(x => x.Key is "OpenWinInetCache" or "WindowsExplorer").ToDictionary(x => x.Key, x => x.Value);
        var global = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase) {
            ["OpenClsid"] = accepted["OpenWinInetCache"]["OpenClsid"], ["OpenIpcPath"] = [.. accepted["OpenWinInetCache"]["OpenIpcPath"], @"\RPC Control\epmapper"],
            ["KeyRootPath"] = [@"\REGISTRY\USER\Sandbox_%USER%_%SANDBOX%"], ["normalfilepath"] = ["C:\\"], ["BreakoutProcess"] = ["cmd.exe"],
            ["RecoverFolder"] = ["%Desktop%"], ["FileRootPath"] = ["C:\\Sandbox"], ["Template"] = ["WindowsRasMan"], ["BoxNameTitle"] = ["n"],
        };
        // OpenClsid equals the accepted template's values and passes, but OpenIpcPath adds one
        // value beyond them and is flagged. FileRootPath, Template and BoxNameTitle are not
        // flagged here.
        var conflicts = SandboxGlobalPolicy.FindConflicts(global, accepted);
        // Names keep their own casing but are sorted without regard to case, which is why
        // normalfilepath comes between KeyRootPath and OpenIpcPath.
        Assert.Equal(["BreakoutProcess", "KeyRootPath", "normalfilepath", "OpenIpcPath", "RecoverFolder"], conflicts);
        // The failure code joins the sorted names onto global_rules_need_review with dots.
        Assert.Equal("global_rules_need_review.BreakoutProcess.KeyRootPath.normalfilepath.OpenIpcPath.RecoverFolder", SandboxGlobalPolicy.FailureCode(conflicts));
        Assert.Empty(SandboxGlobalPolicy.FindConflicts(new Dictionary<string, string[]> { ["OpenClsid"] = global["OpenClsid"] }, accepted));
    }

    [Theory]
    [InlineData("Discord.exe", true, "CyreRa", @"HKEY_CURRENT_USER\Software", null)]
    [InlineData("Discord.exe", false, "CyreRaDuoProbe", @"HKEY_CURRENT_USER\Software\Tencent", null)]
    [InlineData("WeChat.exe", true, "CyreRa", @"HKEY_CURRENT_USER\Software\Tencent", "chrome,WeChatAppEx.exe")]
    [InlineData("weixin.EXE", false, "CyreRaDuoProbe", @"HKEY_CURRENT_USER\Software\Tencent", "chrome,WeChatAppEx.exe")]
    [InlineData("QQ.exe", true, "CyreRa", @"HKEY_CURRENT_USER\Software\Tencent", "chrome,QQ.exe")]
    public void SettingsDifferForDesktopAndProbeAndForWeChatAndQq(string file, bool desktop, string root, string writeKey, string? special) {
        // Desktop boxes store data under CyreRa and probes under CyreRaDuoProbe, both using the
        // clone id in N form. Only desktop boxes carry the owner id and a title. The upper-case
        // extension row shows that file names match without regard to case.
        var settings = SandboxConfigurationPolicy.Settings(Manifest(file), desktop);
        Assert.Equal([$"%Local AppData%\\{root}\\Native\\{Id:N}\\Data"], settings["FileRootPath"]);
        // Only the first row's desktop box may write the whole Software key; every other row gets
        // a narrower subkey.
        Assert.Equal([writeKey], settings["WriteKeyPath"]);
        Assert.Equal(special, settings.TryGetValue("SpecialImage", out var image) ? image.Single() : null);
        Assert.Equal(desktop, settings.TryGetValue("DuoOwnerId", out var owner) && owner.SequenceEqual([Id.ToString("N")]));
        Assert.Equal(desktop, settings.ContainsKey("BoxNameTitle"));
    }

    [Theory]
    [InlineData("AutoDelete", "y", false, "sandbox_configuration_changed.AutoDelete")]
    [InlineData("Enabled", "n", false, "sandbox_configuration_changed.Enabled")]
    [InlineData("Enabled", "n", true, null)]
    [InlineData("Enabled", "", true, "sandbox_configuration_changed.Keys")]
    [InlineData("OpenFilePath", "*", false, "sandbox_configuration_changed.Keys")]
    [InlineData("WriteFilePath", "%AppData%", false, "sandbox_configuration_changed.WriteFilePath")]
    public void ValidateNeedsTheExactKeySetAndValues(string key, string value, bool allowDisabled, string? code) {
        var box = Copy(Desktop());
        // An empty value removes the key instead of setting it.
        if (value == "") box.Remove(key); else box[key] = [value];
        if (code is null) SandboxConfigurationPolicy.Validate(box, Desktop(), allowDisabled);
        else Assert.Equal(code, Code(() => SandboxConfigurationPolicy.Validate(box, Desktop(), allowDisabled)));
    }

    [Theory]
    [InlineData(true, null, "sandbox_configuration_update_required")]
    [InlineData(true, "Foo", "sandbox_configuration_changed.Keys")]
    [InlineData(false, "AutoDelete", "sandbox_configuration_changed.AutoDelete")]
    public void StatusAsksForAnUpdateOnlyWhenTheBoxIsUpgradeable(bool legacy, string? spoil, string code) {
        var box = legacy ? Legacy() : Copy(Desktop());
        if (spoil is not null) box[spoil] = ["y"];
        Assert.Equal(code, Code(() => SandboxConfigurationPolicy.ValidateForStatus(box, Desktop())));
    }

    [Theory]
    [InlineData("BlockNetworkFiles", "y", null)]
    [InlineData("Template", "AutoRecoverIgnore|LingerPrograms|qWave|SkipHook|OpenBluetooth|OpenSmartCard", null)]
    [InlineData("RecoverFolder", "%Desktop%|%Personal%", null)]
    [InlineData("BorderColor", "#12abEF,off,6,192,no,6", null)]
    [InlineData("ConfigLevel", "10", null)]
    [InlineData("AutoRecover", "n", null)]
    [InlineData("BlockNetworkFiles", "n", "Keys")]
    [InlineData("Template", "FileCopy|OpenFilePath", "Keys")]
    [InlineData("Template", "FileCopy|filecopy", "Keys")]
    [InlineData("RecoverFolder", "C:\\", "Keys")]
    [InlineData("BorderColor", "#12abEF,on", "Keys")]
    [InlineData("OpenFilePath", "*", "Keys")]
    [InlineData("ConfigLevel", "8", "ConfigLevel")]
    [InlineData("AutoRecover", "maybe", "AutoRecover")]
    [InlineData("FileRootPath", "C:\\elsewhere", "FileRootPath")]
    [InlineData("DuoOwnerId", "", "DuoOwnerId")]
    public void UpgradeToleratesOnlyKnownLegacyValues(string key, string values, string? failure) {
        var box = Legacy();
        // InlineData takes one string, so lists are pipe-separated here, and an empty string
        // removes the key.
        if (values == "") box.Remove(key); else box[key] = values.Split('|');
        if (failure is null) SandboxConfigurationPolicy.RequireUpgradeable(box, Desktop());
        else Assert.Equal("sandbox_configuration_changed." + failure, Code(() => SandboxConfigurationPolicy.RequireUpgradeable(box, Desktop())));
    }

    [Fact]
    public void ProbeSettingsAreNeverUpgraded() =>
        Assert.Equal("sandbox_configuration_changed.Ownership", Code(() => SandboxConfigurationPolicy.RequireUpgradeable(Legacy(), SandboxConfigurationPolicy.Settings(Manifest("Discord.exe"), false))));

    /// <summary>
    /// The fake logs each write as key=value, or &lt;removed&gt;, and each stopped check as
    /// "stopped?". It applies writes to its own dictionary, while reads return a fresh copy.
    /// </summary>
    sealed class Box(Dictionary<string, string[]> settings) {
        public readonly List<string> Log = [];
        public SandboxConfigurationUpgrade Upgrade(string? recovery = null) => new(
            _ => Task.FromResult(Copy(settings)),
            (key, values, _) => {
                Log.Add(key + "=" + (values is null ? "<removed>" : string.Join(',', values)));
                if (values is null) settings.Remove(key); else settings[key] = values;
                return Task.CompletedTask;
            },
            (enabled, _) => { Log.Add("stopped?"); return Task.CompletedTask; }, recovery);
        public IReadOnlyDictionary<string, string[]> Settings => settings;
    }

    [Fact]
    public async Task LegacyBoxIsUpgradedDisabledFirstAndReenabledLast() {
        using var temp = new TempFolder();
        var box = new Box(Legacy());
        var recovery = temp.Combine("sandbox-config-upgrade.txt");
        await box.Upgrade(recovery).ApplyAsync(Desktop(), null, CancellationToken.None);
        // Enabled=n comes right after ConfigLevel, so every other write lands on a disabled box,
        // and Enabled=y is the last write.
        Assert.Equal(["ConfigLevel=10", "Enabled=n", "AutoRecover=n", "Template=<removed>", "BorderColor=<removed>", "BoxNameTitle=-", "Enabled=y"],
            box.Log.Where(x => x != "stopped?"));
        // Each write is preceded by a fresh stopped check, and the disabled box is checked once more before re-enabling.
        Assert.Equal(1 + 7 + 1, box.Log.Count(x => x == "stopped?"));
        SandboxConfigurationPolicy.Validate(box.Settings, Desktop(), false);
        // A completed upgrade removes its recovery file.
        Assert.False(File.Exists(recovery));
    }

    [Fact]
    public async Task MatchingBoxWritesNothing() {
        var box = new Box(Copy(Desktop()));
        await box.Upgrade().ApplyAsync(Desktop(), null, CancellationToken.None);
        // A box already equal to the desktop settings gets no write and not even a stopped check.
        Assert.Empty(box.Log);
    }

    [Theory]
    [InlineData("y", "Enabled=y")]
    [InlineData("n", "BoxNameTitle=-")]
    public async Task InterruptedUpgradeRestoresTheRecordedEnabledChoice(string recorded, string last) {
        using var temp = new TempFolder();
        var recovery = temp.Combine("sandbox-config-upgrade.txt");
        // The recovery file holds the box id in N form, then the Enabled choice recorded before
        // disabling. With y the box is re-enabled last; with n the last write is BoxNameTitle and
        // Enabled stays n.
        File.WriteAllText(recovery, Id.ToString("N") + "\n" + recorded);
        var legacy = Legacy(); legacy["Enabled"] = ["n"];
        var box = new Box(legacy);
        await box.Upgrade(recovery).ApplyAsync(Desktop(), null, CancellationToken.None);
        Assert.Equal(last, box.Log.Last(x => x != "stopped?"));
        Assert.False(File.Exists(recovery));
    }

    [Fact]
    public async Task ForeignRecoveryRecordStopsTheUpgradeBeforeAnyWrite() {
        using var temp = new TempFolder();
        var recovery = temp.Combine("sandbox-config-upgrade.txt");
        // A recovery file that names another id stops the upgrade with Ownership before any write
        // or stopped check.
        File.WriteAllText(recovery, Guid.NewGuid().ToString("N") + "\ny");
        var box = new Box(Legacy());
        Assert.Equal("sandbox_configuration_changed.Ownership", await CodeAsync(() => box.Upgrade(recovery).ApplyAsync(Desktop(), null, CancellationToken.None)));
        Assert.Empty(box.Log);
    }

    // A stand-in for SbieApi_QueryConf over one section: a null key lists the key names, then each key's values by index.
    static Func<string, string, uint, (int, string)> Query(params (string? Key, string[] Values)[] answers) => (section, key, flags) => {
        // A key with no answer falls back to an empty list: the default tuple that FirstOrDefault
        // returns has null Values.
        var values = answers.FirstOrDefault(a => a.Key == key).Values ?? [];
        // The low byte of the flags is the index of the value being asked for.
        var index = (int)(flags & 0xFF);
        // Past the last index the fake returns that status with an empty string, which the next
        // test shows ReadSection takes as the end of the list.
        return index < values.Length ? (0, values[index]) : (unchecked((int)0xC000008B), "");
    };

    [Fact]
    public void ReadSectionListsKeysThenValuesUntilTheEndStatus() {
        uint seen = 0;
        var inner = Query((null, ["Enabled", "Template"]), ("Enabled", ["y"]), ("Template", ["A", "B"]));
        // The wrapper collects every flag bit above the index byte, across all calls.
        var section = SandboxConfigurationReader.ReadSection((s, k, f) => { seen |= f & ~0xFFu; return inner(s, k, f); }, "Box", true, CancellationToken.None);
        // The lookup by "enabled" shows the section is keyed without regard to case.
        Assert.Equal(["y"], section["enabled"]);
        Assert.Equal(["A", "B"], section["Template"]);
        // Across every call made with true, exactly bits 28, 29 and 30 appear above the index
        // byte.
        Assert.Equal((1u << 30) | (1u << 29) | (1u << 28), seen);
    }

    [Theory]
    [InlineData("duplicate")]
    [InlineData("empty")]
    [InlineData("oversized")]
    [InlineData("novalues")]
    [InlineData("error")]
    [InlineData("section")]
    public void ReadSectionRefusesAnswersItCannotTrust(string fault) {
        var query = fault switch {
            "duplicate" => Query((null, ["Enabled", "enabled"]), ("Enabled", ["y"]), ("enabled", ["n"])),
            "empty" => Query((null, ["Enabled"]), ("Enabled", [""])),
            "oversized" => Query((null, ["Enabled"]), ("Enabled", [new string('x', 4095)])),
            "novalues" => Query((null, ["Enabled"])),
            "error" => (_, _, _) => (unchecked((int)0xC0000022), "x"),
            _ => Query(),
        };
        // Refused: two key names that differ only in case, an empty value, a 4095-character value,
        // a key without values, any other error status, and an empty section name.
        Assert.Equal("sandbox_configuration_query_failed", Code(() => SandboxConfigurationReader.ReadSection(query, fault == "section" ? "" : "Box", false, CancellationToken.None)));
    }

    [Theory]
    [InlineData("2\n\n 14 \n15\n", new[] { 14, 15 })]
    [InlineData("0\r\n", new int[0])]
    public void ParsePidsReadsTheCountedList(string output, int[] pids) => Assert.Equal(pids, SandboxOutput.ParsePids(output));

    [Theory]
    [InlineData("")]
    [InlineData("2\n14")]
    [InlineData("1\n14\n15")]
    [InlineData("1\n0")]
    [InlineData("1\n-3")]
    [InlineData("1\n0x1F")]
    [InlineData("2\n5\n5")]
    [InlineData("-1")]
    public void ParsePidsRefusesTruncatedOrMalformedOutput(string output) =>
        Assert.Equal("invalid_pid_output", Code(() => SandboxOutput.ParsePids(output)));

    [Theory]
    [InlineData(new uint[] { 0 }, 0, null)]
    [InlineData(new uint[] { 2, 2, 1, 0 }, 1, null)]
    [InlineData(new uint[] { 1 }, 1, "stop_not_observed")]
    public async Task StopTerminatesOnlyARunningBoxAndWaitsForItToEmpty(uint[] counts, int terminations, string? code) {
        var calls = 0; var terminated = 0;
        Task Run() => SandboxStopOperation.RunAsync(_ => Task.CompletedTask,
            _ => Task.FromResult(counts[Math.Min(calls++, counts.Length - 1)]),
            _ => { terminated++; return Task.CompletedTask; }, CancellationToken.None, _ => Task.CompletedTask);
        if (code is null) await Run(); else Assert.Equal(code, await CodeAsync(Run));
        Assert.Equal(terminations, terminated);
    }

    [Theory]
    [InlineData(0, "clone_window_unavailable", 0, null)]
    [InlineData(4, "clone_window_unavailable", 1, null)]
    [InlineData(11, "clone_window_unavailable", 1, "clone_window_unavailable")]
    [InlineData(1, "window_activation_failed", 0, "window_activation_failed")]
    public async Task OpenReopensOnceWhenTheWindowIsMissingThenRetries(int failures, string failure, int reopens, string? code) {
        var attempts = 0; var reopened = 0;
        Task Run() => RunningCloneOpen.RunAsync(_ => attempts++ < failures ? throw new ProbeException(failure) : Task.CompletedTask,
            _ => { reopened++; return Task.CompletedTask; }, CancellationToken.None, _ => Task.CompletedTask);
        if (code is null) await Run(); else Assert.Equal(code, await CodeAsync(Run));
        Assert.Equal(reopens, reopened);
    }

    [Theory]
    [InlineData("Enabled=n;ConfigLevel=10", true)]
    [InlineData("enabled=N", true)]
    [InlineData("Enabled=y;ConfigLevel=10", false)]
    [InlineData("Enabled=n;ConfigLevel=10;DuoOwnerId=x", false)]
    [InlineData("", false)]
    public void InitialWriteIsOnlyDisabledAtLevelTen(string settings, bool initial) =>
        Assert.Equal(initial, SandboxPreparationPolicy.IsInitialWrite(Parse(settings)));

    /// <summary>
    /// Parses "key=v1,v2;key2=v" into a dictionary with the default case-sensitive comparer, so
    /// case tolerance must come from the code under test.
    /// </summary>
    static Dictionary<string, string[]> Parse(string text) => text.Split(';', StringSplitOptions.RemoveEmptyEntries)
        .Select(x => x.Split('=')).ToDictionary(x => x[0], x => x[1].Split(','));

    [Theory]
    [InlineData("DuoOwnerId=0123456789ABCDEF0123456789ABCDEF;Enabled=n;WriteFilePath=%AppData%,%Local AppData%", false, null)]
    [InlineData("Enabled=n;ConfigLevel=10", true, null)]
    [InlineData("Enabled=n;ConfigLevel=10", false, "sandbox_already_exists")]
    [InlineData("DuoOwnerId=00000000000000000000000000000001", true, "sandbox_already_exists")]
    [InlineData("DuoOwnerId=0123456789abcdef0123456789abcdef;OpenFilePath=*", false, "sandbox_configuration_changed")]
    [InlineData("DuoOwnerId=0123456789abcdef0123456789abcdef;WriteFilePath=%Local AppData%", false, "sandbox_configuration_changed")]
    [InlineData("DuoOwnerId=0123456789abcdef0123456789abcdef;WriteFilePath=%AppData%,%Local AppData%,%Personal%,%Desktop%", false, "sandbox_configuration_changed")]
    [InlineData("DuoOwnerId=0123456789abcdef0123456789abcdef;Enabled=y;AutoDelete=y", false, "sandbox_configuration_changed")]
    public void PreparationAcceptsOnlyAnOwnedPrefixOfTheSettings(string settings, bool intent, string? code) {
        var actual = Parse(settings);
        if (code is null) SandboxPreparationPolicy.Validate(Id, Desktop(), actual, intent);
        else Assert.Equal(code, Code(() => SandboxPreparationPolicy.Validate(Id, Desktop(), actual, intent)));
    }
}
