/*
 * A WPF panel for editing a clone's icon design. The base image is either a file the user picks or
 * an icon fetched asynchronously for the website address, and the design adds an optional text or
 * symbol badge with its color, position and size. Every control change funnels into Update, which
 * shows or hides the badge options and re-renders a 256-pixel preview from a fresh Design
 * snapshot; failures only set the warning text. Website icon requests are keyed by normalized
 * address. A newer request cancels the older one, and results that arrive after the window closes
 * or the address changes are dropped. Update and BadgeChanged stay inert until the constructor
 * finishes wiring the controls.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using CyreRa.Windows.Core;

namespace CyreRa.Windows.App.Desktop;

internal sealed class CloneIconEditor : StackPanel
{
    private readonly Window owner;
    private readonly DesktopViewModel vm;
    private readonly Func<string> source;
    /// <summary>
    /// The user-chosen file. An empty value makes Design fall back to the website icon.
    /// </summary>
    private string imagePath;
    private string automaticImagePath = "";
    /// <summary>
    /// Normalized address of the latest website icon request. It is used to skip repeat requests
    /// and to discard results that belong to an older address.
    /// </summary>
    private string websiteRequest = "";
    /// <summary>
    /// Cancellation source for the in-flight icon request. It is set back to null when that same
    /// request finishes.
    /// </summary>
    private CancellationTokenSource? iconRequest;
    /// <summary>
    /// Set when the owner window closes, so a website icon arriving later is not applied.
    /// </summary>
    private bool closed;
    /// <summary>
    /// Returned again when the same address is requested, so callers can await the load that is
    /// already running.
    /// </summary>
    private Task pendingIcon = Task.CompletedTask;
    private readonly ComboBox kind = new(), symbols = new();
    private readonly TextBox text = new() { MinHeight = 40 }, color = new() { MinHeight = 40, Width = 96, FontSize = 12 };
    private readonly Grid textField = new();
    private readonly TextBlock textPlaceholder = new() { IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(13, 0, 13, 0) };
    private readonly Slider x = new() { Minimum = 0, Maximum = 1 }, y = new() { Minimum = 0, Maximum = 1 }, scale = new() { Minimum = 1, Maximum = 2 };
    private readonly Image preview = new() { Width = 104, Height = 104, Cursor = Cursors.SizeAll };
    private readonly TextBlock error = new() { TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 6, 0, 0) };
    private readonly StackPanel options = new();
    /// <summary>
    /// initialized gates Update and NotifyBadgeChanged while the constructor assigns initial
    /// control values.
    /// </summary>
    private bool initialized, dragging;
    private Point dragStart;
    /// <summary>
    /// Slider values captured at mouse-down; drag offsets are added to these rather than to the
    /// live values.
    /// </summary>
    private double dragX, dragY;
    /// <summary>
    /// Raised with the badge kind and the raw text when the kind or the text changes; color, symbol
    /// and position changes do not raise it.
    /// </summary>
    internal event Action<string, string>? BadgeChanged;

    /// <summary>
    /// An explicitly chosen image wins; an empty path falls back to the website icon. A
    /// SelectedIndex of -1, such as an unknown initial symbol, is read as index 0; an unknown initial
    /// badge is selected as none. With no badge the color is pinned to the first palette color
    /// instead of the text box value.
    /// </summary>
    public CloneIconDesign Design => new(string.IsNullOrEmpty(imagePath) ? automaticImagePath : imagePath,
        new[] { "none", "text", "symbol" }[Math.Max(0, kind.SelectedIndex)], kind.SelectedIndex == 1 ? text.Text : "",
        CloneIconDesign.Symbols[Math.Max(0, symbols.SelectedIndex)], kind.SelectedIndex == 0 ? "#F78A3B" : color.Text.Trim(), x.Value, y.Value, scale.Value);

    public CloneIconEditor(Window owner, DesktopViewModel vm, Func<string> source, CloneIconDesign initial)
    {
        RenderOptions.SetBitmapScalingMode(preview, BitmapScalingMode.HighQuality);
        this.owner = owner; this.vm = vm; this.source = source; imagePath = initial.BaseImagePath;
        // Closing the owner cancels any pending icon fetch.
        owner.Closed += (_, _) => { closed = true; iconRequest?.Cancel(); }; Children.Add(Label(vm.T("图标与角标", "Icon and badge")));
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var border = new Border { Child = preview, Padding = new Thickness(10), CornerRadius = new CornerRadius(12), Margin = new Thickness(0, 0, 16, 0) };
        border.SetResourceReference(Border.BackgroundProperty, "Panel"); DockPanel.SetDock(border, Dock.Left); row.Children.Add(border);
        var actions = new StackPanel(); row.Children.Add(actions);
        Children.Add(row);
        var buttons = new WrapPanel(); actions.Children.Add(buttons);
        buttons.Children.Add(Button(vm.T("选择图片…", "Choose image…"), Pick));
        buttons.Children.Add(Button(vm.T("恢复原图", "Use original"), () => { imagePath = ""; Update(); }));
        var hint = Label(vm.T("PNG / JPG / ICO / BMP，最大 20 MB。", "PNG / JPG / ICO / BMP, up to 20 MB."));
        hint.FontSize = 11;
        actions.Children.Add(hint);
        kind.ItemsSource = new[] { vm.T("不加角标", "No badge"), vm.T("文字角标", "Text badge"), vm.T("图标角标", "Symbol badge") };
        // IndexOf yields -1 for an unknown badge name, and Math.Max turns that into 0 (no badge).
        kind.SelectedIndex = Math.Max(0, Array.IndexOf(new[] { "none", "text", "symbol" }, initial.Badge)); actions.Children.Add(kind);
        textField.Children.Add(text); text.Text = initial.Text;
        textPlaceholder.Text = vm.T("1–5 个字符", "1–5 characters");
        textPlaceholder.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        textField.Children.Add(textPlaceholder);

        var appearance = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        appearance.ColumnDefinitions.Add(new ColumnDefinition());
        appearance.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        appearance.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        appearance.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        appearance.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var badgeContent = new Grid();
        badgeContent.Children.Add(textField);
        symbols.ItemsSource = new[] { $"★  {vm.T("星星", "Star")}", $"♥  {vm.T("爱心", "Heart")}", $"✓  {vm.T("对勾", "Check")}", $"⌂  {vm.T("家庭", "Home")}", $"▣  {vm.T("工作", "Work")}", $"●  {vm.T("圆点", "Dot")}" };
        // An unknown symbol leaves the index at -1, which Design reads as the first symbol.
        symbols.SelectedIndex = Array.IndexOf(CloneIconDesign.Symbols, initial.Symbol);
        badgeContent.Children.Add(symbols);
        appearance.Children.Add(badgeContent);
        var palette = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 8, 0) };
        Grid.SetColumn(palette, 1);
        appearance.Children.Add(palette);
        // The first swatch matches the color that Design pins when no badge is selected.
        foreach (var hex in new[] { "#F78A3B", "#3578E5", "#18A875", "#9B59B6", "#D94D62", "#334155" })
        {
            // Setting color.Text raises TextChanged, which re-renders the preview.
            var swatch = Button("", () => color.Text = hex);
            swatch.Width = 24; swatch.MinWidth = 24; swatch.Height = 24; swatch.MinHeight = 24; swatch.Margin = new Thickness(0, 0, 4, 0); swatch.Padding = new Thickness(0);
            swatch.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            swatch.ToolTip = hex; AutomationProperties.SetName(swatch, hex); palette.Children.Add(swatch);
        }
        color.Text = initial.Color; color.ToolTip = vm.T("自定义颜色 #RRGGBB", "Custom color #RRGGBB");
        Grid.SetColumn(color, 2); appearance.Children.Add(color);
        options.Children.Add(appearance);
        // Below 440 pixels of width, the palette and color box drop to a second row and the badge
        // content spans all three columns; wider, all three share one row.
        appearance.SizeChanged += (_, _) =>
        {
            var vertical = appearance.ActualWidth < 440;
            Grid.SetColumnSpan(badgeContent, vertical ? 3 : 1);
            Grid.SetRow(palette, vertical ? 1 : 0);
            Grid.SetColumn(palette, vertical ? 0 : 1);
            Grid.SetRow(color, vertical ? 1 : 0);
            palette.Margin = vertical ? new Thickness(0, 10, 8, 0) : new Thickness(12, 0, 8, 0);
            color.Margin = vertical ? new Thickness(0, 10, 0, 0) : new Thickness(0);
        };
        // Slider values set here fire no render, because the Update handlers attach later and
        // initialized is still false.
        AddSlider(vm.T("左右", "Horizontal"), x, initial.X); AddSlider(vm.T("上下", "Vertical"), y, initial.Y); AddSlider(vm.T("大小", "Size"), scale, initial.Scale);
        // Moves both position sliders to their maximum and sets scale to 1.5, the middle of its
        // 1–2 range. Each assignment triggers its own Update.
        var reset = Button(vm.T("↺ 重置位置与大小", "↺ Reset position and size"), () => { x.Value = 1; y.Value = 1; scale.Value = 1.5; });
        reset.HorizontalAlignment = HorizontalAlignment.Left; reset.Margin = new Thickness(0, 6, 0, 0); reset.FontSize = 12; reset.MinHeight = 30; reset.Padding = new Thickness(8, 4, 8, 4);
        reset.SetResourceReference(FrameworkElement.StyleProperty, "QuietButton");
        options.Children.Add(reset);
        var help = Label(vm.T("文字最多 5 个字；拖动预览可移动角标。", "Up to 5 characters. Drag the preview to move the badge."));
        help.FontSize = 11;
        options.Children.Add(help);
        Children.Add(options);
        error.SetResourceReference(TextBlock.ForegroundProperty, "Warning"); Children.Add(error);
        kind.SelectionChanged += (_, _) => { Update(); NotifyBadgeChanged(); };
        symbols.SelectionChanged += (_, _) => Update();
        text.TextChanged += (_, _) => { Update(); NotifyBadgeChanged(); };
        color.TextChanged += (_, _) => Update();
        foreach (var slider in new[] { x, y, scale })
            slider.ValueChanged += (_, _) => Update();
        // Dragging is disabled without a badge. Mouse capture keeps move events coming when the
        // pointer leaves the preview.
        preview.MouseLeftButtonDown += (_, e) =>
        {
            if (kind.SelectedIndex == 0) return;
            dragging = true; dragStart = e.GetPosition(preview); dragX = x.Value; dragY = y.Value; preview.CaptureMouse(); e.Handled = true;
        };
        preview.MouseMove += (_, e) =>
        {
            if (!dragging) return;
            var point = e.GetPosition(preview);
            // 75 preview pixels of movement cover the full 0–1 range. For example, starting at 0.5
            // and moving 30 pixels right gives 0.5 + 0.4 = 0.9; a larger move clamps at 1.
            x.Value = Math.Clamp(dragX + (point.X - dragStart.X) / 75, 0, 1);
            y.Value = Math.Clamp(dragY + (point.Y - dragStart.Y) / 75, 0, 1);
        };
        preview.MouseLeftButtonUp += (_, _) => { dragging = false; preview.ReleaseMouseCapture(); };
        // Ends the drag if capture is taken away without a button-up.
        preview.LostMouseCapture += (_, _) => dragging = false;
        // Becoming visible also starts a website icon refresh without awaiting it.
        IsVisibleChanged += (_, _) =>
        {
            Update();
            if (IsVisible) _ = RefreshWebsiteIcon();
        };
        // Set last so that the single Update below renders the fully wired initial state.
        initialized = true; Update();
        AutomationProperties.SetName(text, vm.T("角标文字", "Badge text"));
    }

    private TextBlock Label(string value)
    { var label = new TextBlock { Text = value, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 6) }; label.SetResourceReference(TextBlock.ForegroundProperty, "Muted"); return label; }
    /// <summary>
    /// Wraps Click so that callers pass a plain action.
    /// </summary>
    private Button Button(string label, Action action) { var b = new Button { Content = label, Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(10, 6, 10, 6), MinHeight = 32 }; b.Click += (_, _) => action(); return b; }
    private void AddSlider(string label, Slider slider, double value)
    {
        var row = new Grid { Margin = new Thickness(0, 2, 0, 2), MinHeight = 32 };
        // The label column is 44 pixels for Chinese and 82 otherwise.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(vm.Chinese ? 44 : 82) }); row.ColumnDefinitions.Add(new ColumnDefinition()); row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46) });
        var name = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, FontSize = 12 };
        name.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        row.Children.Add(name);
        // Scale gets a coarser keyboard step (0.05) than the position sliders (0.02).
        slider.Value = value; slider.VerticalAlignment = VerticalAlignment.Center; slider.Margin = new Thickness(0, 0, 8, 0); slider.SmallChange = slider == scale ? .05 : .02; slider.LargeChange = .1; slider.SetResourceReference(FrameworkElement.StyleProperty, "BadgeSlider"); Grid.SetColumn(slider, 1); row.Children.Add(slider);
        // Shown as a percentage: x at 0.5 reads "50%", and scale at 1.5 reads "150%".
        var amount = new TextBlock { Text = Math.Round(slider.Value * 100) + "%", FontSize = 12, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
        amount.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        Grid.SetColumn(amount, 2); row.Children.Add(amount); slider.ValueChanged += (_, _) => amount.Text = Math.Round(slider.Value * 100) + "%";
        options.Children.Add(row); AutomationProperties.SetName(slider, label);
    }
    /// <summary>
    /// An address that does not normalize cancels any fetch and clears the automatic image. The
    /// same address returns the pending task. A new address clears the old icon at once, cancels
    /// the previous request and starts a fresh load.
    /// </summary>
    public Task RefreshWebsiteIcon()
    {
        if (!WebsiteAddress.TryNormalize(source(), out var normalized))
        {
            iconRequest?.Cancel();
            websiteRequest = ""; automaticImagePath = ""; Update();
            return Task.CompletedTask;
        }
        // This also holds after a load completes, so an address already fetched is not fetched
        // again until it changes.
        if (websiteRequest == normalized) return pendingIcon;
        websiteRequest = normalized; automaticImagePath = "";
        iconRequest?.Cancel(); Update();
        var request = new CancellationTokenSource(); iconRequest = request;
        return pendingIcon = LoadWebsiteIconAsync(normalized, request);
    }
    /// <summary>
    /// Applies the cached icon only if this request is still current. A null result clears the
    /// automatic image.
    /// </summary>
    private async Task LoadWebsiteIconAsync(string url, CancellationTokenSource request)
    {
        try
        {
            var icon = await WebsiteIconCache.LoadAsync(url, request.Token);
            // The cancellation and address checks drop results that a newer RefreshWebsiteIcon
            // call has superseded.
            if (closed || request.IsCancellationRequested || websiteRequest != url) return;
            automaticImagePath = icon ?? ""; Update();
        }
        catch (Exception) { }
        finally
        {
            // The identity check keeps a finished older request from clearing the source of a
            // newer request.
            if (iconRequest == request) iconRequest = null;
            request.Dispose();
        }
    }
    /// <summary>
    /// ReadImage serves as a probe: the path is replaced only if the file reads, so a failure keeps
    /// the previous image and shows the error.
    /// </summary>
    private void Pick()
    {
        var dialog = new OpenFileDialog { Filter = vm.T("图片|*.png;*.jpg;*.jpeg;*.ico;*.bmp", "Images|*.png;*.jpg;*.jpeg;*.ico;*.bmp"), CheckFileExists = true };
        if (dialog.ShowDialog(owner) != true) return;
        try { DesktopIcons.ReadImage(dialog.FileName); imagePath = dialog.FileName; Update(); }
        catch { error.Text = vm.T("无法读取图片，请选择有效图片（最大 20 MB）。", "Cannot read image. Choose a valid image up to 20 MB."); }
    }
    /// <summary>
    /// Runs the design checks, requires non-blank text for a text badge and builds the base image
    /// for the current source. Any exception makes it return false with the warning shown.
    /// </summary>
    public bool Validate()
    {
        try
        {
            // Each Design access builds a new snapshot from the current control values.
            Design.Validate();
            if (Design.Badge == "text" && string.IsNullOrWhiteSpace(Design.Text))
                throw new ProbeException("invalid_icon_design");
            IconArtwork.Base(Design, source());
            error.Text = ""; return true;
        }
        catch { error.Text = vm.T("请检查图片、角标文字（1–5 个字）和颜色（#RRGGBB）。", "Check the image, badge text (1–5 characters), and color (#RRGGBB)."); return false; }
    }
    /// <summary>
    /// The last successful render; it keeps the previous image when Update fails.
    /// </summary>
    public ImageSource? Preview => preview.Source;
    private void NotifyBadgeChanged()
    {
        // Skipped during construction, so assigning the initial kind and text does not notify
        // listeners.
        if (initialized) BadgeChanged?.Invoke(Design.Badge, text.Text);
    }
    /// <summary>
    /// Collapses the badge options when there is no badge and shows only the text field or the
    /// symbol list for the selected kind.
    /// </summary>
    private void Update()
    {
        if (!initialized) return;
        options.Visibility = kind.SelectedIndex == 0 ? Visibility.Collapsed : Visibility.Visible;
        textField.Visibility = kind.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
        textPlaceholder.Visibility = string.IsNullOrEmpty(text.Text) ? Visibility.Visible : Visibility.Collapsed;
        symbols.Visibility = kind.SelectedIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
        // Validation runs before rendering; on any failure the preview source is left at its
        // previous image.
        try { Design.Validate(); preview.Source = IconArtwork.Render(IconArtwork.Base(Design, source()), Design, 256); error.Text = ""; }
        catch { error.Text = vm.T("预览未更新，请检查图片、角标文字与颜色。", "Preview unchanged. Check the image, badge text and color."); }
    }
}
