using CyreRa.Windows.Core;

namespace CyreRa.Windows.Infrastructure;

/// <summary>
/// Public website-delete errors are safe for the details panel: they expose
/// only a stage token and HRESULT code, never local paths or WebView strings.
/// </summary>
public static class WebsiteDeletionError {
    /// <summary>
    /// Cancellation and already-public probe errors pass through unchanged; anything else is
    /// reduced to category, stage and HRESULT.
    /// </summary>
    public static Exception Wrap(string stage, Exception error) {
        if (error is ProbeException or OperationCanceledException) return error;
        bool exactStage = stage is "read_receipt" or "initialize" or "save_state" or "validate_profile" or
            "write_receipt" or "remove_record" or "request_delete" or "wait_directory" or
            "remove_receipt" or "wait_marked" or "close_views" or "delete_icon" or "wait_exit" or "profile_cleanup";
        // Unknown stage names collapse to "cleanup", so caller text never reaches the message.
        string safeStage = exactStage ? stage : "cleanup";
        string category = error is TimeoutException ? "timeout" : error is UnauthorizedAccessException ? "access_denied" :
            error is IOException ? "io" : error is System.Runtime.InteropServices.COMException ? "runtime" : "failed";
        // Example: an IOException with HResult 0x80070020 at "wait_exit" gives
        // "website_delete_io.wait_exit.80070020".
        return new ProbeException($"website_delete_{category}.{safeStage}.{error.HResult:X8}");
    }
}
