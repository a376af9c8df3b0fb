/*
 * Keeps a per-monitor shelf of file cards. Clothesline owns a ShelfStore and, for each screen,
 * pairs an EdgeWindow strip with a RopeWindow panel. A 300 ms timer rebuilds those pairs when the
 * monitor layout changes and folds panels under fullscreen windows, while a 40 ms timer reveals a
 * panel when the pointer rests on a top edge. Adding, pasting, dropping, capturing, clipboard
 * watching, editing and transfers all change Store and then redraw every panel; failures go to the
 * notice callback instead of being thrown. Images are encoded to PNG files in CapturesDirectory
 * before they become cards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace WatchLock;

sealed class Clothesline:IDisposable{
/// <summary>
/// MaximumPlainItems reuses the store's limit so the "full" checks here match ShelfStore;
/// OwnClipboard marks data written by Copy so the clipboard watcher ignores it.
/// </summary>
readonly Action<string> notice;const string OwnClipboard="WatchLock.Clothesline.Clipboard";const int MaximumPlainItems=ShelfStore.MaximumItems;const int MaximumImageBytes=12582912;
internal ShelfStore Store{get;}internal bool AutoImages{get;private set;}readonly DispatcherTimer timer,hoverTimer;bool enabled,disposed;
/// <summary>
/// hoverSince equal to DateTime.MinValue means no top-edge dwell is being timed.
/// </summary>
internal bool Enabled=>enabled;readonly List<(EdgeWindow edge,RopeWindow panel)> windows=[];bool rebuilding;DateTime hoverSince=DateTime.MinValue;string hoverScreen="",screenSignature="";
/// <summary>
/// clipboardGeneration cancels stale clipboard reads: each pending read compares its captured
/// generation against this value.
/// </summary>
readonly List<FlightWindow> flights=[];uint clipboardSequence;int clipboardGeneration;string previousImageHash="";bool captureBusy;
internal Clothesline(string directory,Action<string> notice){
// A failed Load is only reported, so the app still starts with whatever the store holds.
this.notice=notice;Store=new ShelfStore(directory);try{Store.Load();}catch(Exception ex){notice($"晾衣绳记录未能读取，原文件未改动。{ex.Message}");}
// Both timers run for the object's whole life; their handlers return early while disabled,
// disposed or capturing.
timer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(300)};timer.Tick+=(_,_)=>Tick();timer.Start();
hoverTimer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(40)};hoverTimer.Tick+=(_,_)=>HoverTick();hoverTimer.Start();
}
internal void Configure(bool show,bool autoImages){
// The current sequence number is recorded so content already on the clipboard is not imported, and
// the generation bump abandons pending reads; windows are rebuilt only when visibility actually
// changes.
AutoImages=show&&autoImages;clipboardSequence=Native.GetClipboardSequenceNumber();clipboardGeneration++;if(enabled==show)return;enabled=show;Rebuild();
}
void Rebuild(){
// While any panel is being dragged the rebuild is skipped without updating screenSignature, so the
// next Tick still sees a mismatch and retries.
if(rebuilding||windows.Any(w=>w.panel.Dragging))return;rebuilding=true;try{
foreach(var (edge,panel) in windows){edge.Close();panel.Close();}windows.Clear();var screens=Forms.Screen.AllScreens;screenSignature=Signature(screens);
if(!enabled)return;
foreach(var screen in screens){var panel=new RopeWindow(this,screen);var edge=new EdgeWindow(this,panel,screen);windows.Add((edge,panel));edge.Show();Place(edge,screen,true);}
}finally{rebuilding=false;}
}
/// <summary>
/// Any change in monitor set, resolution or working area (such as a moved taskbar) changes this
/// string.
/// </summary>
static string Signature(Forms.Screen[] screens)=>string.Join(";",screens.Select(s=>$"{s.DeviceName}:{s.Bounds}:{s.WorkingArea}"));
void Tick(){
if(disposed||!enabled||captureBusy)return;
try{
if(screenSignature!=Signature(Forms.Screen.AllScreens))Rebuild();
foreach(var pair in windows){
// A panel that is mid-drag or showing an arrival keeps its place even under a fullscreen window.
if(Fullscreen(pair.panel.Screen)&&!pair.panel.Dragging&&!pair.panel.ArrivalActive){pair.edge.Hide();pair.panel.Fold();continue;}
if(!pair.edge.IsVisible){pair.edge.Show();Place(pair.edge,pair.panel.Screen,true);}pair.panel.AutoFold();
}
}catch(Exception ex){notice($"显示器布局更新失败：{ex.Message}");}
}
void HoverTick(){
// A pressed mouse button resets the dwell, so drags across the top edge never reveal a panel.
if(disposed||!enabled||captureBusy||Forms.Control.MouseButtons!=Forms.MouseButtons.None){hoverSince=DateTime.MinValue;return;}
var pointer=Forms.Cursor.Position;
foreach(var (_,panel) in windows){
var bounds=panel.Screen.Bounds;var top=panel.Screen.WorkingArea.Top;
if(TopEdge.Contains(pointer.X,pointer.Y,bounds.Left,bounds.Top,bounds.Width,bounds.Height,top)){
if(panel.IsVisible||Fullscreen(panel.Screen)){hoverSince=DateTime.MinValue;return;}
// The first sample, or a move to another screen, only starts timing; with 40 ms ticks the reveal
// comes on about the third tick after the start (40, 80, 120 ms).
if(hoverSince==DateTime.MinValue||hoverScreen!=panel.Screen.DeviceName){hoverSince=DateTime.UtcNow;hoverScreen=panel.Screen.DeviceName;return;}
if((DateTime.UtcNow-hoverSince).TotalMilliseconds>=120){hoverSince=DateTime.MinValue;panel.Reveal();}
return;
}
}
hoverSince=DateTime.MinValue;
}
internal static bool Fullscreen(Forms.Screen screen){
var handle=Native.GetForegroundWindow();
if(handle==IntPtr.Zero||!Native.GetWindowRect(handle,out var rect))return false;
// Each edge of the foreground window must be within 1 pixel of the screen bounds;
// TopEdge.BlockedByFullscreen makes the final call using the window class.
var bounds=screen.Bounds;var covers=Math.Abs(rect.Left-bounds.Left)<=1&&Math.Abs(rect.Top-bounds.Top)<=1&&Math.Abs(rect.Right-bounds.Right)<=1&&Math.Abs(rect.Bottom-bounds.Bottom)<=1;
var cls=new StringBuilder(256);Native.GetClassName(handle,cls,cls.Capacity);return TopEdge.BlockedByFullscreen(cls.ToString(),covers);
}
internal static void Place(Window window,Forms.Screen screen,bool edge){
// Scale is DPI over 96, with 1 used when no DPI is reported; at 144 DPI the factor is 1.5.
var handle=new WindowInteropHelper(window).EnsureHandle();var dpi=Native.GetDpiForWindow(handle)/96d;if(dpi<=0)dpi=1;
var work=screen.WorkingArea;
// The edge strip is min(work width, 480·factor) wide and 7·factor tall, so at 1.5 it is 720×10; a
// panel spans the work width at 250·factor. Both are centered at the top of the working area.
void place(double factor){var width=edge?Math.Min(work.Width,(int)(480*factor)):work.Width;Native.SetWindowPos(handle,new IntPtr(-1),work.Left+(work.Width-width)/2,work.Top,width,(int)((edge?7:250)*factor),0x10);}
place(dpi);
// Positioning can move the window to a monitor with another DPI, so it is placed again with the
// new factor.
var current=Native.GetDpiForWindow(handle)/96d;if(current>0&&Math.Abs(current-dpi)>0.01)place(current);
}
internal void Reveal(){
if(!enabled)return;var screen=Forms.Screen.FromPoint(Forms.Cursor.Position);
(windows.FirstOrDefault(w=>w.panel.Screen.DeviceName==screen.DeviceName).panel ?? windows.FirstOrDefault().panel)?.Reveal();
}
internal void AddFilesDialog(){
var dialog=new OpenFileDialog{Title="挂上文件",Multiselect=true,CheckFileExists=true};
if(dialog.ShowDialog()==true)Add(dialog.FileNames);
}
internal async Task Capture(){
if(disposed||!enabled||captureBusy)return;captureBusy=true;var screen=Forms.Screen.FromPoint(Forms.Cursor.Position);
try{
// Every window is hidden and 180 ms pass before selection so none appear in the capture;
// captureBusy stops Tick from showing them again until the capture ends.
foreach(var pair in windows){pair.panel.Hide();pair.edge.Hide();}
await Task.Delay(180);if(disposed)return;
var result=await ScreenCapture.Select(screen);
if(result!=null&&!disposed)SaveImage(result.Image,false,result.ScreenPixels,result.Screen);
}catch(Exception ex){notice($"截图未完成：{ex.Message}");}
finally{captureBusy=false;}
}
internal bool Transfer(string[] paths,string target,bool copy){
try{
// Completed counts only actions that did work; NoOp actions are skipped, and the method returns
// true only if at least one action ran.
var actions=FileTransfers.Plan(paths,target);var completed=0;
foreach(var action in actions){
try{
FileTransfers.Execute(action,copy);
if(action.NoOp)continue;completed++;
// For moves the file is already at its destination, so a failed record update is reported and the
// loop continues.
if(!copy){try{Store.Moved(action.Source,action.Destination);}catch(Exception ex){notice($"文件已移动到 {action.Destination}，但卡片记录未保存：{ex.Message}");}}
}catch(Exception ex){notice($"已完成 {completed} 项，其余停止。不会覆盖同名项目；原件未成功移动时仍保留。复制失败可能留下不完整的目标副本。\n{ex.Message}");RenderAll();return false;}
}
RenderAll();return completed>0;
}catch(Exception ex){notice($"未开始投递：{ex.Message}");return false;}
}
/// <summary>
/// Only a path that no longer exists as a file or directory has its card removed.
/// </summary>
internal void ExternalMoveFinished(string path){if(!File.Exists(path)&&!Directory.Exists(path))Remove(path);}
internal void Add(IEnumerable<string> paths){
try{
var added=Store.Add(paths);
if(added==0){notice(Store.Items.Count>=MaximumPlainItems?$"晾衣绳已满（{MaximumPlainItems} 个），请先取下部分卡片。":"没有新增文件：可能已在绳上，或文件暂不可用。");return;}
RenderAll();Reveal();
}catch(Exception ex){notice($"无法挂上文件：{ex.Message}");}
}
internal void Remove(string path){try{Store.Remove(path);RenderAll();}catch(Exception ex){notice($"未能保存卡片变更：{ex.Message}");}}
/// <summary>
/// Rendering again after a failure puts the panel back in store order.
/// </summary>
internal void Reorder(string path,int index){try{Store.Move(path,index);RenderAll();}catch(Exception ex){notice($"未能保存卡片顺序：{ex.Message}");RenderAll();}}
internal void Clear(){
if(MessageBox.Show("只清除晾衣绳上的卡片，不删除任何原文件。","清空晾衣绳？",MessageBoxButton.YesNo)!=MessageBoxResult.Yes)return;
try{Store.Clear();RenderAll();}catch(Exception ex){notice($"未能保存卡片变更：{ex.Message}");}
}
void RenderAll(){foreach(var pair in windows)pair.panel.RenderCards();}
internal void EditImage(string path){
try{
// A width of 0 decodes at full size for editing.
var image=ReadImage(path,0);
if(image is null){notice("无法读取图片。");return;}
// The product is taken as long so very large dimensions cannot overflow int.
if((long)image.PixelWidth*image.PixelHeight>64_000_000){notice("图片超过 6400 万像素，无法编辑。");return;}
var editor=new ImageEditor(image);if(editor.ShowDialog()!=true||editor.Result is null)return;
Directory.CreateDirectory(Store.CapturesDirectory);
var saved=Path.Combine(Store.CapturesDirectory,$"标注-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.png");
var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(editor.Result));
// CreateNew together with a GUID name means an existing file is never overwritten.
using(var stream=new FileStream(saved,FileMode.CreateNew,FileAccess.Write))encoder.Save(stream);
// When Replace fails the annotated PNG stays on disk and its path is reported.
if(!Store.Replace(path,saved)){notice($"原卡片已取下，标注图片保存在：{saved}");return;}
RenderAll();Copy(saved);
}catch(Exception ex){notice($"图片标注未完成：{ex.Message}");}
}
static readonly string[] ImageExtensions={".png",".jpg",".jpeg",".bmp",".gif",".tif",".tiff"};
internal static bool IsImage(string path)=>ImageExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());
internal static BitmapSource? ReadImage(string path,int width=300){
// Returns null for other extensions, missing files, and files carrying the Offline attribute.
if(!IsImage(path)||!File.Exists(path)||(File.GetAttributes(path)&FileAttributes.Offline)!=0)return null;
using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete);
// Previews decode at 300 px width; EditImage passes 0, which WPF reads as the full size.
// OnLoad plus Freeze read the whole image before the stream closes.
var image=new BitmapImage();image.BeginInit();image.CacheOption=BitmapCacheOption.OnLoad;image.DecodePixelWidth=width;image.StreamSource=stream;image.EndInit();image.Freeze();return image;
}
internal void Copy(string path){
try{
if(!Exists(path))return;
// The file-drop list always goes on; a bitmap is added only for local, non-offline images up to
// MaximumImageBytes.
var data=new DataObject();var drop=new System.Collections.Specialized.StringCollection{path};data.SetFileDropList(drop);data.SetData(OwnClipboard,"1");
if(File.Exists(path)&&IsImage(path)&&new FileInfo(path).Length<=MaximumImageBytes&&(File.GetAttributes(path)&FileAttributes.Offline)==0){
using(var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete)){
var image=new BitmapImage();image.BeginInit();image.CacheOption=BitmapCacheOption.OnLoad;image.StreamSource=stream;image.EndInit();image.Freeze();data.SetImage(image);
}}
// Passing true asks for the data to stay on the clipboard after the app exits.
Clipboard.SetDataObject(data,true);
}catch(Exception ex){notice($"复制失败：{ex.Message}");}
}
internal bool Exists(string path){if(File.Exists(path)||Directory.Exists(path))return true;notice($"文件暂不可用，可能已移动或云盘未连接：{Path.GetFileName(path)}");return false;}
internal void Open(string path,bool reveal=false){
try{
if(!Exists(path))return;
if(reveal)Process.Start(new ProcessStartInfo("explorer.exe",$"/select,\"{path}\"")
{UseShellExecute=true});
else Process.Start(new ProcessStartInfo(path){UseShellExecute=true});
}catch(Exception ex){notice($"打开失败：{ex.Message}");}
}
internal void Paste(){
try{
// A file list takes precedence over an image when both are present.
if(Clipboard.ContainsFileDropList()){Add(Clipboard.GetFileDropList().Cast<string>());return;}
var image=Clipboard.GetImage();
if(image is not null)SaveImage(image,false);else notice("剪贴板中没有文件或图片。");
}catch(Exception ex){notice($"剪贴板暂不可用：{ex.Message}");}
}
internal void AcceptImageDrop(BitmapSource image){
try{SaveImage(image,false);}catch(Exception ex){notice($"图片未能挂上：{ex.Message}");}
}
internal void ClipboardChanged(){
// Repeated notifications with an unchanged sequence number are ignored; each new change starts a
// read with a fresh generation.
if(!AutoImages||disposed)return;var sequence=Native.GetClipboardSequenceNumber();if(sequence==clipboardSequence)return;clipboardSequence=sequence;_=ReadClipboardLater(++clipboardGeneration);
}
async Task ReadClipboardLater(int generation){
for(var retry=0;retry<3;retry++){
// Delays are 100, 180 and 260 ms; the generation check drops any read overtaken by a newer change
// or by Configure or Dispose.
await Task.Delay(100+retry*80);if(disposed||!AutoImages||generation!=clipboardGeneration)return;
try{
var image=await Application.Current.Dispatcher.InvokeAsync(()=>{
var data=Clipboard.GetDataObject();
return data is null||data.GetDataPresent(OwnClipboard)
||data.GetDataPresent("ExcludeClipboardContentFromMonitorProcessing")?null:ScreenCapture.ClipboardImage(data);
});
if(image!=null){await Application.Current.Dispatcher.InvokeAsync(()=>{if(!disposed&&AutoImages&&generation==clipboardGeneration)SaveImage(image,true);});return;}
}catch(COMException){}catch(Exception ex){notice($"图片未能挂上：{ex.Message}");return;}
}
}
void SaveImage(BitmapSource image,bool automatic,System.Windows.Rect? origin=null,Forms.Screen? sourceScreen=null){
if((long)image.PixelWidth*image.PixelHeight>64_000_000){notice("图片超过 6400 万像素，请保存后作为文件拖入。");return;}
var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(image));
using(var data=new MemoryStream()){
encoder.Save(data);
// GetBuffer may be longer than the data, so only Length bytes are hashed.
var hash=Convert.ToHexString(SHA256.HashData(data.GetBuffer().AsSpan(0,(int)data.Length)));
// Only automatic saves skip an image identical to the last one saved; manual pastes, drops and
// captures always save.
if(automatic&&hash==previousImageHash)return;
if(Store.Items.Count>=MaximumPlainItems){notice("晾衣绳已满，未保存新的剪贴板图片。");return;}
Directory.CreateDirectory(Store.CapturesDirectory);
var path=Path.Combine(Store.CapturesDirectory,$"图片-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.png");
using(var output=new FileStream(path,FileMode.CreateNew,FileAccess.Write))
{data.Position=0;data.CopyTo(output);}
if(Store.Add(new[]{path}) > 0){
previousImageHash=hash;RenderAll();
var screen=sourceScreen??Forms.Screen.FromPoint(Forms.Cursor.Position);
// 全屏遮挡时仍写入 Store，但跳过到达动画
if(automatic&&Fullscreen(screen))return;
var panel=windows.FirstOrDefault(pair=>pair.panel.Screen.DeviceName==screen.DeviceName).panel;
if(panel is null){Reveal();return;}
panel.Reveal();
// The fallback starting rectangle for a 1920×1080 screen is left 729.6, top 540, width 400 (since
// 614.4 > 400), height 270 (since 324 > 270).
var fallback=new Rect(screen.Bounds.Left+screen.Bounds.Width*0.38,screen.Bounds.Top+screen.Bounds.Height*0.5,Math.Min(400,screen.Bounds.Width*0.32),Math.Min(270,screen.Bounds.Height*0.3));
// ArrivalUntil keeps Tick from folding this panel for 3 seconds.
panel.ArrivalUntil=DateTime.UtcNow.AddSeconds(3);
// With two flights already running, or when the panel has no target, the card lands at once.
if(flights.Count>=2||!panel.PrepareFlight(path,out var target)){panel.Land(path);return;}
FlightWindow? flight=null;
try{
flight=new FlightWindow(image,origin??fallback,target,screen,()=>{panel.Land(path);if(flight!=null)flights.Remove(flight);});
flights.Add(flight);
}catch{
// The card still lands before the error is rethrown, so it is never left waiting for a flight that
// does not exist.
panel.Land(path);throw;
}
}
}
}
internal void Report(string message)=>notice(message);
public void Dispose(){
// Flights are closed from a copy because the list may change while they close.
disposed=true;AutoImages=false;clipboardGeneration++;timer.Stop();hoverTimer.Stop();foreach(var flight in flights.ToArray())flight.Close();flights.Clear();
foreach(var (edge,panel) in windows){edge.Close();panel.Close();}windows.Clear();
}
}
/// <summary>
/// A thin, non-activating top-edge strip that reveals its panel after a 450 ms hover or when a drag
/// it can accept enters it, and forwards all drag events to the panel.
/// </summary>
sealed class EdgeWindow:Window{
readonly DispatcherTimer hover;
internal EdgeWindow(Clothesline shelf,RopeWindow panel,Forms.Screen screen)
{
// A background alpha of 4 rather than 0 keeps the transparent window hit-testable for mouse and
// drag input.
WindowStyle=WindowStyle.None;AllowsTransparency=true;Background=Brushes.Transparent;ShowInTaskbar=false;ShowActivated=false;Topmost=true;ResizeMode=ResizeMode.NoResize;Width=480;Height=7;AllowDrop=true;Content=new Grid{Background=new SolidColorBrush(Color.FromArgb(4,30,35,45)),Children={new Border{Background=new SolidColorBrush(Color.FromArgb(110,188,168,121)),Height=2,VerticalAlignment=VerticalAlignment.Top,CornerRadius=new CornerRadius(1)}}};
hover=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(450)};hover.Tick+=(_,_)=>{hover.Stop();if(IsMouseOver)panel.Reveal();};MouseEnter+=(_,_)=>hover.Start();MouseLeave+=(_,_)=>hover.Stop();
DragEnter+=(_,e)=>{panel.AcceptDrag(e);if(e.Effects!=DragDropEffects.None)panel.Reveal();};DragOver+=(_,e)=>panel.AcceptDrag(e);Drop+=(_,e)=>panel.AcceptDrop(e);
// The extended styles keep the strip from taking focus and from appearing in Alt+Tab.
SourceInitialized+=(_,_)=>{var handle=new WindowInteropHelper(this).Handle;Native.SetWindowLong(handle,Native.GWL_EXSTYLE,Native.GetWindowLong(handle,Native.GWL_EXSTYLE)|Native.WS_EX_NOACTIVATE|Native.WS_EX_TOOLWINDOW);};
Closed+=(_,_)=>hover.Stop();
}
}
