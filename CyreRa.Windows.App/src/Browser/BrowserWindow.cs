/*
 * Hosts one clone's browsing session in a WPF window made of WebView2 tabs, with a toolbar for
 * back, forward, reload, address entry, copy and opening in the default browser, and a status line
 * below. AddTab builds a tab's header and registers it. Configure must run once that tab's
 * CoreWebView2 exists; it attaches handlers that block anything but http and https, hand popups to
 * the host, and route permission and download requests through dialogs that default to deny or
 * cancel. Closing the main tab or the last tab closes the window, and closing the window closes
 * every tab. All UI strings go through Text, which lets the host pick Chinese or English.
 */
using Microsoft.Web.WebView2.Core;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CyreRa.Windows.Core;
using CyreRa.Windows.Infrastructure.Desktop;
using CyreRa.Windows.App.Desktop;

namespace CyreRa.Windows.App.Browser;

internal sealed class BrowserWindow : Window
{
    private readonly BrowserHost host;
    private readonly TabControl tabs = new();
    /// <summary>
    /// Kept alongside tabs.Items; Selected and CloseTab map a TabItem back to its BrowserTab
    /// through this list.
    /// </summary>
    private readonly List<BrowserTab> views = [];
    private readonly TextBox address = new() { MinWidth = 140, VerticalContentAlignment = VerticalAlignment.Center, Margin = new(6, 0, 6, 0) };
    private readonly Button back;
    private readonly Button forward;
    private readonly TextBlock status = new() { Margin = new(12, 6, 12, 6), TextTrimming = TextTrimming.CharacterEllipsis };
    /// <summary>
    /// Reassigned by every non-popup AddTab; closing this tab closes the whole window.
    /// </summary>
    private BrowserTab? main;

    public CloneProfile Clone { get; }
    public bool IsClosed { get; private set; }
    /// <summary>
    /// First open tab whose WebView2 core is initialized, or null once the window has closed or no
    /// tab qualifies.
    /// </summary>
    internal CoreWebView2? DeletionView => IsClosed ? null : views.FirstOrDefault(tab => !tab.Closed && tab.View.CoreWebView2 is not null)?.View.CoreWebView2;
    /// <summary>
    /// Matches by TabItem reference, so a tab whose item was removed is never returned.
    /// </summary>
    private BrowserTab? Selected => views.FirstOrDefault(tab => tab.Item == tabs.SelectedItem);

    public BrowserWindow(BrowserHost host, CloneProfile clone)
    {
        this.host = host;
        Clone = clone;
        Title = $"{clone.Name} · CyreRa"; Width = 1180; Height = 800;
        MinWidth = 760; MinHeight = 480; FontFamily = new FontFamily(Text("Microsoft YaHei UI", "Segoe UI")); FontSize = 13; UseLayoutRounding = true;
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/CyreRa;component/Desktop/DesktopTheme.xaml", UriKind.Relative) });
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/CyreRa;component/Browser/BrowserTheme.xaml", UriKind.Relative) });
        // Re-applied on every activation so a change to host.Theme or the Windows app theme shows
        // when the window regains focus.
        ApplyTheme(); Activated += (_, _) => ApplyTheme();
        var root = new DockPanel();
        var toolbar = new DockPanel { Margin = new(12, 10, 12, 6) };
        // CanGoBack is checked at click time, so a button left enabled by a stale refresh does
        // nothing.
        back = IconAction("\uE72B", Text("后退", "Back"), () => { var view = Selected?.View.CoreWebView2; if (view?.CanGoBack == true) view.GoBack(); });
        forward = IconAction("\uE72A", Text("前进", "Forward"), () => { var view = Selected?.View.CoreWebView2; if (view?.CanGoForward == true) view.GoForward(); });
        toolbar.Children.Add(back); toolbar.Children.Add(forward);
        toolbar.Children.Add(IconAction("\uE72C", Text("重新载入", "Reload"), () => Selected?.View.CoreWebView2?.Reload()));
        // Right-docked children stack from the right edge in the order added, so Default browser
        // ends up rightmost and Go sits next to the address box.
        var defaultBrowser = Action(Text("默认浏览器", "Default browser"), Text("用默认浏览器打开当前网址", "Open this address in your default browser"), OpenExternal); DockPanel.SetDock(defaultBrowser, Dock.Right); toolbar.Children.Add(defaultBrowser);
        // Only an http or https address without user info is copied; anything else leaves the
        // clipboard untouched.
        var copy = Action(Text("复制", "Copy"), Text("复制当前网址", "Copy current address"), () => { if (TryWebAddress(Selected?.View.CoreWebView2?.Source ?? "", out var url)) Clipboard.SetText(url); }); DockPanel.SetDock(copy, Dock.Right); toolbar.Children.Add(copy);
        var go = Action(Text("前往", "Go"), Text("打开输入的网址", "Navigate to address"), NavigateAddress); DockPanel.SetDock(go, Dock.Right); toolbar.Children.Add(go);
        address.Height = address.MinHeight = 36; address.FontSize = 13; address.ToolTip = Text("输入网站地址，自动补全 HTTPS", "Enter an address; HTTPS is added automatically");
        status.SetResourceReference(FrameworkElement.StyleProperty, "BrowserStatus");
        System.Windows.Automation.AutomationProperties.SetName(address, Text("网站地址", "Website address"));
        address.KeyDown += (_, args) => { if (args.Key == Key.Enter) { NavigateAddress(); args.Handled = true; } };
        // Added last, so the DockPanel gives the address box the remaining width.
        toolbar.Children.Add(address);
        DockPanel.SetDock(toolbar, Dock.Top); root.Children.Add(toolbar);
        DockPanel.SetDock(status, Dock.Bottom); root.Children.Add(status);
        root.Children.Add(tabs); Content = root;
        tabs.SelectionChanged += (_, _) => RefreshNavigation();
        // Sets IsClosed before closing tabs so CloseTab does not call Close again, and iterates a
        // copy because CloseTab removes from views.
        Closed += (_, _) => { IsClosed = true; foreach (var tab in views.ToArray()) CloseTab(tab); };
    }

    private string Text(string chinese, string english) => host.Text(chinese, english);

    private void ApplyTheme()
    {
        // Only "dark" and "system" can turn dark mode on; for "system", AppsUseLightTheme equal to
        // 0 means dark, a missing value reads as 1 (light), and a registry error falls back to
        // light.
        var dark = host.Theme == "dark";
        if (host.Theme == "system") try { dark = Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize", "AppsUseLightTheme", 1) is int light && light == 0; } catch { dark = false; }
        Resources["BodyFont"] = FontFamily;
        // Each role gets its light or dark color; Accent is the same in both, and HoverOverlay
        // uses eight-digit ARGB for transparency.
        foreach (var (role, light, darkValue) in new[] { ("Canvas", "#F5F6F8", "#191C24"), ("Panel", "#FFFFFF", "#232731"), ("Ink", "#202735", "#F1F3F7"), ("Muted", "#667185", "#A9B2C3"), ("Line", "#E3E7EE", "#373D4A"), ("Subtle", "#EDEFF3", "#303643"), ("HoverOverlay", "#0A25334A", "#12FFFFFF"), ("Accent", "#F58A45", "#F58A45") }) Resources[role] = DesktopWindow.Brush(dark ? darkValue : light);
        SetResourceReference(BackgroundProperty, "Canvas");
        SetResourceReference(ForegroundProperty, "Ink");
    }

    /// <summary>
    /// Builds a normal Action button, then swaps its label for the glyph, so the tooltip and
    /// automation name stay as readable text.
    /// </summary>
    private Button IconAction(string glyph, string tooltip, Action action) { var button = Action(glyph, tooltip, action); button.Content = new TextBlock { Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 14, VerticalAlignment = VerticalAlignment.Center }; button.Width = 36; button.Padding = new(0); button.SetResourceReference(FrameworkElement.StyleProperty, "QuietButton"); return button; }

    private Button Action(string label, string tooltip, Action action)
    {
        var button = new Button { Content = label, ToolTip = tooltip, MinWidth = 34, MinHeight = 36, Height = 36, Padding = new(10, 0, 10, 0), Margin = new(2, 0, 2, 0) };
        System.Windows.Automation.AutomationProperties.SetName(button, tooltip);
        // Any exception from the action appears in the status line instead of escaping the click
        // handler.
        button.Click += (_, _) => { try { action(); } catch (Exception error) { ShowError(error); } };
        return button;
    }

    public BrowserTab AddTab(bool popup = false)
    {
        if (IsClosed) throw new ObjectDisposedException(nameof(BrowserWindow));
        // Popup tabs start as "New tab", others as the clone name, until DocumentTitleChanged
        // replaces it.
        var tab = new BrowserTab { IsPopup = popup }; tab.Title.Text = popup ? Text("新标签页", "New tab") : Clone.Name;
        var header = new StackPanel { Orientation = Orientation.Horizontal }; header.Children.Add(tab.Title);
        var close = IconAction("\uE8BB", Text("关闭标签页", "Close tab"), () => CloseTab(tab)); close.MinWidth = close.MinHeight = 24; close.Height = close.Width = 24; close.Margin = new(10, 0, 0, 0);
        if (close.Content is TextBlock icon) icon.FontSize = 10;
        // Selecting the new item raises SelectionChanged, which refreshes the toolbar for it.
        header.Children.Add(close); tab.Item.Header = header; tab.Item.Content = tab.View; views.Add(tab); tabs.Items.Add(tab.Item); tabs.SelectedItem = tab.Item;
        if (!popup) main = tab;
        return tab;
    }

    public void Configure(BrowserTab tab)
    {
        // Precondition: the tab's WebView2 has finished initializing; otherwise core is null and
        // the first subscription throws.
        var core = tab.View.CoreWebView2;
        // Top-level navigation is cancelled when the window or tab is closed or the address is not
        // http or https; about:blank passes only in popup tabs.
        core.NavigationStarting += (_, args) => { if (IsClosed || tab.Closed || !IsPageNavigation(args.Uri, tab.IsPopup)) { args.Cancel = true; if (!IsClosed) status.Text = Text("已阻止不支持的网址。仅允许 http 和 https。", "Unsupported address blocked. Only http and https are allowed."); } else status.Text = Text("正在载入…", "Loading…"); };
        // Frames may always load about:blank but are held to the same http or https rule
        // otherwise.
        core.FrameNavigationStarting += (_, args) => { if (!IsPageNavigation(args.Uri, true)) args.Cancel = true; };
        core.LaunchingExternalUriScheme += (_, args) => args.Cancel = true;
        // Only the selected tab drives the address box and back and forward buttons.
        core.SourceChanged += (_, _) => { if (!tab.Closed && Selected == tab) RefreshNavigation(); };
        core.HistoryChanged += (_, _) => { if (!tab.Closed && Selected == tab) RefreshNavigation(); };
        // A blank page title falls back to the clone name.
        core.DocumentTitleChanged += (_, _) => { if (!tab.Closed) tab.Title.Text = string.IsNullOrWhiteSpace(core.DocumentTitle) ? Clone.Name : core.DocumentTitle; };
        // A successful load clears the status; a failure shows a retry hint, and only for the
        // selected tab.
        core.NavigationCompleted += (_, args) => { if (!tab.Closed && Selected == tab) status.Text = args.IsSuccess ? "" : Text("页面载入失败，请检查网络后重试。", "The page could not load. Check your connection and retry."); };
        core.NewWindowRequested += async (_, args) => await host.OpenPopupAsync(this, tab, args);
        core.WindowCloseRequested += (_, _) => CloseTab(tab);
        core.PermissionRequested += async (_, args) => await RequestPermissionAsync(tab, args);
        core.DownloadStarting += async (_, args) => await DownloadAsync(tab, args);
        core.ProcessFailed += (_, _) => { if (!IsClosed) status.Text = Text("浏览器进程已停止。请关闭此窗口后重新打开分身。", "The browser process stopped. Close this window and reopen the clone."); };
        // Syncs the toolbar right away, since no navigation event may have fired yet.
        RefreshNavigation();
    }

    private async Task RequestPermissionAsync(BrowserTab tab, CoreWebView2PermissionRequestedEventArgs args)
    {
        // The deferral keeps the request pending across the await; Deny and not saving in the
        // profile are set first, so any early return, exception or No answer denies this request
        // only.
        using var deferral = args.GetDeferral();
        args.SavesInProfile = false;
        args.State = CoreWebView2PermissionState.Deny;
        try
        {
            await Dispatcher.InvokeAsync(() =>
            {
                // A request whose origin is not an http or https address stays denied without a
                // prompt.
                if (IsClosed || tab.Closed || !IsEnabled || !TryWebAddress(args.Uri, out var origin)) return;
                var kind = args.PermissionKind switch
                {
                    CoreWebView2PermissionKind.Camera => Text("摄像头", "camera"),
                    CoreWebView2PermissionKind.Microphone => Text("麦克风", "microphone"),
                    CoreWebView2PermissionKind.Geolocation => Text("位置", "location"),
                    CoreWebView2PermissionKind.Notifications => Text("通知", "notifications"),
                    CoreWebView2PermissionKind.ClipboardRead => Text("读取剪贴板", "read clipboard"),
                    _ => args.PermissionKind.ToString()
                };
                var prompt = Text("允许此网站本次访问以下权限？\n", "Allow this website access for this request?\n") + new Uri(origin).GetLeftPart(UriPartial.Authority) + "\n\n" + kind;
                // No is the default button, and the window and tab are rechecked after the modal
                // dialog because either may have closed while it was open.
                if (MessageBox.Show(this, prompt, Text("网站权限", "Website permission"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes
                    && !IsClosed && !tab.Closed && IsEnabled) args.State = CoreWebView2PermissionState.Allow;
            });
        }
        catch (Exception error)
        {
            if (!IsClosed && !tab.Closed) ShowError(error);
        }
        finally
        {
            // Completing in finally lets WebView2 act on the chosen state even when the dialog
            // threw.
            deferral.Complete();
        }
    }

    private async Task DownloadAsync(BrowserTab tab, CoreWebView2DownloadStartingEventArgs args)
    {
        using var deferral = args.GetDeferral();
        // Handled suppresses WebView2's own download UI, and Cancel stays true unless the user
        // picks a file below.
        args.Handled = true;
        args.Cancel = true;
        try
        {
            await Dispatcher.InvokeAsync(() =>
            {
                if (IsClosed || tab.Closed || !IsEnabled) return;
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Title = Text("保存下载文件", "Save download"),
                    FileName = Path.GetFileName(args.ResultFilePath),
                    Filter = Text("所有文件|*.*", "All files|*.*"),
                    OverwritePrompt = true,
                    CheckPathExists = true,
                    AddExtension = false
                };
                // Cancelling the dialog, or the window or tab closing meanwhile, leaves the
                // download cancelled.
                if (dialog.ShowDialog(this) != true || IsClosed || tab.Closed || !IsEnabled) return;
                args.ResultFilePath = dialog.FileName;
                args.Cancel = false;
                var download = args.DownloadOperation;
                // Tracked so CloseTab can cancel it if it is still running.
                tab.Downloads.Add(download);
                download.StateChanged += (_, _) =>
                {
                    if (IsClosed || tab.Closed) return;
                    // Any state other than InProgress or Completed is reported as interrupted,
                    // with WebView2's reason appended.
                    status.Text = download.State == CoreWebView2DownloadState.InProgress
                        ? Text("正在下载…", "Downloading…")
                        : download.State == CoreWebView2DownloadState.Completed
                            ? Text("下载完成。", "Download complete.")
                            : Text("下载已中断：", "Download interrupted: ") + download.InterruptReason;
                };
                status.Text = Text("正在下载…", "Downloading…");
            });
        }
        catch (Exception error)
        {
            if (!IsClosed && !tab.Closed) ShowError(error);
        }
        finally
        {
            deferral.Complete();
        }
    }

    /// <summary>
    /// Reselects the main tab only if it is still open, then restores a minimized window and brings
    /// it forward.
    /// </summary>
    public void ActivateMainTab() { if (main is { Closed: false }) tabs.SelectedItem = main.Item; if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal; Activate(); }

    public void CloseTab(BrowserTab tab)
    {
        // Repeated calls return here, so closing from the button, the page and the window close
        // path cannot double-dispose.
        if (tab.Closed) return;
        tab.Closed = true;
        // Errors from cancelling a download are ignored so the remaining cleanup still runs.
        foreach (var download in tab.Downloads) try { if (download.State == CoreWebView2DownloadState.InProgress) download.Cancel(); } catch (System.Runtime.InteropServices.COMException) { } catch (InvalidOperationException) { }
        tab.Downloads.Clear(); tab.View.Dispose(); tab.Item.Content = null; tabs.Items.Remove(tab.Item); views.Remove(tab);
        // Closes the window when the main tab or the last tab goes, except while the window itself
        // is already closing.
        if (!IsClosed && (tab == main || views.Count == 0)) Close();
    }

    private void RefreshNavigation()
    {
        if (IsClosed) return;
        // With no selected tab or core, the address box is cleared and both history buttons are
        // disabled.
        var view = Selected?.View.CoreWebView2; address.Text = view?.Source ?? ""; back.IsEnabled = view?.CanGoBack == true; forward.IsEnabled = view?.CanGoForward == true;
    }

    private void NavigateAddress()
    {
        var view = Selected?.View.CoreWebView2; if (view is null) return;
        // On failure the typed text stays for correction; on success the box shows the normalized
        // address that is loaded.
        if (!WebsiteAddress.TryNormalize(address.Text, out var url)) { status.Text = Text("请输入有效的网站地址，例如 example.com。", "Enter a valid website address, such as example.com."); return; }
        address.Text = url; view.Navigate(url);
    }

    private void OpenExternal()
    {
        // Only an http or https address without user info is handed to the shell.
        if (!TryWebAddress(Selected?.View.CoreWebView2?.Source ?? "", out var url)) return;
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
    }

    public void ShowError(Exception error)
    {
        if (IsClosed) return;
        var code = DesktopService.ErrorCode(error);
        // Language is chosen by checking whether Text picks its first argument, and the raw error
        // code is kept in the tooltip.
        status.Text = DesktopMessages.Error(code, Text("zh", "en") == "zh");
        status.ToolTip = code;
    }

    internal static bool TryWebAddress(string value, out string normalized)
    {
        normalized = "";
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https")
            || string.IsNullOrWhiteSpace(uri.Host)
            || !string.IsNullOrEmpty(uri.UserInfo))
            return false;
        normalized = uri.AbsoluteUri;
        return true;
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so about:blank, matched case-insensitively, is accepted
    /// only when allowBlank is true.
    /// </summary>
    internal static bool IsPageNavigation(string value, bool allowBlank) => TryWebAddress(value, out _) || allowBlank && string.Equals(value, "about:blank", StringComparison.OrdinalIgnoreCase);
}
