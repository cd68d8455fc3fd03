/*
 * Runs a setup delegate inside a small WPF window, with a DependencyInstaller as its host, and
 * appends each progress line the host reports to a text block through the dispatcher. Loaded
 * starts the work, Closing keeps the window open while it runs, and Closed settles the outcome
 * task and disposes the cancellation source. The flags running, closeRequested and failure tie
 * these handlers together. Run owns its own Application and turns failure into an exit code.
 * EnsureWebViewAsync first asks the user, then shows the window and awaits outcome until the
 * window has closed.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using CyreRa.Windows.App.Desktop;
using CyreRa.Windows.Core;
using CyreRa.Windows.Infrastructure.Desktop;
using CyreRa.Windows.Infrastructure.Setup;

namespace CyreRa.Windows.App.Setup;

/// <summary>
/// Runs Core's DependencySetup with Infra's DependencyInstaller and shows its progress. It closes
/// itself on success or cancellation and stays open with the error text otherwise.
/// </summary>
internal sealed class DependencySetupWindow : Window
{
    private readonly CancellationTokenSource cancellation = new();
    /// <summary>
    /// With RunContinuationsAsynchronously, the caller awaiting outcome resumes apart from the
    /// Closed handler that completes it, instead of running inline inside it.
    /// </summary>
    private readonly TaskCompletionSource outcome = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TextBlock progress = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 10, 0, 0) };
    private readonly TextBlock error = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 10, 0, 0), Visibility = Visibility.Collapsed };
    private readonly ProgressBar bar = new() { IsIndeterminate = true, Height = 4, Margin = new(0, 14, 0, 0) };
    private readonly Button close;
    private readonly bool chinese;
    /// <summary>
    /// running starts true because Loaded begins the work at once, and it turns false only after
    /// the work has ended.
    /// </summary>
    private bool running = true, closeRequested;
    private Exception? failure;

    private DependencySetupWindow(bool chinese, Func<IDependencySetupHost, CancellationToken, Task> work)
    {
        this.chinese = chinese;
        Title = Text("CyreRa · 安装组件", "CyreRa · Install components");
        Width = 520; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen; FontSize = 13;
        FontFamily = new System.Windows.Media.FontFamily(Text("Microsoft YaHei UI", "Segoe UI"));
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/CyreRa;component/Desktop/DesktopTheme.xaml", UriKind.Relative) });
        SetResourceReference(BackgroundProperty, "Canvas"); SetResourceReference(ForegroundProperty, "Ink");
        progress.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        error.SetResourceReference(TextBlock.ForegroundProperty, "Warning");
        close = new Button { Content = Text("关闭", "Close"), IsEnabled = false, MinWidth = 88, MinHeight = 32, HorizontalAlignment = HorizontalAlignment.Right, Margin = new(0, 16, 0, 0) };
        close.Click += (_, _) => Close();
        var panel = new StackPanel { Margin = new(20) };
        panel.Children.Add(new TextBlock { Text = Text("正在检查并安装 CyreRa 所需的组件…", "Checking and installing the components CyreRa needs…"), FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(progress); panel.Children.Add(bar); panel.Children.Add(error); panel.Children.Add(close);
        Content = panel;
        // A started installer is never aborted, so closing only requests cancellation and the
        // window stays until the run has ended.
        Closing += (_, e) =>
        {
            if (!running) return;
            e.Cancel = true;
            // A second close attempt only keeps the window open, so cancellation is requested and
            // the notice is added once.
            if (closeRequested) return;
            closeRequested = true;
            cancellation.Cancel();
            Add(Text("正在取消；已启动的安装程序会先完成。", "Cancelling; an installer already started finishes first."));
        };
        // Outcome is settled only once the window is gone. A stored failure, even an
        // OperationCanceledException, faults the task, so the awaiting caller sees it as an
        // exception.
        Closed += (_, _) => { if (failure is null) outcome.TrySetResult(); else outcome.TrySetException(failure); cancellation.Dispose(); };
        Loaded += async (_, _) =>
        {
            // Lines may be reported from other threads, so each one is queued onto the window's
            // dispatcher before it touches the text block.
            var host = new DependencyInstaller(line => Dispatcher.InvokeAsync(() => Add(line)), WebViewUsable);
            try { await work(host, cancellation.Token); }
            catch (Exception exception) { failure = exception; }
            running = false;
            bar.Visibility = Visibility.Collapsed;
            close.IsEnabled = true;
            // Success, cancellation or a pending close request closes the window, and any error
            // text is shown only otherwise. A failure after a close request still stays in
            // failure, so Run returns 1 for it.
            if (failure is null or OperationCanceledException || closeRequested) { Close(); return; }
            var code = DesktopService.ErrorCode(failure);
            error.Text = DesktopMessages.Error(code, chinese) + "\n" + code;
            error.Visibility = Visibility.Visible;
        };
    }

    /// <summary>
    /// The --setup-dependencies path: no workspace exists yet, so the language follows Windows.
    /// Exit code 0 only when Sandboxie is ready.
    /// </summary>
    public static int Run()
    {
        var application = new Application();
        // A UI culture such as "zh-CN" or "zh-TW" selects the Chinese texts, and any other culture
        // selects English.
        var window = new DependencySetupWindow(CultureInfo.CurrentUICulture.Name.StartsWith("zh", StringComparison.OrdinalIgnoreCase), DependencySetup.RunAsync);
        application.Run(window);
        // failure is read only after application.Run returns, which happens once the window has
        // closed. A cancelled run leaves an OperationCanceledException there, so it also gives 1.
        return window.failure is null ? 0 : 1;
    }

    /// <summary>
    /// Declining the install is treated like a cancelled open, so the clone records no error for it.
    /// </summary>
    public static async Task EnsureWebViewAsync(Window? owner, bool chinese, CancellationToken token)
    {
        if (WebViewUsable()) return;
        token.ThrowIfCancellationRequested();
        var prompt = chinese
            ? "打开网站分身需要 Microsoft Edge WebView2 Runtime。现在从微软下载并安装吗？"
            : "Website clones need the Microsoft Edge WebView2 Runtime. Download and install it from Microsoft now?";
        var answer = owner is { IsLoaded: true }
            ? MessageBox.Show(owner, prompt, "CyreRa", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)
            : MessageBox.Show(prompt, "CyreRa", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        if (answer != MessageBoxResult.Yes) throw new OperationCanceledException(token);
        var window = new DependencySetupWindow(chinese, (host, t) => DependencySetup.RunComponentAsync(host, SetupComponent.WebView2, t));
        if (owner is { IsLoaded: true }) { window.Owner = owner; window.WindowStartupLocation = WindowStartupLocation.CenterOwner; }
        // The token callback can run on any thread, so it hops to the window's dispatcher. Once
        // the run has ended, running is false and Cancel is skipped, since Closed disposes the
        // source.
        using var registration = token.Register(() => window.Dispatcher.InvokeAsync(() => { if (window.running) window.cancellation.Cancel(); }));
        window.Show();
        await window.outcome.Task;
    }

    private static bool WebViewUsable()
    {
        // An empty version string also counts as no usable runtime.
        try { return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString()); }
        // A missing runtime throws on newer loaders; a loader that cannot start it counts the same.
        catch (Exception) { return false; }
    }

    /// <summary>
    /// A separator is added only between lines, so the first line starts the text without a leading
    /// newline.
    /// </summary>
    private void Add(string line) => progress.Text += (progress.Text.Length == 0 ? "" : "\n") + line;

    private string Text(string zh, string en) => chinese ? zh : en;
}
