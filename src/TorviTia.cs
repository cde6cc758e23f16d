/*
 * Installs a Mac arm64 .NET runtime under the local store. Read loads and checks a manifest
 * bundled with the app, and Valid compares each listed file on disk by size and SHA-256. Ensure
 * reuses the existing install when Valid passes; otherwise it downloads the archive, extracts only
 * manifest-listed entries into a staging folder, re-validates that folder and moves it into place.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using GarsaNia;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Runtime;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace GarsaNia;
static class MacRuntime{
internal sealed record Entry(string path,long size,string sha256);
internal sealed record Manifest(string version,string url,long size,string sha256,Entry[] files);
internal static Manifest Read(string app){
var m=JsonSerializer.Deserialize<Manifest>(File.ReadAllText(Path.Combine(app,"Contents/Resources/runtime.json")))!;
// Rejects any manifest whose version or download URL differs from the pinned values, or that lists
// fewer than 100 files.
if(m.version!="9.0.20"||m.url!="https://builds.dotnet.microsoft.com/dotnet/Runtime/9.0.20/dotnet-runtime-9.0.20-osx-arm64.tar.gz"||m.files.Length<100)throw new IOException("运行环境清单无效");
// Each path must sit under this version's host/fxr or shared framework folder and contain no "."
// or ".." segment, so joining it to a root cannot climb out.
foreach(var e in m.files)
if((!e.path.StartsWith("host/fxr/"+m.version+"/")&&!e.path.StartsWith("shared/Microsoft.NETCore.App/"+m.version+"/"))||e.path.Split('/').Any(x=>x==".."||x=="."))throw new IOException("运行环境路径无效");
return m;}
internal static bool Valid(string root,Manifest m,Action<string>report){
var progress=new OperationProgress("校验 Mac 运行环境",m.files.Sum(x=>x.size),report);
foreach(var e in m.files){
var path=InstallFiles.Child(root,e.path);
// A missing file or a size mismatch fails before any hashing is done.
if(!File.Exists(path)||new FileInfo(path).Length!=e.size)return false;
using var stream=File.OpenRead(path);
using var hash=SHA256.Create();
var buf=new byte[65536];
int n;
while((n=stream.Read(buf))>0)hash.TransformBlock(buf,0,n,null,0);
hash.TransformFinalBlock(Array.Empty<byte>(),0,0);
if(Convert.ToHexString(hash.Hash!).ToLowerInvariant()!=e.sha256)return false;
progress.Advance(e.size);}
return true;}
internal static async Task Ensure(string app,Action<string>report){
var m=Read(app);
var parent=InstallFiles.Child(LocalStore.Root,"runtime");Directory.CreateDirectory(parent);
var target=InstallFiles.Child(parent,m.version+"-arm64");
// Valid runs on a worker thread because it hashes every file; a complete install skips the
// download entirely.
if(await Task.Run(()=>Valid(target,m,report))){report("运行环境完整，直接复用，无需下载");return;}
// The partial download's name is keyed by the archive hash.
var part=InstallFiles.Child(parent,"runtime-"+m.sha256+".part");
using var client=new HttpClient{Timeout=Timeout.InfiniteTimeSpan};
await PackageDownload.Fetch(client,new Uri(m.url),part,m.size,m.sha256,report,"从微软下载 Mac 运行环境");
await Task.Run(()=>{
// Any staging folder left by an earlier failed run is deleted first.
var temp=InstallFiles.Child(parent,"stage-"+m.version+"-arm64");if(Directory.Exists(temp))InstallFiles.DeleteTree(temp);Directory.CreateDirectory(temp);
var byPath=m.files.ToDictionary(x=>x.path);
var seen=new HashSet<string>();
var progress=new OperationProgress("安装 Mac 运行环境",m.files.Sum(x=>x.size),report);
using(var compressed=File.OpenRead(part))using(var gzip=new GZipStream(compressed,CompressionMode.Decompress))using(var reader=new TarReader(gzip))
for(TarEntry? e;(e=reader.GetNextEntry())!=null;){
// Strips a leading "./" so archive names match manifest paths.
var name=e.Name.StartsWith("./")?e.Name[2..]:e.Name;
// Archive entries not listed in the manifest are ignored.
if(!byPath.TryGetValue(name,out var expected))continue;
// Duplicate names, non-regular entries such as links, or a wrong length abort extraction.
if(!seen.Add(name)||(e.EntryType is not(TarEntryType.RegularFile or TarEntryType.V7RegularFile))||e.Length!=expected.size)throw new IOException("运行环境档案无效");
var output=InstallFiles.Child(temp,name);Directory.CreateDirectory(Path.GetDirectoryName(output)!);
using(var f=File.Create(output))progress.Copy(e.DataStream!,f);
// Gives every extracted file mode rwxr-xr-x.
if(!OperatingSystem.IsWindows())File.SetUnixFileMode(output,UnixFileMode.UserRead|UnixFileMode.UserWrite|UnixFileMode.UserExecute|UnixFileMode.GroupRead|UnixFileMode.GroupExecute|UnixFileMode.OtherRead|UnixFileMode.OtherExecute);
}
// The staged copy is checked before the old target is removed, so a bad archive leaves the
// previous install in place.
if(!Valid(temp,m,report))throw new IOException("运行环境完整性校验失败");
if(Directory.Exists(target))InstallFiles.DeleteTree(target);
Directory.Move(temp,target);File.Delete(part);report("Mac 运行环境已就绪，下载缓存已清理");
});}}
