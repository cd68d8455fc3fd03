/*
 * Turns user actions on cloned applications into serialized service calls, shows progress and
 * error text in Chinese or English, and renders custom clone icons. RunAsync wraps each action: it
 * sets Busy, links a cancellation token to the view model's lifetime, holds serviceGate while the
 * action runs, turns failures into feedback text, reloads the snapshot, and may retry once after
 * Pro access is granted. RefreshStatuses uses the same gate to poll each clone's status and stops
 * as soon as an action starts. PersistIcon uses IconArtwork to build a preview and a multi-size
 * ICO, and stores them through the shared iconStore. RemoveUncommittedIcon deletes that stored
 * icon again when saving the clone fails.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CyreRa.Windows.Core;
using CyreRa.Windows.Infrastructure.Desktop;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using FlowDirection = System.Windows.FlowDirection;
using FontFamily = System.Windows.Media.FontFamily;
using Pen = System.Windows.Media.Pen;
namespace CyreRa.Windows.App.Desktop;
public sealed class DesktopViewModel : INotifyPropertyChanged, IDisposable {
    /// <summary>
    /// Static, so every instance shares one icon store rooted in the local application data folder
    /// under "CyreRa".
    /// </summary>
    static readonly CloneIconDesignStore iconStore = new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyreRa"));
    readonly CancellationTokenSource lifetime = new();
    readonly IDesktopService service;
    readonly Action? authorizePro;
    /// <summary>
    /// Token source of the action RunAsync is running now; Cancel and Dispose cancel it, and it is
    /// null while idle.
    /// </summary>
    CancellationTokenSource? operation;
    /// <summary>
    /// Token source of the current status poll; RunAsync cancels it so the poll releases
    /// serviceGate quickly.
    /// </summary>
    CancellationTokenSource? statusOperation;
    bool busy;
    bool refreshing;
    string feedback = "";
    string feedbackDetails = "";
    /// <summary>
    /// Single permit, so an action and a status poll never call the service at the same time.
    /// </summary>
    readonly SemaphoreSlim serviceGate = new(1, 1);
    /// <summary>
    /// Filled by RefreshStatuses; a failed query is stored as "unavailable:" plus its error code.
    /// </summary>
    public Dictionary<Guid, string> Statuses { get; } = [];
    public string Page { get; private set; } = "library";
    /// <summary>
    /// Reads the snapshot synchronously; the deletion progress subscription is removed again in
    /// Dispose.
    /// </summary>
    public DesktopViewModel(IDesktopService service, Action? authorizePro = null) { this.service = service; this.authorizePro = authorizePro; Snapshot = service.Repository.Read(); if (service is IDeletionProgressSource progress) progress.DeletionProgress += OnDeletionProgress; }
    /// <summary>
    /// Chinese is true for every language not starting with "en", so "en-US" gives English while
    /// "zh-CN" or "fr" gives Chinese.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged; public Func<string,Task<bool>>? RequestProAccess { get; set; } public DesktopSnapshot Snapshot { get; private set; } = null!; public bool Busy { get => busy; private set { busy = value; Changed(); } } public string Feedback { get => feedback; private set { feedback = value; Changed(); } } public string FeedbackDetails { get => feedbackDetails; private set { feedbackDetails = value; Changed(); } } public bool Chinese => !Snapshot.Settings.Language.StartsWith("en",StringComparison.OrdinalIgnoreCase); public string T(string zh,string en)=>Chinese?zh:en;
    /// <summary>
    /// Throws ProbeException "clone_missing" for an unknown id; a Ready clone with a polled status
    /// uses that status, otherwise the lowercased state name is used, e.g. "creating".
    /// </summary>
    public string CloneDetails(Guid id)=>DesktopMessages.CloneDetails((Snapshot.Clones.FirstOrDefault(x => x.Id==id) ?? throw new ProbeException("clone_missing")) is { State:CloneState.Ready } clone && Statuses.TryGetValue(clone.Id,out var status)?status:(Snapshot.Clones.First(x=>x.Id==id)).State.ToString().ToLowerInvariant(), Snapshot.Clones.First(x=>x.Id==id).ErrorCode,Chinese);
    public IReadOnlyList<DiscoveredApplication> DiscoverApplications()=>service.DiscoverApplications();
    /// <summary>
    /// A null design keeps the clone unchanged, and a badge of "none" with no base image clears
    /// IconPath. A design equal to the stored one reuses the stored icon. Otherwise it saves a new
    /// ICO with a 512-pixel preview drawn with a fixed "none" badge, so the preview shows the base
    /// image only.
    /// </summary>
    static CloneProfile PersistIcon(CloneProfile clone,CloneIconDesign? design){
        if(design is null) return clone;
        design.Validate();
        if(design.Badge=="none"&&string.IsNullOrWhiteSpace(design.BaseImagePath)) return clone with{IconPath=""};
        var current=iconStore.Read(clone);
        if(design==current) return clone;
        var baseImage=IconArtwork.Base(design,clone.Kind==CloneKind.Website?"":clone.Source);
        var preview=IconArtwork.Png(IconArtwork.Render(baseImage,new CloneIconDesign("","none","","star","#F78A3B",1,1,1.5),512));
        var stored=iconStore.Save(clone.Id,design,IconArtwork.Ico(baseImage,design),preview);
        return clone with{IconPath=stored};
    }
    /// <summary>
    /// Removes the new icon only when its path changed and no stored clone refers to it; errors are
    /// swallowed so the caller's rethrown failure is the one reported.
    /// </summary>
    void RemoveUncommittedIcon(CloneProfile original,CloneProfile prepared){
        if(original.IconPath==prepared.IconPath) return;
        try{if(!service.Repository.Read().Clones.Any(x=>string.Equals(x.IconPath,prepared.IconPath,StringComparison.OrdinalIgnoreCase))&&!string.IsNullOrWhiteSpace(prepared.IconPath)) iconStore.RemoveUncommitted(prepared.Id,prepared.IconPath);}catch{}
    }
    /// <summary>
    /// Any value other than "settings" selects "library"; Page has no notification of its own, so
    /// the change is signalled through Snapshot.
    /// </summary>
    public void Navigate(string page){Page=page=="settings"?"settings":"library";Changed(nameof(Snapshot));}
    void Reload() { Snapshot = service.Repository.Read(); Changed(nameof(Snapshot)); }
    public async Task RunAsync(Func<CancellationToken,Task> action,string? success=null,string? working=null,bool retryAfterActivation=true) {
        // A call made while Busy is dropped, not queued; cancelling the poll first keeps the gate
        // wait below short.
        if(Busy||lifetime.IsCancellationRequested)return; statusOperation?.Cancel(); FeedbackDetails=""; Feedback=working??T("正在处理…","Working…"); Busy=true; var completed=false; string? accessRequired=null; using var current=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token); operation=current;
        // The gate is released even when the action throws; completed is set only after the action
        // returns.
        try { await serviceGate.WaitAsync(current.Token);try{await action(current.Token);}finally{serviceGate.Release();} completed=true; }
        catch(OperationCanceledException) { Feedback=T("操作已取消；未完成的任务可在分身库重试。","Canceled. Unfinished tasks can be retried in the library.");}
        catch(ProbeException ex) when(ex.Code is "pro_activation_required" or "shortcut_pro_required"){accessRequired=ex.Code;Feedback="";FeedbackDetails="";}
        catch(Exception ex){FeedbackDetails=ex is Infrastructure.Licensing.LicenseException le?le.Code:DesktopService.ErrorCode(ex);Feedback=T("操作未完成：","Could not complete: ")+ErrorText(FeedbackDetails);if(FeedbackDetails is "pro_activation_required" or "shortcut_pro_required")Page="settings";}
        finally{operation=null;try{Reload();if(completed)Feedback=success??"";}catch(Exception ex){FeedbackDetails=DesktopService.ErrorCode(ex);Feedback=T("无法读取数据：","Cannot read data: ")+ErrorText(FeedbackDetails);}Busy=false;}
        // The retry passes retryAfterActivation false, so a second access failure does not prompt
        // again.
        if(accessRequired!=null&&retryAfterActivation&&RequestProAccess!=null&&!lifetime.IsCancellationRequested&&await RequestProAccess(accessRequired))await RunAsync(action,success,working,false);
    }
    /// <summary>
    /// Runs a synchronous service call through RunAsync with no success message; the token is
    /// ignored.
    /// </summary>
    Task Write(Action action)=>RunAsync(_=>{action();return Task.CompletedTask;});
    /// <summary>
    /// Runs only when a clone is still Creating or Deleting; the first such clone names the opening
    /// message, and the callback updates Feedback as each clone is recovered.
    /// </summary>
    public Task RecoverAsync() { var recover=Snapshot.Clones.FirstOrDefault(c=>c.State is CloneState.Creating or CloneState.Deleting)!=null; if(!recover)return Task.CompletedTask; return RunAsync(token=>service.RecoverAsync(token,clone=>Feedback=DesktopMessages.Recovery(clone,Chinese)),working:DesktopMessages.Recovery(Snapshot.Clones.First(c=>c.State is CloneState.Creating or CloneState.Deleting),Chinese)); }
    public Task SaveSettings(DesktopSettings settings)=>Write(()=>service.Repository.SaveSettings(settings));
    /// <summary>
    /// Non-website clones call authorizePro first and are stopped when their source changed; Single
    /// throws if the id is no longer in the snapshot.
    /// </summary>
    public Task EditClone(CloneProfile clone,CloneIconDesign? design=null)=>RunAsync(async token=>{if(clone.Kind!=CloneKind.Website)authorizePro?.Invoke();var original=Snapshot.Clones.Single(x=>x.Id==clone.Id);if(clone.Kind!=CloneKind.Website&&original.Source!=clone.Source)await service.StopCloneAsync(clone.Id,token);var prepared=PersistIcon(clone,design);try{service.Repository.SaveClone(prepared);}catch{RemoveUncommittedIcon(clone,prepared);throw;}});
    /// <summary>
    /// A consent record is written for non-website clones before the icon is prepared.
    /// </summary>
    public Task CreateClone(CloneProfile clone,CloneIconDesign? design=null)=>RunAsync(async token=>{Page="library";if(clone.Kind!=CloneKind.Website)DesktopConsent.Record(Snapshot.Settings.Language);var prepared=PersistIcon(clone,design);try{await service.CreateCloneAsync(prepared,token);}catch{RemoveUncommittedIcon(clone,prepared);throw;}Page="library";});
    public Task LaunchClone(Guid id)=>RunAsync(token=>service.LaunchCloneAsync(id,token));
    /// <summary>
    /// Statuses are refreshed after RunAsync returns, because RefreshStatuses does nothing while
    /// Busy.
    /// </summary>
    public async Task StopClone(Guid id){var name=Snapshot.Clones.First(c=>c.Id==id).Name;await RunAsync(token=>service.StopCloneAsync(id,token),working:T("正在停止分身“"+name+"”…","Stopping clone “"+name+"”…"));await RefreshStatuses();}
    /// <summary>
    /// The token is checked between stop and launch, so a cancel during the stop skips the launch.
    /// </summary>
    public Task RepairAndLaunch(Guid id)=>RunAsync(async token=>{authorizePro?.Invoke();await service.StopCloneAsync(id,token);token.ThrowIfCancellationRequested();await service.LaunchCloneAsync(id,token);},working:T("正在停止并修复分身“"+Snapshot.Clones.First(c=>c.Id==id).Name+"”…","Stopping and repairing clone “"+Snapshot.Clones.First(c=>c.Id==id).Name+"”…"));
    /// <summary>
    /// The first message uses the "validate_native" stage; OnDeletionProgress replaces it as later
    /// stages are reported.
    /// </summary>
    public Task DeleteClone(Guid id)=>RunAsync(token=>service.DeleteCloneAsync(id,token),working:DesktopMessages.DeletionProgress(Snapshot.Clones.First(c=>c.Id==id).Name,"validate_native",Chinese));
    public Task RetryClone(Guid id)=>RunAsync(token=>service.RetryCloneAsync(id,token));
    public async Task RevalidateNative(Guid id,Func<NativeUpdateReview,bool> confirm){
        await RunAsync(async token=>{
            var review=await service.ReviewNativeUpdateAsync(id,token);
            // Throwing cancellation makes RunAsync show the canceled message and skips the confirm
            // step.
            if(!confirm(review)) throw new OperationCanceledException();
            await service.ConfirmNativeUpdateAsync(review,token);
        },T("文件和配置检查通过，数据已保留。请自行测试此版本的账号功能。","Files and configuration checked; data retained. Test account features with this version."));
        await RefreshStatuses();
    }
    public Task Shortcut(CloneProfile clone)=>Write(()=>service.CreateShortcut(clone));
    public async Task RefreshStatuses(){
        // The refreshing flag keeps overlapping polls from starting.
        if(Busy||refreshing||lifetime.IsCancellationRequested)return;refreshing=true;
        // The poll gives up after 20 seconds; the gate wait itself takes no token.
        using var polling=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);polling.CancelAfter(TimeSpan.FromSeconds(20));statusOperation=polling;
        await serviceGate.WaitAsync();
        // The loop goes over a copy of the clones and stops when an action starts; on cancellation
        // the remaining clones keep their old status, and the change is still raised.
        try{foreach(var clone in Snapshot.Clones.ToArray()){if(Busy||lifetime.IsCancellationRequested)break;try{Statuses[clone.Id]=await service.CloneStatusAsync(clone.Id,polling.Token);}catch(OperationCanceledException){break;}catch(Exception ex){Statuses[clone.Id]="unavailable:"+DesktopService.ErrorCode(ex);}}Changed(nameof(Statuses));}
        finally{statusOperation=null;serviceGate.Release();refreshing=false;}
    }
    public CloneIconDesign ReadIconDesign(CloneProfile clone) => iconStore.Read(clone);
    /// <summary>
    /// Affects only the running action, not a status poll.
    /// </summary>
    public void Cancel(){operation?.Cancel();}
    public string ErrorText(string code)=>DesktopMessages.Error(code,Chinese);
    public string StatusText(string code)=>code switch{"external_browser"=>T("在默认浏览器打开；无法检测页面状态","Opens in your default browser; page status unavailable"),"status_unavailable"=>T("状态暂不可用","Status unavailable"),_=>DesktopMessages.Status(code,Chinese)};
    public void Report(Exception ex){FeedbackDetails=DesktopService.ErrorCode(ex);Feedback=ErrorText(FeedbackDetails);}
    void Changed([CallerMemberName] string? property=null) => PropertyChanged?.Invoke(this,new(property));
    /// <summary>
    /// Progress can come from another thread; the handler calls itself again on the UI dispatcher
    /// unless shutdown has begun, and ignores events when no action is running.
    /// </summary>
    void OnDeletionProgress(Guid id,string stage){var dispatcher=System.Windows.Application.Current?.Dispatcher;if(dispatcher is not null&&!dispatcher.CheckAccess()){if(!dispatcher.HasShutdownStarted)dispatcher.Invoke(()=>OnDeletionProgress(id,stage));return;}if(!Busy||lifetime.IsCancellationRequested)return;
        var clone=Snapshot.Clones.FirstOrDefault(c=>c.Id==id);if(clone!=null)Feedback=DesktopMessages.DeletionProgress(clone.Name,stage,Chinese);
    }
    /// <summary>
    /// Unsubscribes first; cancelling lifetime also cancels every linked action and poll token.
    /// </summary>
    public void Dispose(){if(service is IDeletionProgressSource progress)progress.DeletionProgress-=OnDeletionProgress;lifetime.Cancel();operation?.Cancel();lifetime.Dispose();}
}
internal static class IconArtwork{
    /// <summary>
    /// Looked up by the index of design.Symbol in CloneIconDesign.Symbols, so the two arrays must
    /// stay in the same order.
    /// </summary>
    internal static readonly string[] Glyphs=["★","♥","✓","⌂","▣","●"];
    public static BitmapSource Render(ImageSource original,CloneIconDesign design,int size=256){
        design.Validate();
        var visual=new DrawingVisual();System.Windows.Media.RenderOptions.SetBitmapScalingMode(visual,System.Windows.Media.BitmapScalingMode.HighQuality);
        using(var drawing=visual.RenderOpen()){
            // All drawing uses a 256-unit square scaled to size; size 16 gives scale 0.0625.
            drawing.PushTransform(new ScaleTransform(size/256.0,size/256.0));
            // Fits the image while keeping its aspect ratio: 512x256 gives scale 0.5, drawn
            // 256x128 at y 64. A zero dimension fills the whole square.
            var scale=original.Width>0&&original.Height>0?Math.Min(256/original.Width,256/original.Height):1;
            var width=original.Width>0?original.Width*scale:256;var height=original.Height>0?original.Height*scale:256;
            drawing.DrawImage(original,new System.Windows.Rect((256-width)/2,(256-height)/2,width,height));
            // A badge is drawn for a symbol, or for text that is not blank.
            if(design.Badge!="none"&&(design.Badge=="symbol"||!string.IsNullOrWhiteSpace(design.Text))){
                var fill=(Color)ColorConverter.ConvertFromString(design.Color);
                // White text goes on the default orange or on fills with luma at most 150; #FFFFFF
                // has luma 255 and gets black text.
                var textBrush=design.Color.Equals("#F78A3B",StringComparison.OrdinalIgnoreCase)||0.2126*fill.R+0.7152*fill.G+0.0722*fill.B<=150?Brushes.White:Brushes.Black;
                var glyph=new FormattedText(design.Badge=="text"?design.Text.Trim():Glyphs[Array.IndexOf(CloneIconDesign.Symbols,design.Symbol)],System.Globalization.CultureInfo.InvariantCulture,FlowDirection.LeftToRight,new Typeface(new FontFamily("Microsoft YaHei UI, Segoe UI"),FontStyles.Normal,FontWeights.SemiBold,FontStretches.Normal),33*design.Scale,textBrush,1);
                // The height is at least 54 times the scale and the glyph height plus 12, capped
                // at 236; the width is never less than the height.
                var badgeHeight=Math.Min(236,Math.Max(54*design.Scale,glyph.Height+12));
                var badgeWidth=Math.Min(236,Math.Max(badgeHeight,glyph.WidthIncludingTrailingWhitespace+24));
                // Shrinks an over-wide glyph to the inner width: a 300-unit glyph at scale 1 fills
                // a 236-unit badge, and its font becomes 33*220/300, about 24.2.
                if(glyph.WidthIncludingTrailingWhitespace>badgeWidth-16)glyph.SetFontSize(33*design.Scale*(badgeWidth-16)/glyph.WidthIncludingTrailingWhitespace);
                // X and Y place the badge between 4 and 252; a 54-unit badge with X=1 gets x=198,
                // so its right edge is at 252.
                var x=4+(248-badgeWidth)*design.X;var y=4+(248-badgeHeight)*design.Y;
                drawing.DrawRoundedRectangle(new SolidColorBrush(fill),new Pen(Brushes.White,3),new System.Windows.Rect(x,y,badgeWidth,badgeHeight),badgeHeight*.3,badgeHeight*.3);
                drawing.DrawText(glyph,new System.Windows.Point(x+(badgeWidth-glyph.WidthIncludingTrailingWhitespace)/2,y+(badgeHeight-glyph.Height)/2));
            }
            drawing.Pop();
        }
        // Frozen, so the bitmap cannot change afterwards and can be used from other threads.
        var bitmap=new RenderTargetBitmap(size,size,96,96,PixelFormats.Pbgra32);bitmap.Render(visual);bitmap.Freeze();return bitmap;
    }
    public static byte[] Png(BitmapSource image){var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(image));using var stream=new MemoryStream();encoder.Save(stream);return stream.ToArray();}
    /// <summary>
    /// Writes an ICO file holding PNG entries: a 6-byte header of reserved 0, type 1 and the entry
    /// count, then one 16-byte entry per size.
    /// </summary>
    public static byte[] Ico(ImageSource source,CloneIconDesign design){
        var sizes=new[]{256,128,64,48,32,24,16};
        var images=sizes.Select(size=>Png(Render(source,design,size))).ToArray();
        using var memory=new MemoryStream();using var writer=new BinaryWriter(memory);
        writer.Write((ushort)0);writer.Write((ushort)1);writer.Write((ushort)sizes.Length);
        // Data starts after the header and the entries: 6+16*7=118 bytes.
        var offset=6+16*sizes.Length;
        // In ICO entries a width or height of 0 stands for 256; each entry gives 1 plane, 32 bits
        // per pixel, the PNG length and its offset.
        for(var index=0;index<sizes.Length;index++){writer.Write((byte)(sizes[index]==256?0:sizes[index]));writer.Write((byte)(sizes[index]==256?0:sizes[index]));writer.Write((byte)0);writer.Write((byte)0);writer.Write((ushort)1);writer.Write((ushort)32);writer.Write((uint)images[index].Length);writer.Write((uint)offset);offset+=images[index].Length;}
        foreach(var image in images)writer.Write(image);
        writer.Flush();return memory.ToArray();
    }
    /// <summary>
    /// An explicit base image comes first, then the icon loaded from the source, then the built-in
    /// "website" or "other" image depending on whether the source normalizes as a web address.
    /// </summary>
    public static ImageSource Base(CloneIconDesign design,string source){return !string.IsNullOrWhiteSpace(design.BaseImagePath)?DesktopIcons.ReadImage(design.BaseImagePath):DesktopIcons.Load("",source)??DesktopIcons.BuiltIn(WebsiteAddress.TryNormalize(source,out _)?"website":"other");}
}
