/*
 * Turns status values and error codes into user-facing text for the desktop UI, in Chinese when
 * the zh flag is true and in English otherwise. Error is the central lookup. It first handles
 * structured codes whose dot-separated parts carry a step, an HRESULT, a process count, a setting
 * name, a template name or a list of global keys. Anything else goes to an exact-match table that
 * ends in a generic retry message. Status, UnavailableStatus, Details and CloneDetails all build
 * on Error, and CloneDetails combines the current status with any previous error into one block.
 * The class keeps no state of its own, so its methods can be called in any order.
 */
namespace CyreRa.Windows.App.Desktop;

using CyreRa.Windows.Core;
using CyreRa.Windows.Infrastructure;
using System;
using System.Globalization;
using System.Linq;

/// <summary>
/// Every member takes a zh flag that picks the language, and returns plain strings or tuples for
/// callers to show.
/// </summary>
internal static class DesktopMessages
{
    /// <summary>
    /// Builds the progress line shown while a clone is deleted: the stage picks an action phrase,
    /// and the clone name is appended in curly quotes. For example, name "Mail", stage "wait_exit"
    /// and zh false give "Waiting for browser to exit “Mail”…".
    /// </summary>
    public static string DeletionProgress(string name, string stage, bool zh)
    {
        // Several stage names share one phrase, so nearby steps show the same text; any stage not
        // listed, including a new one, falls to the "Finishing deletion" wording.
        var action = stage switch
        {
            "validate_native" or "validate_profile" or "read_receipt" => zh ? "正在检查分身" : "Checking clone",
            "prepare_native" or "disable_native" => zh ? "正在准备清理" : "Preparing cleanup",
            "scan_files" => zh ? "正在检查待删除文件" : "Checking files for deletion",
            "profile_cleanup" or "remove_files" => zh ? "正在清理分身数据" : "Removing clone data",
            "initialize" => zh ? "正在连接浏览器资料" : "Connecting to browser profile",
            "request_delete" or "wait_marked" => zh ? "正在请求浏览器清理资料" : "Requesting browser profile deletion",
            "close_views" or "wait_exit" => zh ? "正在等待浏览器退出" : "Waiting for browser to exit",
            "wait_directory" => zh ? "正在等待浏览器完成清理" : "Waiting for browser cleanup",
            _ => zh ? "正在完成删除" : "Finishing deletion",
        };
        // Chinese puts the quoted name straight after the action, while English adds a space; both
        // end with an ellipsis to show work is still running.
        return zh ? $"{action}“{name}”…" : $"{action} “{name}”…";
    }

    /// <summary>
    /// Returns the label for the clone's main button and whether a stop action should be offered.
    /// </summary>
    public static (string Label, bool CanStop) CloneActions(CloneProfile clone,
        string status, bool zh)
    {
        // Website clones and clones seen running get "Open"; every other case gets "Launch". The
        // nested conditional reads as open ? (zh ? … : …) : (zh ? … : …).
        var open = clone.Kind == CloneKind.Website || status == "processes_observed";
        // CanStop needs a Ready clone and a non-blank status other than "stopped", "not_started"
        // or "ready". So "processes_observed", "unknown" and any "unavailable:…" status all allow
        // stopping; for example, Ready with "unknown" gives true.
        return (
            open ? zh ? "打开" : "Open" : zh ? "启动" : "Launch",
            clone.State == CloneState.Ready && !string.IsNullOrWhiteSpace(status)
                && status is not "stopped" and not "not_started" and not "ready");
    }

    /// <summary>
    /// Returns the label for a revalidation button, or null when none applies; the labels match the
    /// button names that Error's messages tell the user to press.
    /// </summary>
    public static string? NativeUpdateAction(CloneProfile clone, string? status, bool zh)
    {
        // Website clones and clones not yet Ready never get this button, whatever their status or
        // stored error.
        if (clone.Kind == CloneKind.Website || clone.State != CloneState.Ready)
        {
            return null;
        }
        // A status passed in takes priority over the error code stored on the clone.
        var observed = status ?? clone.ErrorCode;
        if (observed.StartsWith("unavailable:", StringComparison.Ordinal))
        {
            // 12 is the length of "unavailable:", so
            // "unavailable:legacy_probe_revalidation_required" becomes the bare code and maps to
            // "Set up file checks".
            observed = observed[12..];
        }
        // Only the two "changed" codes and the legacy probe code produce a label; any other value,
        // including ordinary statuses, gives null.
        return observed switch
        {
            "source_changed_revalidation_required"
                or "engine_changed_revalidation_required"
                => zh ? "检查更新兼容性" : "Check update compatibility",
            "legacy_probe_revalidation_required"
                => zh ? "补充文件检查" : "Set up file checks",
            _ => null,
        };
    }

    /// <summary>
    /// A clone in Deleting state gets the resume-deletion text; every other state is reported as
    /// resuming creation.
    /// </summary>
    public static string Recovery(CloneProfile clone, bool zh) =>
        clone.State == CloneState.Deleting
            ? zh ? $"正在继续删除分身“{clone.Name}”…" : $"Resuming deletion of clone “{clone.Name}”…"
            : zh ? $"正在恢复创建分身“{clone.Name}”…" : $"Resuming creation of clone “{clone.Name}”…";

    /// <summary>
    /// Builds the full details text for a clone: a current-status section, followed by the previous
    /// operation error when there is one.
    /// </summary>
    public static string CloneDetails(string status,
        string? previousError, bool zh)
    {
        // An "unavailable:" status gets a heading on its own line and then the Details blocks for
        // the codes after the prefix; any other status is shown as one line through Status.
        var current = status.StartsWith("unavailable:", StringComparison.Ordinal)
            ? $"{(zh ? "当前状态检查：" : "Current status check:")}{Environment.NewLine}{Details(status[12..], zh)}"
            : $"{(zh ? "当前状态：" : "Current status:")}{Status(status, zh)}";
        // A null, empty or whitespace-only previous error adds nothing; otherwise a blank line
        // separates the two sections, and the error codes are rendered through Details.
        return string.IsNullOrWhiteSpace(previousError) ? current
            : $"{current}{Environment.NewLine}{Environment.NewLine}" +
              $"{(zh ? "上次操作错误：" : "Previous operation error:")}{Environment.NewLine}{Details(previousError, zh)}";
    }

    /// <summary>
    /// Splits the input on CR and LF and drops empty entries, so "a\r\nb" gives two codes and blank
    /// lines are ignored. Each code becomes its Error message followed by a line with the raw code,
    /// and blocks are separated by a blank line. An empty input gives an empty string.
    /// </summary>
    public static string Details(string codes, bool zh) => string.Join(
        $"{Environment.NewLine}{Environment.NewLine}",
        codes.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(code => $"{Error(code, zh)}{Environment.NewLine}" +
                (zh ? "错误代码：" : "Error code: ") + code));

    /// <summary>
    /// Maps a status value to a short label. Prefixed "unavailable:" values are passed to
    /// UnavailableStatus without the prefix, and any unlisted value gets the generic "Status
    /// unavailable" label.
    /// </summary>
    public static string Status(string value,
        bool zh) => value switch
        {
            "processes_observed" => zh ? "运行中" : "Running",
            "stopped" => zh ? "已停止" : "Stopped",
            _ when value.StartsWith("unavailable:", StringComparison.Ordinal) =>
                UnavailableStatus(value[12..], zh),
            "unknown" => zh ? "状态未确认" : "Status not confirmed",
            "ready" => zh ? "就绪" : "Ready",
            "not_started" => zh ? "未启动" : "Not started",
            "creating" => zh ? "创建未完成" : "Creation pending",
            "deleting" => zh ? "删除未完成" : "Deletion pending",
            "failed" => zh ? "失败" : "Failed",
            _ => zh ? "状态暂不可用" : "Status unavailable",
        };

    /// <summary>
    /// Explains why a status could not be read. Global-rules review codes, bare or with dotted
    /// keys, always use Error's text. Other codes use Error's text when it differs from the code,
    /// and otherwise fall back to a retry-or-contact-support line.
    /// </summary>
    private static string UnavailableStatus(string code, bool zh) =>
        code.StartsWith("global_rules_need_review", StringComparison.Ordinal)
        ? Error(code, zh)
        : Error(code, zh) is var detail && detail != code
            ? detail
            : zh ? "状态暂不可用，请重试或联系支持"
            : "Status unavailable. Retry or contact support.";

    /// <summary>
    /// Resolves one error code to a message. The prefix branches run before the exact-match table,
    /// so a structured code is interpreted by its parts. A structured code whose parts fail to
    /// parse drops through to later checks and usually ends at the table's generic default.
    /// </summary>
    public static string Error(string code, bool zh)
    {
        // Expected form is prefix.step.HRESULT, for example
        // "website_delete_failed.wait_exit.80070020". A code with a missing or malformed HRESULT
        // matches no later prefix and no table entry, so it gets the generic retry text.
        if (code.StartsWith("website_delete_", StringComparison.Ordinal))
        {
            // Splitting on '.' gives exactly three parts for a well-formed code; more dots or
            // fewer dots leave this branch.
            var parts = code.Split('.');
            // The HRESULT must be exactly eight hex digits with no 0x prefix; HexNumber parsing
            // into uint accepts values at or above 0x80000000.
            if (parts.Length == 3 && parts[2].Length == 8 && uint.TryParse(
                    parts[2], NumberStyles.HexNumber, CultureInfo.InvariantCulture,
                    out var websiteHresult))
            {
                // The step names the deletion phase where the failure happened; an unknown step
                // gets the general "cleaning up the website clone" wording.
                var step = parts[1] switch
                {
                    "read_receipt" => zh ? "读取删除进度" : "reading deletion progress",
                    "initialize" => zh ? "连接网站浏览器" : "connecting to the website browser",
                    "validate_profile" => zh ? "确认网站数据归属" : "verifying website data ownership",
                    "write_receipt" => zh ? "保存删除进度" : "saving deletion progress",
                    "request_delete" => zh ? "请求清除网站数据" : "requesting website data removal",
                    "wait_marked" => zh ? "等待浏览器确认删除" : "waiting for deletion acknowledgement",
                    "close_views" => zh ? "关闭网站页面" : "closing website pages",
                    "wait_exit" => zh ? "等待此分身的浏览器退出" : "waiting for this clone's browser to exit",
                    "wait_directory" => zh ? "等待网站数据清理完成" : "waiting for website data cleanup",
                    "remove_receipt" => zh ? "清理删除进度" : "removing deletion progress",
                    "save_state" => zh ? "保存分身状态" : "saving clone state",
                    "delete_icon" => zh ? "清理分身图标" : "removing clone icons",
                    "remove_record" => zh ? "移除分身记录" : "removing the clone record",
                    _ => zh ? "清理网站分身" : "cleaning up the website clone",
                };
                // The reason is chosen in order: a timeout prefix wins regardless of the HRESULT.
                // Next, 0x80070020–0x80070021 (Win32 errors 32 and 33 wrapped as HRESULTs) mean
                // files in use. Then 0x80070005 or an access-denied prefix mean access denied.
                // Anything else gets the general step-failed text.
                var reason = parts[0] == "website_delete_timeout"
                    ? (zh ? "等待超时" : "the wait timed out")
                    : websiteHresult is >= 0x80070020 and <= 0x80070021
                        ? (zh ? "文件仍被占用" : "files are still in use")
                        : websiteHresult == 0x80070005 || parts[0] == "website_delete_access_denied"
                            ? (zh ? "系统拒绝访问" : "access was denied")
                            : (zh ? "未能完成此步骤" : "this step could not complete");
                // Both languages close by pointing the user to Continue deletion, then to a
                // restart and copying the full details.
                return zh
                    ? $"删除网站分身时，{step}失败：{reason}。请点击“继续删除”；仍失败请重启 CyreRa 后重试，并复制完整详情。"
                    : $"Website deletion failed while {step}: {reason}. " +
                        "Use Continue deletion; if it still fails, restart CyreRa, retry and copy the full details.";
            }
        }
        // Covers file-cleanup failures of the form category.operation.HRESULT; the trailing dot in
        // each prefix keeps the bare category codes out of this branch.
        if (code.StartsWith("delete_io_error.", StringComparison.Ordinal)
            || code.StartsWith("delete_access_denied.", StringComparison.Ordinal)
            || code.StartsWith("delete_files_in_use.", StringComparison.Ordinal))
        {
            var parts = code.Split('.');
            // The recursive call with the bare category, for example "delete_io_error", reaches
            // the exact-match table and yields the category title used as the message's first
            // line.
            var title = Error(parts[0], zh);
            // Codes without a valid eight-digit HRESULT still get the category title from the
            // exact-match table, just without step or reason details. parts[0] is the bare
            // prefix, for example "delete_io_error", which the final switch maps.
            if (parts.Length != 3 || parts[2].Length != 8 || !uint.TryParse(
                parts[2], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hr))
            {
                return title;
            }
            // Names the file-system operation that failed; unrecognized operation names get the
            // general "cleaning up files" wording.
            var operation = parts[1] switch
            {
                "inspect" => zh ? "检查文件属性" : "checking file attributes",
                "enumerate" => zh ? "扫描目录" : "listing a directory",
                "inspect_link" => zh ? "检查链接类型" : "checking a link type",
                "remove_file" => zh ? "删除文件" : "removing a file",
                "remove_directory" => zh ? "删除文件夹" : "removing a directory",
                "remove_link" => zh ? "移除链接" : "removing a link",
                _ => zh ? "清理文件" : "cleaning up files",
            };
            // HRESULTs whose upper 16 bits are 0x8007 wrap a Win32 error in their lower 16 bits.
            // For example, 0x80070091 gives 145, which the reason switch maps to "directory not
            // empty". Any other HRESULT leaves win32 null and gets the generic reason.
            int? win32 = (hr & 0xffff0000) == 0x80070000 ? (int)(hr & 0xffff) : null;
            // This one HRESULT, seen under delete_io_error while removing a directory, is reported
            // as access denied. The code sets win32 to 5 and swaps the title for the
            // delete_access_denied one.
            if (parts[0] == "delete_io_error" && parts[1] == "remove_directory" && hr == 0x80131620)
            {
                win32 = 5;
                title = Error("delete_access_denied", zh);
            }
            // Covers not-found (2, 3), access denied (5), sharing and lock violations (32, 33),
            // directory not empty (145) and name too long (206); everything else, including a null
            // win32, says the system error number is in the copied details.
            var reason = win32 switch
            {
                2 or 3 => zh ? "文件或目录已不存在" : "the file or directory no longer exists",
                5 => zh ? "系统拒绝访问" : "access was denied",
                32 or 33 => zh ? "文件正被其他进程占用" : "the file is in use by another process",
                145 => zh ? "文件夹仍非空" : "the directory is not empty",
                206 => zh ? "文件名或路径过长" : "the file name or path is too long",
                _ => zh ? "底层文件操作失败，具体错误号已包含在复制详情中"
                    : "the file operation failed; the system error number is included in copied details",
            };
            // The title and the failure line are joined with a plain "\n".
            return title + (zh
                ? $"\n失败步骤：{operation}。系统返回：{reason}。"
                : $"\nFailed while {operation}: {reason}.");
        }
        // The suffix after "count_" must be digits only, because NumberStyles.None rejects signs
        // and whitespace, and it must be above zero. ".count_3" gives the message with 3
        // processes; ".count_0" or a non-number misses the exact table entry and ends at the
        // generic default.
        if (code.StartsWith("close_clone_before_configuration_repair.count_", StringComparison.Ordinal)
            && uint.TryParse(code["close_clone_before_configuration_repair.count_".Length..], NumberStyles.None,
                CultureInfo.InvariantCulture, out var processCount) && processCount > 0)
        {
            return zh
                ? $"修复前仍检测到此分身有 {processCount} 个进程。请先保存未完成的工作，再手动退出全部进程，或在“更多”中选择“修复配置并启动”。CyreRa 会在确认后仅停止此分身，补齐配置并保留数据。"
                : $"Before repair, {processCount} processes were still detected in this clone. Save your work, then exit all its processes manually or choose More → Repair configuration and open. After confirmation, CyreRa will stop only this clone, update its configuration and retain its data.";
        }
        if (code.StartsWith("sandbox_configuration_changed.", StringComparison.Ordinal))
        {
            // The setting name after the prefix is matched case-sensitively; unknown names become
            // the general "configuration entries" wording. A bare "sandbox_configuration_changed"
            // has no dot, so it skips this branch and uses its own table entry.
            var setting = code["sandbox_configuration_changed.".Length..] switch
            {
                "AutoRecover" => zh ? "自动恢复" : "automatic recovery",
                "FileRootPath" => zh ? "数据隔离路径" : "isolated data path",
                "DuoOwnerId" or "Ownership" => zh ? "分身归属" : "clone ownership",
                "WriteKeyPath" or "WriteFilePath" => zh ? "数据隔离规则" : "data isolation rules",
                "Enabled" => zh ? "启用状态" : "enabled state",
                "ConfigLevel" => zh ? "配置初始化版本" : "configuration initialization version",
                "BoxNameTitle" => zh ? "窗口名称显示设置" : "window title display setting",
                "SpecialImage" => zh ? "应用进程兼容规则" : "application process compatibility rule",
                _ => zh ? "配置项列表" : "configuration entries",
            };
            // Each setting name gets the same instruction: exit all the clone's processes, then
            // Open or Retry, and copy the details if it still fails.
            return zh
                ? $"分身的{setting}与预期不一致。请手动退出此分身全部进程，再点击“打开”或“重试”；仍失败请复制错误详情反馈。"
                : $"The clone's {setting} does not match the expected configuration. Exit all its processes manually, then use Open or Retry. If it still fails, copy error details for support.";
        }

        if (code.StartsWith("sandbox_template_changed.", StringComparison.Ordinal)
            || code.StartsWith("sandbox_template_unreviewed.", StringComparison.Ordinal))
        {
            // Everything after the first dot is passed to SandboxTemplatePolicy.DiagnosticName,
            // and the result is the template name shown in the message.
            var templateName = SandboxTemplatePolicy.DiagnosticName(code[(code.IndexOf('.') + 1)..]);
            // Changed templates and unreviewed templates share the name lookup but get different
            // messages; both say the operation was paused.
            if (code.StartsWith("sandbox_template_changed.", StringComparison.Ordinal))
            {
                return zh
                    ? $"Sandboxie 模板 {templateName} 的规则与已核对版本不同，操作已暂停。请复制错误详情反馈，无需删除模板。"
                    : $"Sandboxie template {templateName} has different rules from the reviewed version. The operation was paused. Copy error details for support; do not delete the template.";
            }
            return zh
                ? $"Sandboxie 模板 {templateName} 尚未完成兼容核对，操作已暂停。请复制错误详情反馈。"
                : $"Sandboxie template {templateName} has not been reviewed for compatibility. The operation was paused. Copy error details for support.";
        }

        // Accepts the bare code or a dotted list of setting keys, for example
        // "global_rules_need_review.KeyRootPath.OpenFilePath".
        if (code == "global_rules_need_review"
            || code.StartsWith("global_rules_need_review.", StringComparison.Ordinal))
        {
            // Each key after the first segment maps to a category. Exact names are compared in
            // lower case; the Open prefix and the Recover/Delete substring tests ignore case on
            // the original key. Distinct removes repeated categories, so two Open… keys appear
            // once.
            var names = code.Split('.').Skip(1).Select(key => key.ToLowerInvariant() switch
            {
                "keyrootpath" =>
                    zh ? "注册表隔离位置" : "registry isolation location",
                "ipcrootpath" =>
                    zh ? "进程通信隔离位置" : "IPC isolation location",
                "template" => zh ? "已启用的全局模板" : "enabled global templates",
                _ when key.StartsWith("Open", StringComparison.OrdinalIgnoreCase) =>
                    zh ? "全局资源放行规则" : "global resource access rules",
                _ when key.Contains("Recover", StringComparison.OrdinalIgnoreCase)
                    || key.Contains("Delete", StringComparison.OrdinalIgnoreCase) =>
                    zh ? "自动恢复或清理规则" : "automatic recovery or cleanup rules",
                _ => zh ? "其他全局隔离设置" : "other global isolation settings",
            }).Distinct();
            // Chinese joins the categories with the ideographic enumeration comma, and English
            // joins them with ", ".
            var list = string.Join(zh ? "、" : ", ", names);
            // With no keys, as with the bare code, the list is empty and the parenthesized part is
            // left out.
            return zh
                ? "需要复核 Sandboxie 的全局设置" +
                    (list.Length == 0 ? "" : $"（{list}）") +
                    "。暂不能确认这些设置与分身的数据隔离兼容，操作已暂停。请复制错误详情反馈。"
                : "Isolation review required for Sandboxie global settings" +
                    (list.Length == 0 ? "" : $" ({list})") +
                    ". Compatibility with this clone's isolated data is unconfirmed, so the operation was paused. Copy error details for support.";
        }

        // Exact codes with fixed messages; several related codes share one entry. Any unlisted
        // code gets the generic retry-and-contact-support text, as do structured codes whose parts
        // failed to parse above.
        return code switch
        {
            "pro_activation_required" =>
                zh ? "试用已结束或授权需要验证。请在设置中激活 Pro；已有分身和数据会保留。"
                : "Your trial ended or license needs verification. Activate Pro in Settings; existing clones and data are retained.",
            "shortcut_pro_required" =>
                zh ? "桌面快捷方式需激活 Pro，试用期不包含此功能。请先输入激活码。"
                : "Desktop shortcuts require activated Pro and are not included in the trial. Enter your activation code first.",
            "license_invalid_email" or "invalid_email" =>
                zh ? "请输入有效的购买邮箱。" : "Enter a valid purchase email.",
            "purchase_not_started" =>
                zh ? "请先点击“购买 Pro”，或输入已有激活码。" : "Choose Buy Pro first, or enter an existing activation code.",
            "handoff_unavailable" =>
                zh ? "购买尚未确认，或此购买链接已失效。完成支付后稍后重试；也可输入邮件中的激活码。"
                : "Purchase is not yet confirmed or this purchase link is no longer valid. Retry after payment, or enter the code from your email.",
            "handoff_verifier_mismatch" =>
                zh ? "无法确认此购买，请输入邮件中的激活码。" : "This purchase could not be verified. Enter the code from your email.",
            "license_invalid_code" =>
                zh ? "请输入有效的激活码。" : "Enter a valid activation code.",
            "license_storage_unavailable" =>
                zh ? "无法安全读取或保存本机授权，请检查 Windows 账户权限后重试。"
                : "Cannot securely read or save authorization. Check Windows account permissions and retry.",
            "license_invalid_response" =>
                zh ? "授权验证失败，请检查网络后重试；已有资料已保留。" : "License verification failed. Check your connection and retry; data is retained.",
            "license_network_unavailable" =>
                zh ? "暂时无法连接授权服务，请检查网络后重试。有效的离线授权仍可使用。"
                : "Cannot reach the license service. Check your connection; valid offline authorization remains available.",
            "device_limit_reached" =>
                zh ? "此激活码已用于 3 台设备（Windows 和 Mac 合计）。请先在旧设备退出激活，或前往官网管理设备。"
                : "This code is active on 3 devices across Windows and Mac. Deactivate an old device or manage devices on the website.",
            "license_unavailable" or "license_request_failed" =>
                zh ? "激活码无效或暂不可用，请检查激活码；也可前往官网找回。"
                : "The code is invalid or unavailable. Check it or recover it on the website.",
            "license_revoked" or "device_authentication_failed" =>
                zh ? "此设备的授权已失效，请重新激活或前往官网管理设备。"
                : "This device's authorization is no longer valid. Activate again or manage devices on the website.",
            "client_not_allowed" =>
                zh ? "授权服务暂未支持此客户端，请稍后重试或联系支持。"
                : "The license service does not yet accept this client. Retry later or contact support.",
            "license_not_activated" =>
                zh ? "请先输入激活码。" : "Enter your activation code first.",
            "rate_limited" =>
                zh ? "操作过于频繁，请稍后重试。" : "Too many requests. Please retry later.",
            "sandboxie_missing" =>
                zh ? "请在设置中选择完整的 Sandboxie 安装文件夹。"
                : "Select the complete Sandboxie installation folder in Settings.",
            "license_review_required" =>
                zh ? "请先在设置中阅读并确认 Sandboxie 许可条件。"
                : "Review and confirm the Sandboxie license terms in Settings first.",
            "source_missing" =>
                zh ? "找不到原应用，请检查其安装路径。"
                : "The original application is missing. Check its installation path.",
            "unsupported_source" =>
                zh ? "请选择已安装应用的 Windows 桌面 .exe 主程序。此入口不支持脚本、DLL、驱动、命令行程序或 ARM 程序。"
                : "Choose the installed app's Windows desktop .exe. Scripts, DLLs, drivers, console and ARM executables are not supported here.",
            "manifest_missing" =>
                zh ? "找不到此分身的运行配置，暂时无法操作。若创建尚未完成，请点击“重试”；若此前已使用过，请保留数据并联系支持，不要手动删除分身目录。"
                : "This clone's runtime configuration is missing, so the operation cannot continue. If creation is incomplete, use Retry. If you have used this clone before, keep its data and contact support; do not manually delete its folder.",
            "manifest_invalid" =>
                zh ? "此分身的运行配置无法读取或已损坏，已暂停操作。请保留分身数据并联系支持。"
                : "This clone's runtime configuration is unreadable or damaged. The operation was paused. Keep the clone data and contact support.",
            "identity_conflict" or "identity_changed" =>
                zh ? "分身记录与已有目录或运行配置不一致，已暂停操作以保留数据。请复制错误详情并联系支持。"
                : "The clone record does not match its existing directory or runtime configuration. The operation was paused to retain data. Copy error details and contact support.",
            "linked_source_rejected" =>
                zh ? "请选择原应用的真实文件，不能使用链接。" : "Choose the original application file rather than a link.",
            "source_changed_revalidation_required" =>
                zh ? "原应用已变化，请先手动退出此分身的全部进程，再在分身库点击“检查更新兼容性”。"
                : "The original app changed and needs revalidation. Close all processes of this clone manually, then use Check update compatibility in the library.",
            "engine_changed_revalidation_required" =>
                zh ? "Sandboxie 组件已变化，请先手动退出此分身的全部进程，再在分身库点击“检查更新兼容性”。"
                : "Sandboxie components changed and need revalidation. Close all processes of this clone manually, then use Check update compatibility in the library.",
            "close_clone_before_delete" =>
                zh ? "请先停止此分身，确认全部进程退出后再删除。"
                : "Stop this clone and wait for all its processes to exit before deleting it.",
            "sandbox_configuration_update_required" =>
                zh ? "此分身的配置待更新。请完全退出它，再点击“启动”或“打开”，CyreRa 会补齐设置并保留数据。"
                : "This clone needs a configuration update. Exit it completely, then choose Launch or Open. CyreRa will update the settings and retain its data.",
            "close_clone_before_configuration_repair" =>
                zh ? "此分身需要修复兼容配置。请先手动退出它的全部进程（包括后台微信子进程），再点击“打开”或“重试”；也可在重启电脑后操作。分身数据会保留。"
                : "This clone needs a compatibility configuration repair. Exit all its processes manually, including background WeChat helpers, then use Open or Retry. You can also retry after restarting Windows. Clone data is retained.",
            "close_all_chrome_before_probe_delete" =>
                zh ? "请关闭所有 Chrome 窗口和后台进程，再重试删除。"
                : "Close all Chrome windows and background processes, then retry deletion.",
            "chrome_close_manually" or "chrome_close_and_reopen_manually" =>
                zh ? "请手动关闭此 Chrome 分身窗口，再重试。" : "Close this Chrome clone window manually, then retry.",
            "chrome_process_changed" or "chrome_process_handoff" =>
                zh ? "Chrome 进程已变化，请手动关闭相关窗口后重试。"
                : "Chrome processes changed. Close the relevant windows manually and retry.",
            "legacy_probe_revalidation_required" =>
                zh ? "此分身需要补充文件检查，请先退出分身并点击“补充文件检查”。"
                : "Close this clone and use Set up file checks to establish the new file checks.",
            "revalidation_stale" =>
                zh ? "预览后文件或分身状态再次变化，请重新执行检查更新兼容性。"
                : "Files or clone state changed after preview. Review the update again.",
            "close_clone_before_revalidation" =>
                zh ? "请手动退出此分身的所有进程，再执行检查更新兼容性。"
                : "Exit all processes of this clone manually before revalidation.",
            "preparation_contains_data_review_required" =>
                zh ? "未完成的沙盒中已有数据，暂时保留；请保留现场并联系支持。"
                : "An incomplete sandbox contains data. It has been preserved; contact support.",
            "source_under_hidden_folder" =>
                zh ? "已找到原应用，但当前安装位置的隔离适配尚未完成，暂时无法创建分身。原应用可以继续使用，无需重新安装。"
                : "The app was found, but isolation for this installation location is not available yet. You can continue using the original app; no reinstall is needed.",
            "program_cache_location_unavailable" =>
                zh ? "无法使用独立程序副本目录，请检查用户目录位置。原应用及账号数据未更改。"
                : "The isolated program-copy location is unavailable. Check your user folder location. Original app and account data are unchanged.",
            "program_cache_ownership_conflict" =>
                zh ? "程序副本目录的归属或文件结构异常，已停止操作。请复制诊断详情。"
                : "The program-copy ownership or file layout is unexpected. The operation stopped; copy diagnostic details.",
            "program_copy_incomplete" =>
                zh ? "程序副本尚未准备完整。请停止此分身后重新启动，CyreRa 会重新准备程序文件。"
                : "The program copy is incomplete. Stop this clone and start again to prepare its program files.",
            "close_clone_before_program_copy" =>
                zh ? "此分身仍有后台进程。请先停止分身，再准备程序副本。"
                : "This clone still has background processes. Stop it before preparing its program copy.",
            "source_layout_unsupported" =>
                zh ? "应用目录结构超出当前检查范围，请选择标准安装目录中的程序。"
                : "This app directory layout is unsupported. Select an app in its standard installation folder.",
            "clone_window_unavailable" =>
                zh ? "已尝试打开此分身，但仍没有找到可显示的窗口。可从该分身的托盘图标打开，或先保存工作，点击卡片上的“停止分身”后再启动。"
                : "Tried to open this clone, but no displayable window was found. Open it from its tray icon, or save your work, choose Stop clone on its card, then launch again.",
            "clone_window_changed" =>
                zh ? "窗口进程已变化，请重新点击打开。" : "The window process changed. Click Open again.",
            "window_activation_denied" =>
                zh ? "Windows 未允许切换前台窗口，请点击此分身的任务栏图标。"
                : "Windows did not allow foreground activation. Click this clone's taskbar icon.",
            "already_running" =>
                zh ? "此分身已经在运行。" : "This clone is already running.",
            "clone_not_ready" or "deletion_pending" =>
                zh ? "此分身尚未就绪，请在分身库完成重试。" : "This clone is not ready. Complete its pending operation using Retry in the library.",
            "sandbox_configuration_changed" =>
                zh ? "无法确认此分身的 Sandboxie 配置与创建时一致，操作已暂停。请复制错误详情并联系支持。"
                : "The clone configuration could not be matched to its original settings. The operation was paused. Copy error details and contact support.",
            "sandboxie_query_failed" =>
                zh ? "无法查询 Sandboxie 状态，请检查组件安装与运行状态。"
                : "Cannot query Sandboxie. Check its installation and running services.",
            "sandbox_configuration_query_failed" =>
                zh ? "无法完整读取 Sandboxie 当前生效的配置，操作已暂停。请确认 Sandboxie 服务正常后重试，并保留错误详情。"
                : "The loaded Sandboxie configuration could not be read completely. The operation was paused. Check the Sandboxie service and retry, keeping the error details.",
            "launch_not_observed" =>
                zh ? "未确认分身启动，请检查组件状态后重试。"
                : "The clone launch was not confirmed. Check component status and retry.",
            "stop_not_observed" =>
                zh ? "尚未确认此分身的全部进程停止，后续操作已暂停。请检查此分身的后台进程；若在其他 Windows 登录会话中也打开了它，请在那里退出后重试。"
                : "This clone has not been confirmed stopped, so further operations were paused. Check its background processes. If it is open in another Windows login session, exit it there before retrying.",
            "shortcut_requires_published_app" =>
                zh ? "请从完整的 CyreRa Windows 测试包运行后创建快捷方式。"
                : "Run the complete CyreRa Windows test package to create shortcuts.",
            "shortcut_already_exists" =>
                zh ? "同名桌面快捷方式已存在，请先重命名或移走旧快捷方式。"
                : "A desktop shortcut with this name exists. Rename or move it first.",
            "command_timeout" =>
                zh ? "组件响应超时。请稍后重试，并检查 Sandboxie 是否正常运行。"
                : "The component timed out. Retry and check that Sandboxie is running.",
            "command_start_failed" or "command_failed" =>
                zh ? "无法完成组件命令。请在设置中重新检测组件后重试。"
                : "The component command failed. Check components in Settings and retry.",
            "linked_data_rejected" or "linked_directory_rejected" =>
                zh ? "分身数据根或受保护的位置存在链接，无法安全确定清理范围。已保留剩余数据，请复制错误详情反馈。"
                : "A link was found at the clone root or another protected location. The cleanup boundary cannot be confirmed. Remaining data was kept; copy error details for support.",
            "delete_unknown_reparse_point" =>
                zh ? "分身中存在无法识别的特殊文件或目录，尚未继续清理。请复制错误详情反馈；不要手动删除链接指向的文件。"
                : "The clone contains an unrecognized special file or folder. Cleanup was paused. Copy error details; do not manually delete link targets.",
            "delete_files_in_use" =>
                zh ? "分身的部分文件仍被占用。请关闭查看分身文件的窗口或相关程序，再点击“继续删除”；也可重启电脑后继续。"
                : "Some clone files are still in use. Close windows or programs accessing them, then Continue deletion; you can also retry after restarting Windows.",
            "delete_access_denied" =>
                zh ? "清理分身时遇到只读文件或权限不足，剩余数据已保留。请复制错误详情反馈，以检查文件权限。"
                : "Cleanup encountered read-only files or insufficient permission. Remaining data was kept. Copy error details so file permissions can be checked.",
            "delete_io_error" =>
                zh ? "清理分身文件时发生读写错误，剩余数据已保留。请检查磁盘和文件占用后点击“继续删除”；仍失败请复制详情。"
                : "File cleanup failed and remaining data was kept. Check the disk and open files, then Continue deletion. Copy details if it still fails.",
            "sandbox_prepared_directory_missing" or "sandbox_prepare_incomplete" =>
                zh ? "Sandboxie 未完成此分身的删除准备，暂未确认可清理的数据目录。请关闭此分身全部进程后继续删除；仍失败请复制详情。"
                : "Sandboxie deletion preparation is incomplete; the data folder is not confirmed for cleanup. Close all clone processes and continue deletion. Copy details if it still fails.",
            "sandbox_recreated_during_delete" =>
                zh ? "删除过程中发现分身数据被重新创建，已暂停清理。请退出此分身全部进程，再继续删除。"
                : "Clone data was recreated during deletion. Cleanup was paused. Exit all clone processes before continuing.",
            "sandbox_cleanup_incomplete" =>
                zh ? "分身仍有文件未清理完成。请点击“继续删除”完成剩余清理；仍失败请复制错误详情。"
                : "Some clone files remain after cleanup. Continue deletion to finish cleanup; copy error details if it still fails.",
            "unexpected_deletion_entry" or "unexpected_deletion_state" or "unexpected_deletion_directory" =>
                zh ? "待删除的目录结构或状态与此分身记录不一致，已停止清理并保留数据。请复制错误详情反馈。"
                : "The deletion folder structure or state does not match this clone. Cleanup stopped and data was kept. Copy error details for support.",
            "sandbox_disable_failed" =>
                zh ? "尚未确认此沙盒已禁用，暂未继续删除。请检查 Sandboxie 服务后继续；仍失败请复制错误详情。"
                : "The sandbox could not be confirmed disabled, so deletion was paused. Check Sandboxie and continue; copy error details if it still fails.",
            "access_denied" =>
                zh ? "没有访问所需文件或组件的权限。请检查安装目录及文件权限。" : "Access was denied. Check installation and file permissions.",
            "io_error" =>
                zh ? "无法读写文件。请检查磁盘空间、文件权限及是否被其他程序占用。" : "Could not read or write files. Check free space, permissions and whether another app is using them.",
            "database_unknown_schema" or "database_invalid_identity" or "database_corrupt" =>
                zh ? "本地数据库无法安全读取，已有文件已保留。请联系支持，不要手动删除数据文件。" : "The local database could not be read safely. Existing files were retained. Contact support without deleting data files.",
            "database_newer_version" =>
                zh ? "数据由更新的 CyreRa 创建，请使用对应或更新的程序打开。" : "This data was created by a newer CyreRa build. Use the matching or a newer app.",
            "database_write_failed" or "database_unavailable" =>
                zh ? "保存或读取本地数据失败。请检查磁盘空间和数据目录权限后重试。" : "Could not save or read local data. Check disk space and data directory permissions, then retry.",
            "clone_agreement_required" =>
                zh ? "请先阅读并同意应用分身使用协议。" : "Read and accept the Clone Usage Agreement first.",
            "entry_missing" or "clone_missing" or "workspace_missing" =>
                zh ? "此项目已不存在，请返回列表重新选择。" : "This item no longer exists. Return to the list and choose another item.",
            "invalid_website_url" or "invalid_web_uri" =>
                zh ? "请输入有效的网站地址，例如 example.com。" : "Enter a valid website address, such as example.com.",
            "invalid_icon_design" =>
                zh ? "图标编辑信息无效或已损坏。请保留现有图标文件并反馈错误详情。"
                : "Icon editing data is invalid or damaged. Keep the existing icon files and report the error details.",
            "invalid_icon" =>
                zh ? "无法读取图标。请选择不超过 20 MB 的 PNG、JPG、ICO 或 BMP 图片。" : "Cannot read this icon. Choose a PNG, JPG, ICO or BMP image up to 20 MB.",
            "invalid_name" => zh ? "名称需为 1–120 个字符。" : "The name must contain 1–120 characters.",
            "invalid_application_path" or "executable_missing" =>
                zh ? "应用路径无效或程序已被移走，请重新选择已安装的原应用。" : "The application path is invalid or missing. Select the installed original application again.",
            "sandboxie_api_missing" or "sandboxie_api_missing_or_wrong_architecture" =>
                zh ? "Sandboxie 接口缺失或架构不匹配，请修复 x64 组件安装。" : "The Sandboxie interface is missing or has the wrong architecture. Repair the x64 installation.",
            "sandbox_root_mismatch" or "sandbox_root_query_failed" =>
                zh ? "无法确认此分身的独立数据目录，已暂停操作以保留数据。请复制错误详情反馈。"
                : "The isolated data directory could not be verified. The operation was paused to retain data. Copy error details for support.",
            "sandbox_process_query_failed" =>
                zh ? "无法确认沙盒中的运行进程，请检查 Sandboxie 服务后重试。"
                : "Sandbox processes could not be verified. Check the Sandboxie service and retry.",
            "website_profile_identity_mismatch" =>
                zh ? "浏览器返回的网站身份与此分身不一致，已停止删除并保留数据。请复制诊断详情。"
                : "The browser returned a different profile identity. Deletion stopped and data was retained. Copy diagnostics.",
            "website_profile_path_outside_clone" =>
                zh ? "网站数据路径超出此分身的独立目录，已停止删除。请复制诊断详情。"
                : "The website data path is outside this clone's directory. Deletion stopped. Copy diagnostics.",
            "website_profile_path_changed" =>
                zh ? "网站数据位置与上次删除记录不一致，已停止删除。请复制诊断详情。"
                : "The website data location differs from the previous deletion record. Deletion stopped. Copy diagnostics.",
            "website_profile_link_rejected" =>
                zh ? "网站数据路径包含链接或目录联接，已停止删除以保护其他数据。请复制诊断详情。"
                : "The website data path contains a link or junction. Deletion stopped to protect other data. Copy diagnostics.",
            "website_profile_receipt_missing" =>
                zh ? "缺少网站数据删除进度，暂未确认清理完成。请点击“继续删除”。"
                : "Website deletion progress is missing; cleanup is not yet confirmed. Use Continue deletion.",
            "website_profile_busy" =>
                zh ? "网站数据仍被占用。请稍后或重启 CyreRa 后重试删除。"
                : "Website data is still in use. Retry shortly or restart CyreRa before retrying deletion.",
            "cancelled" => zh ? "操作已取消。" : "The operation was canceled.",
            _ => zh ? "请重试；若问题持续，请复制错误详情并联系支持。"
                      : "Please retry; if the problem persists, copy error details and contact support.",
        };
    }
}
