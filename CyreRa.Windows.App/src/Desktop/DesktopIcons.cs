using System.Globalization;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CyreRa.Windows.Core;

namespace CyreRa.Windows.App.Desktop;

internal static class DesktopIcons
{
    /// <summary>
    /// The 20 MB limit is the one the icon editor names to the user.
    /// </summary>
    public static ImageSource ReadImage(string path)
    {
        byte[] data;
        try
        {
            if (new FileInfo(path).Length > 20L * 1024 * 1024) throw new ProbeException("invalid_icon");
            data = File.ReadAllBytes(path);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            throw new ProbeException("invalid_icon");
        }
        return ReadImage(data);
    }

    public static BitmapSource ReadImage(byte[] data)
    {
        try
        {
            using var stream = new MemoryStream(data, false);
            var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            // An .ico holds several sizes; the largest one stays sharpest when drawn at 256.
            var frame = decoder.Frames.MaxBy(item => (long)item.PixelWidth * item.PixelHeight) ?? throw new ProbeException("invalid_icon");
            // Frozen so the website icon validator may run off the UI thread.
            frame.Freeze();
            return frame;
        }
        catch (Exception error) when (error is not ProbeException)
        {
            // Codecs fail with many exception types on bad bytes; callers only need to know the
            // image is unusable.
            throw new ProbeException("invalid_icon");
        }
    }

    /// <summary>
    /// A stored icon file wins, then the source: an executable's own icon, or a website icon that
    /// WebsiteIconCache already holds. Null means the caller falls back to a built-in image.
    /// </summary>
    public static ImageSource? Load(string iconPath, string source)
    {
        if (!string.IsNullOrWhiteSpace(iconPath) && File.Exists(iconPath))
            try { return ReadImage(iconPath); } catch (ProbeException) { }
        if (Path.IsPathFullyQualified(source) && File.Exists(source)) return ExecutableIcon(source);
        if (!WebsiteAddress.TryNormalize(source, out _)) return null;
        // Load is synchronous: an already-cancelled token lets the cache answer from icons it has
        // fetched before and stops it from starting a download.
        var cached = WebsiteIconCache.LoadAsync(source, new CancellationToken(true));
        if (!cached.IsCompletedSuccessfully) { _ = cached.Exception; return null; }
        try { return cached.Result is { } file ? ReadImage(file) : null; } catch (ProbeException) { return null; }
    }

    private static ImageSource? ExecutableIcon(string path)
    {
        try
        {
            using var icon = System.Drawing.Icon.ExtractIcon(path, 0, 256) ?? System.Drawing.Icon.ExtractAssociatedIcon(path);
            if (icon is null) return null;
            var image = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            image.Freeze();
            return image;
        }
        // The source picker calls this during a scan; an exe without a readable icon gets the
        // built-in image instead of failing the scan.
        catch (Exception) { return null; }
    }

    /// <summary>
    /// No artwork ships with the app, so each id gets a coloured rounded square with its initial;
    /// "website" and "other" get a Segoe MDL2 glyph (globe, app grid).
    /// </summary>
    public static ImageSource BuiltIn(string id)
    {
        var (color, text) = id switch
        {
            "wechat" => ("#07C160", "W"),
            "qq" => ("#12B7F5", "Q"),
            "wecom" => ("#2B7BE4", "W"),
            "dingtalk" => ("#3296FA", "D"),
            "chrome" => ("#4285F4", "C"),
            "discord" => ("#5865F2", "D"),
            "slack" => ("#611F69", "S"),
            "telegram" => ("#229ED9", "T"),
            "signal" => ("#3A76F0", "S"),
            "website" => ("#4F6D8F", "\uE774"),
            _ => ("#7A8599", "\uE71D")
        };
        var glyph = text[0] >= '\uE000';
        var label = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily(glyph ? "Segoe MDL2 Assets" : "Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal),
            glyph ? 120 : 140, Brushes.White, 1);
        var group = new DrawingGroup();
        using (var drawing = group.Open())
        {
            // The transparent square keeps the image 256 wide with the margin, as callers scale by
            // the image's own size.
            drawing.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, 256, 256));
            drawing.DrawRoundedRectangle(new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)), null, new Rect(8, 8, 240, 240), 52, 52);
            drawing.DrawText(label, new Point((256 - label.WidthIncludingTrailingWhitespace) / 2, (256 - label.Height) / 2));
        }
        var image = new DrawingImage(group);
        image.Freeze();
        return image;
    }
}
