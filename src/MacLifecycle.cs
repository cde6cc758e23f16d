/*
 * Blocks the app behind a modal, borderless window when an update is required, and runs the update
 * itself. The update check reads a JSON manifest, downloads and verifies the package, extracts it
 * into a per-version folder under the local data root, then starts a shell script that swaps the
 * app bundle once this process has exited. Path helpers keep every write and delete inside a given
 * root and refuse symbolic links. Storage limits cap pending uploads, trim finished transfer
 * records and receipts, and keep log files to their newest 256 KiB.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using GarsaNia;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Compression;
using System.Linq;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
namespace GarsaNia;
/// <summary>
/// Modal prompt with no title bar and no taskbar entry that cannot be dismissed until code calls
/// one of the two close methods; the owner handles the update and exit events.
/// </summary>
sealed class RequiredUpdateWindow:Window{
 readonly TextBlock progress;
 readonly Button update,exit;
 /// <summary>
 /// Gate for the Closing handler; only CompleteAndClose and CloseForExit set it, so user attempts
 /// to close the window are cancelled.
 /// </summary>
 bool allowClose;
 internal event Func<Task>? UpdateRequested;
 internal event Action? ExitRequested;
 internal RequiredUpdateWindow(ClientUpdateRequirement requirement){
Title="必须更新咕咕赚钱助手同步器";Width=620;Height=350;CanResize=false;SystemDecorations=SystemDecorations.None;WindowStartupLocation=WindowStartupLocation.CenterOwner;ShowInTaskbar=false;Topmost=true;Background=new SolidColorBrush(Color.Parse("#151824"));
var root=new Grid{Margin=new Thickness(30)};root.RowDefinitions=new RowDefinitions("Auto,*,Auto");Content=root;
var title=new TextBlock{Text="版本过低",FontSize=24,FontWeight=FontWeight.SemiBold,Foreground=Brushes.White,Margin=new Thickness(0,0,0,18)};root.Children.Add(title);
var body=new StackPanel{Spacing=14};
body.Children.Add(new TextBlock{Text=requirement.DisplayText(),TextWrapping=TextWrapping.Wrap,FontSize=15,LineHeight=23,Foreground=new SolidColorBrush(Color.Parse("#E4E8F1"))});progress=new TextBlock{Text="",TextWrapping=TextWrapping.Wrap,FontSize=13,Foreground=new SolidColorBrush(Color.Parse("#B8C0D0"))};body.Children.Add(progress);Grid.SetRow(body,1);root.Children.Add(body);
var buttons=new StackPanel{Orientation=Avalonia.Layout.Orientation.Horizontal,HorizontalAlignment=Avalonia.Layout.HorizontalAlignment.Right,Spacing=12};
update=new Button{Content="立即更新",MinWidth=150,Padding=new Thickness(22,11)};exit=new Button{Content="退出",MinWidth=110,Padding=new Thickness(22,11)};
update.Click+=async(_,_)=>{if(UpdateRequested is not null)await UpdateRequested();};exit.Click+=(_,_)=>ExitRequested?.Invoke();
buttons.Children.Add(update);buttons.Children.Add(exit);Grid.SetRow(buttons,2);root.Children.Add(buttons);
Closing+=(_,args)=>{ if(!allowClose)args.Cancel=true; };
 }

 /// <summary>
 /// Disables only the update button so a second run cannot start; exit stays in whatever state it
 /// was in.
 /// </summary>
 internal void SetProgress(string text){progress.Text=text;update.IsEnabled=false;}
 internal void SetFailure(string text){progress.Text=text;update.IsEnabled=true;exit.IsEnabled=true;}
 /// <summary>
 /// The bool passed to Close becomes the dialog result: true after a finished update, false when
 /// the user chose to exit.
 /// </summary>
 internal void CompleteAndClose(){allowClose=true;Close(true);}
 internal void CloseForExit(){allowClose=true;Close(false);}
}
static class SoftwareUpdate{
 internal const string ManifestUrl="https://www.garsania.com/static/mac/assistant-mac-latest.json";
 /// <summary>
 /// Shape of the manifest JSON; the property names must match its lowercase keys for
 /// ReadFromJsonAsync to fill them.
 /// </summary>
 internal sealed record Release(string version,string channel,string executable,string sha256,long size);
 internal static string VersionNumber=>typeof(SoftwareUpdate).Assembly.GetName().Version!.ToString(3);
 /// <summary>
 /// Package URLs must be default-port https on one fixed host under /static/mac/, with no user
 /// info, or Prepare refuses them.
 /// </summary>
 internal static bool Trusted(Uri uri)=>uri.Scheme=="https" && uri.Host=="www.garsania.com" && uri.IsDefaultPort && uri.UserInfo.Length==0 && uri.AbsolutePath.StartsWith("/static/mac/",StringComparison.Ordinal);
 /// <summary>
 /// Unparseable versions count as not newer; "1.2.10" beats "1.2.9" because Version compares
 /// numerically.
 /// </summary>
 internal static bool IsNewer(string value)=>Version.TryParse(value,out var v) && v>Version.Parse(VersionNumber);
 internal static async Task<Release?> Check(){
  // Redirects are not followed, so a 3xx reply fails EnsureSuccessStatusCode instead of reaching
  // another host.
  using var client=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false});client.Timeout=TimeSpan.FromSeconds(20);
  // A 404 means no manifest is published and is treated as "no update"; other error statuses
  // throw.
  using var response=await client.GetAsync(ManifestUrl);if(response.StatusCode==System.Net.HttpStatusCode.NotFound)return null;response.EnsureSuccessStatusCode();
  var release=await response.Content.ReadFromJsonAsync<Release>();
  if(release?.channel!="mac-arm64")throw new IOException("Mac 更新渠道不匹配");
  return IsNewer(release.version)?release:null;
 }
 /// <summary>
 /// Helper run by /bin/sh with pid, source bundle, target bundle and log path. It polls the pid
 /// once a second for up to 60 tries, copies the source next to the target, ad-hoc signs the copy,
 /// moves the old bundle aside, moves the copy in (restoring the old one on failure), relaunches,
 /// then deletes the old bundle, the extracted source, update.zip and itself.
 /// </summary>
 internal const string Script="#!/bin/sh\nset -eu\npid=\"$1\"\nsource=\"$2\"\ntarget=\"$3\"\nexec >>\"$4\" 2>&1\nn=0\nwhile kill -0 \"$pid\" 2>/dev/null; do n=$((n+1)); [ \"$n\" -le 60 ] || exit 1; sleep 1; done\nstage=\"${target}.update-$$\"\nbackup=\"${target}.previous-$$\"\n[ -d \"$target\" ] && [ -d \"$source\" ] || exit 1\n/usr/bin/ditto \"$source\" \"$stage\"\n/usr/bin/codesign --force --deep --sign - \"$stage\"\n/bin/mv \"$target\" \"$backup\"\nif ! /bin/mv \"$stage\" \"$target\"; then /bin/mv \"$backup\" \"$target\"; exit 1; fi\n/usr/bin/open \"$target\"\n# These are the two application bundles created by this helper. User data is elsewhere.\n[ \"$backup\" = \"${target}.previous-$$\" ] && [ \"$stage\" = \"${target}.update-$$\" ] || exit 1\n/bin/rm -rf -- \"$backup\" \"$source\"\n/bin/rm -f -- \"${source%/*}/update.zip\"\n/bin/rm -f -- \"$0\"";
 internal static void CleanUpdateCache(){
  var root=InstallFiles.Child(LocalStore.Root,"updates");if(!Directory.Exists(root))return;
  // Only folders named like a version (optionally with a 32-hex suffix) and older than one day are
  // deleted, so the folder of a download in progress survives.
  foreach(var directory in Directory.GetDirectories(root))if(Regex.IsMatch(Path.GetFileName(directory),@"^\d+\.\d+\.\d+(?:-[a-f0-9]{32})?$")&&Directory.GetLastWriteTimeUtc(directory)<=DateTime.UtcNow.AddDays(-1))InstallFiles.DeleteTree(directory);
  foreach(var script in Directory.GetFiles(root,"apply-*.sh"))if(Regex.IsMatch(Path.GetFileName(script),"^apply-[a-f0-9]{32}\\.sh$")&&File.GetLastWriteTimeUtc(script)<=DateTime.UtcNow.AddDays(-1)){InstallFiles.NoLinks(script);File.Delete(script);}
  StorageBudget.TrimLogs(LocalStore.Root);
 }
 /// <summary>
 /// Returns the path of the extracted bundle, or null when no newer release exists. Order matters:
 /// clear old cache, check, validate, check disk space, download with hash check, extract, then
 /// MacRuntime.Ensure on the result.
 /// </summary>
 internal static async Task<string?> Prepare(Release? release=null,Action<string>? progress=null){
  var report=OperationProgress.OnContext(progress??(_=>{}));
  // A release passed in by the caller skips the manifest fetch but is still validated below.
  report("检查更新缓存与磁盘空间…");await Task.Run(CleanUpdateCache);release??=await Check();if(release is null)return null;
  // No client timeout, because a package of up to 300 MiB may take longer than the 20 seconds used
  // for the manifest.
  using var client=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false});client.Timeout=Timeout.InfiniteTimeSpan;
  if(release.channel!="mac-arm64"||!IsNewer(release.version))throw new IOException("Mac 更新渠道或版本无效");
  if(!Uri.TryCreate(release.executable,UriKind.Absolute,out var source)||!Trusted(source)||release.size<=0||release.size>300L*1024*1024)throw new IOException("更新地址或大小无效");
  // Parsing normalises the version text, so the folder name matches the pattern CleanUpdateCache
  // accepts.
  var folder=InstallFiles.Child(LocalStore.Root,"updates/"+Version.Parse(release.version));Directory.CreateDirectory(folder);
  var zip=Path.Combine(folder,"update.zip");
  // Needs the package size plus 800 MiB for extraction: a 100 MiB package requires 900 MiB free.
  if(new DriveInfo(Path.GetPathRoot(folder)!).AvailableFreeSpace<release.size+800L*1024*1024)throw new IOException("磁盘空间不足，待上传扫描已保留");
  await PackageDownload.Fetch(client,source,zip,release.size,release.sha256,report,"下载 Mac 更新包");
  var stage=InstallFiles.Child(folder,"ValsaVio.app");
  // A stale bundle from an earlier attempt is removed first so extraction does not mix old and new
  // files.
  var result=await Task.Run(()=>{if(Directory.Exists(stage))InstallFiles.DeleteTree(stage);return Extract(zip,folder,report);});
  await MacRuntime.Ensure(result,report);
  return result;
 }
 internal static string Extract(string zip,string folder,Action<string>? progress=null){
  using var archive=ZipFile.OpenRead(zip);long totalBytes=0; var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  // Every entry is checked before anything is written. Entries must sit under ValsaVio.app/ with no
  // backslash and no "." or ".." segments. Names differing only in case are rejected. Symlinks are
  // rejected: the high 16 bits hold the Unix mode and 0xA000 is the link type. The declared sizes
  // must total no more than 800 MiB.
  foreach(var e in archive.Entries){var n=e.FullName;if(!n.StartsWith("ValsaVio.app/",StringComparison.Ordinal)||n.Contains('\\')||n.Split('/').Any(p=>p==".."||p==".")||!names.Add(n)||((e.ExternalAttributes>>16)&0xF000)==0xA000)throw new IOException("更新包路径无效");totalBytes+=e.Length;if(totalBytes>800L*1024*1024)throw new IOException("更新解压大小超限");}
  // Progress is sized from the declared entry lengths summed during validation.
  var operation=new OperationProgress("解压 Mac 更新包",totalBytes,progress??(_=>{}),false);
  // Child runs again for each entry, rechecking that the output stays inside the folder and that
  // no parent is a symlink.
  foreach(var e in archive.Entries){var output=InstallFiles.Child(folder,e.FullName);if(e.FullName.EndsWith('/'))Directory.CreateDirectory(output);else{Directory.CreateDirectory(Path.GetDirectoryName(output)!);using var input=e.Open();using var file=File.Create(output);operation.Copy(input,file);}}
  var app=Path.Combine(folder,"ValsaVio.app");var executable=Path.Combine(app,"Contents","MacOS","TorviTia");
  if(!File.Exists(executable)||!File.Exists(Path.Combine(app,"Contents","Info.plist")))throw new IOException("更新包不完整");
  // Files created from zip entries do not carry the archive's permission bits, so the two binaries
  // are set to 0755 explicitly.
  if(!OperatingSystem.IsWindows())foreach(var file in new[]{executable,Path.Combine(app,"Contents/MacOS/ValsaVioCore")})if(File.Exists(file))File.SetUnixFileMode(file,UnixFileMode.UserRead|UnixFileMode.UserWrite|UnixFileMode.UserExecute|UnixFileMode.GroupRead|UnixFileMode.GroupExecute|UnixFileMode.OtherRead|UnixFileMode.OtherExecute);
  return app;
 }
 /// <summary>
 /// Must run from inside an .app bundle at Contents/MacOS; the script only waits about a minute for
 /// this process to end before giving up, so the caller must exit promptly.
 /// </summary>
 internal static void Apply(string source){
  if(!OperatingSystem.IsMacOS())throw new PlatformNotSupportedException();
  var bundle=Directory.GetParent(Path.GetFullPath(Environment.ProcessPath!))?.Parent?.Parent;
  // Apps launched from a quarantine translocation path run from a temporary location, so updating
  // that copy would not change the installed app.
  if(Directory.GetParent(Path.GetFullPath(Environment.ProcessPath!))?.Name!="MacOS"||Directory.GetParent(Path.GetFullPath(Environment.ProcessPath!))?.Parent?.Name!="Contents"||bundle is null||!bundle.Name.EndsWith(".app",StringComparison.Ordinal)||bundle.FullName.Contains("/AppTranslocation/"))throw new IOException("请先将助手拖入应用程序文件夹，再进行更新。");
  InstallFiles.NoLinks(bundle.FullName);InstallFiles.NoLinks(source);
  // A random name lets several helpers coexist; CleanUpdateCache later removes any left behind.
  var helper=Path.Combine(LocalStore.Root,"updates","apply-"+Guid.NewGuid().ToString("N")+".sh");
  File.WriteAllText(helper,Script);var start=new ProcessStartInfo("/bin/sh"){UseShellExecute=false};
  // ArgumentList passes each value unsplit, so paths with spaces reach the script as its
  // positional parameters $0 through $4.
  foreach(var argument in new[]{helper,Environment.ProcessId.ToString(),source,bundle.FullName,Path.Combine(LocalStore.Root,"update.log")})start.ArgumentList.Add(argument);
  Process.Start(start);
 }
}
static class InstallFiles{
 /// <summary>
 /// Ordinal comparison after full-path expansion and trimming a trailing separator, so "/a/b/"
 /// equals "/a/b" but not "/A/b".
 /// </summary>
 internal static bool Same(string a,string b)=>string.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar),Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar),StringComparison.Ordinal);
 /// <summary>
 /// Resolves relative under root and throws if it escapes: root "/d" with "../x" gives "/x", which
 /// lacks the "/d/" prefix.
 /// </summary>
 internal static string Child(string root,string relative){var rootPath=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;var full=Path.GetFullPath(Path.Combine(rootPath,relative));if(!full.StartsWith(rootPath,StringComparison.Ordinal))throw new IOException("路径超出同步器目录");NoLinks(full);return full;}
 /// <summary>
 /// Walks from the path up to the filesystem root; parts that do not exist yet are skipped, and any
 /// existing link-type entry throws.
 /// </summary>
 internal static void NoLinks(string path){for(var cursor=Path.GetFullPath(path);!string.IsNullOrEmpty(cursor);cursor=Path.GetDirectoryName(cursor))if((File.Exists(cursor)||Directory.Exists(cursor))&&(File.GetAttributes(cursor)&FileAttributes.ReparsePoint)!=0)throw new IOException("同步器清理不处理符号链接");}
 /// <summary>
 /// Checks every entry before visiting or descending into it, so a link anywhere in the tree
 /// throws.
 /// </summary>
 internal static void Walk(string root,Action<string> visitor){NoLinks(root);if(!Directory.Exists(root))return;foreach(var item in Directory.EnumerateFileSystemEntries(root)){NoLinks(item);if(Directory.Exists(item))Walk(item,visitor);else visitor(item);}}
 /// <summary>
 /// The Walk pass exists only for its link checks, so a linked tree throws before Directory.Delete
 /// removes anything.
 /// </summary>
 internal static void DeleteTree(string root){NoLinks(root);Walk(root,_=>{});Directory.Delete(root,true);}
}
static class StorageBudget{
 internal const long MiB=1048576;internal const long PendingLimit=300L*MiB,CompletedLimit=128L*MiB,QueueLimit=450L*MiB;internal const int PendingCount=100,RecordLimit=2000,ReceiptLimit=4096;
 /// <summary>
 /// Transfers in any of these three statuses count as finished; every other status is treated as
 /// pending.
 /// </summary>
 internal static bool Finished(Transfer t)=>t.Status is "上传成功" or "已收录" or "已跳过";
 internal static long Bytes(string folder){long total=0;InstallFiles.Walk(folder,p=>total+=new FileInfo(p).Length);return total;}
 /// <summary>
 /// Accepts incoming bytes only if fewer than 100 pending payloads exist, pending payloads plus
 /// incoming stay within 300 MiB, and the whole queue folder plus incoming stays within 450 MiB.
 /// </summary>
 internal static bool CanAccept(Preferences settings,long incoming){
  var pending=settings.Transfers.Where(t=>!Finished(t)&&File.Exists(t.PayloadFile)).ToArray();
  return pending.Length<PendingCount&&pending.Sum(t=>new FileInfo(t.PayloadFile).Length)+incoming<=PendingLimit&&Bytes(LocalStore.Queue)+incoming<=QueueLimit;
 }
 /// <summary>
 /// Returns whether anything changed, and saves only when it did and persist is true.
 /// </summary>
 internal static bool Maintain(Preferences settings,long now,bool persist=true){
  var changed=false;var ordered=settings.Transfers.Where(Finished).OrderBy(t=>t.CompletedAt>0?t.CompletedAt:t.Timestamp).ToArray();
  // Records finished without a completion time are stamped with now, which the age test below then
  // uses.
  foreach(var t in ordered)if(t.CompletedAt==0){t.CompletedAt=now;changed=true;}
  foreach(var t in ordered)TryDeletePayload(t);
  // Removes records aged at least 604800 (seven days when counted in seconds) plus the oldest
  // beyond 2000: with 2050 finished, the first 50 in order go.
  foreach(var t in ordered.Where(t=>now-t.CompletedAt>=604800).Concat(ordered.Take(Math.Max(0,ordered.Length-RecordLimit))).Distinct().ToArray()){
   // A record whose payload could not be deleted stays so a later pass can retry; removed ids keep
   // their completion time in the receipts.
   if(TryDeletePayload(t)){settings.CompletedReceipts[t.Id]=t.CompletedAt;settings.Transfers.Remove(t);changed=true;}
  }
  // Only the 4096 most recent receipts by completion time are kept.
  foreach(var key in settings.CompletedReceipts.OrderByDescending(p=>p.Value).Skip(ReceiptLimit).Select(p=>p.Key).ToArray()){settings.CompletedReceipts.Remove(key);changed=true;}
  if(changed&&persist)LocalStore.Save(settings);return changed;
 }
 /// <summary>
 /// True when the payload is gone or was never there; I/O and permission failures, including a link
 /// found by NoLinks, give false.
 /// </summary>
 internal static bool TryDeletePayload(Transfer t){try{if(File.Exists(t.PayloadFile)){InstallFiles.NoLinks(t.PayloadFile);File.Delete(t.PayloadFile);}return true;}catch(IOException){return false;}catch(UnauthorizedAccessException){return false;}}
 internal static void TrimLogs(string data){
  // A log over 256 KiB keeps only its last 256 KiB: a 300 KiB file loses its first 44 KiB and is
  // truncated in place under an exclusive lock.
  foreach(var name in new[]{"last-error.txt","update-error.txt","cleanup-error.txt","update.log"}){var file=InstallFiles.Child(data,name);if(!File.Exists(file))continue;using var stream=new FileStream(file,FileMode.Open,FileAccess.ReadWrite,FileShare.None);if(stream.Length<=256L*1024)continue;var keep=new byte[256L*1024];stream.Position=stream.Length-keep.Length;stream.ReadExactly(keep);stream.Position=0;stream.Write(keep);stream.SetLength(keep.Length);}
 }
}
