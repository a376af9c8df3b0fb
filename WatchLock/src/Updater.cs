namespace WatchLock;

using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

// Downloads the update (in parts from the mirror, or as one file), verifies it against the
// signed manifest, and installs by swapping in a fresh copy after this process exits — Windows
// will not overwrite a .exe that is running.
internal sealed class Updater
{
    private const string PublicKeyB64="MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAELkWDiEEG6Nm6FZ86UGeBYCkuQoQ4+uu62cFGj9ucFkhJ/3q3K7BoyWgF5qo4MJrT7KbTyWA3w06pLynww14TEQ==";
    private static readonly string[] Feeds = ["https://updates.example/updates/","https://github.com/example-owner/WatchLock-releases/releases/latest/download/"];
    private static readonly HttpClient http=new(new HttpClientHandler { AllowAutoRedirect=true }) { Timeout=TimeSpan.FromMinutes(10) };
    private readonly string dataDirectory;

    /// <summary>
    /// Falls back to 0.0.0 when the assembly has no version, so any valid manifest counts as newer.
    /// </summary>
    internal static Version Current => Assembly.GetExecutingAssembly().GetName().Version??new(0,0,0);
    internal static string CurrentLabel => $"{Current.Major}.{Current.Minor}.{Math.Max(0,Current.Build)}";
    internal static bool Available => PublicKeyB64.Length>0;
    /// <summary>
    /// Every process that is not Arm64 gets the x64 manifest.
    /// </summary>
    private static string Arch => RuntimeInformation.ProcessArchitecture==Architecture.Arm64?"arm64":"x64";
    internal Updater(string dataDirectory) { this.dataDirectory=dataDirectory; }

    internal sealed record Found(UpdateManifest Manifest,string Feed);

    internal async Task<Found?> Check()
    {
        if(!Available) { throw new InvalidOperationException("这个版本没有更新签名，无法自动更新。"); }
        Exception? lastError=null;
        bool upToDate=false;
        // Try alternate origins so an outage or stale edge cache cannot show a false "already latest".
        foreach(var feed in Feeds)
        {
            try
            {
                // One 10-second budget covers both the manifest and the signature request.
                using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(10));
                string file="windows-"+Arch+".json";
                var manifest=await http.GetByteArrayAsync(feed+file,timeout.Token);
                var signature=await http.GetByteArrayAsync(feed+file+".sig",timeout.Token);
                // A bad signature moves on to the next feed rather than failing the whole check.
                if(!UpdateRules.Verify(manifest,signature,PublicKeyB64)) { lastError=new InvalidDataException("更新信息签名不对，已忽略。"); continue; }
                var info=UpdateRules.Parse(manifest);
                if(info==null) { lastError=new InvalidDataException("更新信息格式无效。"); continue; }
                if(UpdateRules.IsNewer(info.Version,Current)) { return new Found(info,feed); }
                // A verified manifest that is not newer may be a stale cache, so the next feed is tried.
                upToDate=true;
            }
            // Only network failures fall over to the next origin; programming errors (bad key
            // format, disposed state) must surface instead of discard and blame the network.
            catch(HttpRequestException ex) { lastError=ex; }
            catch(TaskCanceledException ex) { lastError=ex; }
            catch(IOException ex) { lastError=ex; }
        }
        // Null once a feed answered and none had a newer version.
        if(upToDate) { return null; }
        // Reached only when every feed failed; the last failure is kept as the inner exception.
        throw new InvalidOperationException("连不上更新服务器，请稍后再试。",lastError);
    }

    internal async Task<string?> Install(Found found,IProgress<string>? progress=null)
    {
        var manifest=found.Manifest;
        string installDirectory=Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        // Probed before anything is downloaded, so a read-only install folder fails fast.
        if(!Writable(installDirectory)) { return "Watch Lock 所在文件夹不可写（例如放在 Program Files 里）。请从官网下载新版本手动替换。"; }

        string work=Path.Combine(dataDirectory,"update",manifest.Version);
        // Leftovers from an earlier attempt for this version are removed; FileMode.CreateNew would
        // throw on an existing zip.
        if(Directory.Exists(work)) { Directory.Delete(work,true); }
        Directory.CreateDirectory(work);

        string zip=Path.Combine(work,"update.zip");
        // Only the mirror serves the update in parts; any other feed downloads the single signed file.
        bool useMirror=found.Feed.StartsWith("https://updates.example/",StringComparison.Ordinal) && manifest.Parts.Length>0;
        await using(var output=new FileStream(zip,FileMode.CreateNew,FileAccess.Write))
        {
            if(useMirror)
            {
                // Parts are appended in manifest order into one file. Size and hash are checked
                // only on the joined result.
                for(int i=0;i<manifest.Parts.Length;i++)
                {
                    string part=manifest.Parts[i];
                    if(!UpdateRules.SafePart(part)) { throw new InvalidDataException("更新文件名无效。"); }
                    progress?.Report($"正在下载更新 {i+1}/{manifest.Parts.Length}…");
                    await using var stream=await http.GetStreamAsync(found.Feed+part);
                    await stream.CopyToAsync(output);
                }
            }
            else
            {
                if(!manifest.Url.StartsWith("https://github.com/",StringComparison.Ordinal)) { throw new InvalidDataException("更新地址无效。"); }
                progress?.Report("正在下载更新…");
                await using var stream=await http.GetStreamAsync(manifest.Url);
                await stream.CopyToAsync(output);
            }
        }

        progress?.Report("正在校验…");
        var downloaded=new FileInfo(zip);
        // The cheap size check runs before hashing.
        if(downloaded.Length!=manifest.Size) { throw new InvalidDataException("下载的文件大小不对，已放弃更新。"); }
        await using(var input=File.OpenRead(zip))
        {
            var hash=await SHA256.HashDataAsync(input);
            // ToHexString gives uppercase, so the comparison ignores case.
            if(!string.Equals(Convert.ToHexString(hash),manifest.Sha256,StringComparison.OrdinalIgnoreCase)) { throw new InvalidDataException("下载的文件校验失败，已放弃更新。"); }
        }

        string files=Path.Combine(work,"files");
        ZipFile.ExtractToDirectory(zip,files);
        // The folder holding the first WatchLock.exe becomes the copy source, so the package may
        // nest it in a subfolder.
        string? source=Directory.EnumerateFiles(files,"WatchLock.exe",SearchOption.AllDirectories).Select(Path.GetDirectoryName).FirstOrDefault();
        if(source==null) { throw new InvalidDataException("更新包里没有 WatchLock.exe。"); }

        // Hand off to a helper script: wait for us to exit, copy the new files over, relaunch.
        string script=Path.Combine(work,"update.ps1");
        var body=new System.Text.StringBuilder();
        // Waits at most 30 s, and does not fail if the process is already gone.
        body.AppendLine($"Wait-Process -Id {Environment.ProcessId} -Timeout 30 -ErrorAction SilentlyContinue");
        body.AppendLine("Start-Sleep -Milliseconds 400");
        // /E copies subfolders. /R:5 /W:1 retries locked files five times, one second apart.
        body.AppendLine($"robocopy {QuoteLiteral(source)} {QuoteLiteral(installDirectory)} /E /R:5 /W:1 /NFL /NDL /NJH /NJS /NP | Out-Null");
        body.AppendLine($"Start-Process -FilePath {QuoteLiteral(Path.Combine(installDirectory,"WatchLock.exe"))} -ArgumentList '--background','--updated'");
        body.AppendLine($"Remove-Item -LiteralPath {QuoteLiteral(zip)} -Force -ErrorAction SilentlyContinue");
        // The BOM lets Windows PowerShell read non-ASCII paths as UTF-8.
        File.WriteAllText(script,body.ToString(),new UTF8Encoding(true));
        Process.Start(new ProcessStartInfo("powershell.exe","-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + script + "\"") { UseShellExecute=false,CreateNoWindow=true });
        // Null means the helper was started; any string returned is a message for the user.
        return null;
    }

    private static bool Writable(string folder)
    {
        try
        {
            string probe=Path.Combine(folder,".write-test-"+Guid.NewGuid().ToString("N"));
            File.WriteAllText(probe,"");
            File.Delete(probe);
            return true;
        }
        catch(UnauthorizedAccessException) { return false; }
        catch(IOException) { return false; }
    }
    /// <summary>
    /// Inside PowerShell single quotes only the quote itself needs doubling, so it's becomes
    /// 'it''s'.
    /// </summary>
    internal static string QuoteLiteral(string value) => "'" + value.Replace("'","''") + "'";
}
