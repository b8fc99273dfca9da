/*
 * Gathers disk information and performs disk maintenance, with each public method returning plain
 * snapshot records or an OperationResult that carries a title and a message. Folder walks share
 * one stack-based enumerator that skips unreadable folders and reparse points. The cleanup,
 * large-file and duplicate searches all run that enumerator on thread-pool tasks with a
 * cancellation token and optional progress text. Hardware, volume, encryption and reliability data
 * come from PowerShell, fsutil and defrag, launched hidden through a helper that returns stdout
 * and stderr together. A cleanup scan must come before cleaning, because cleaning acts only on
 * candidates whose Selected flag is set.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using DiskForgeUltimate.Models;

namespace DiskForgeUltimate.Services;

public sealed class DiskService
{
    /// <summary>
    /// Returns one snapshot per drive, sorted by name, so the list always covers every drive
    /// Windows reports, even unusable ones.
    /// </summary>
    public IReadOnlyList<DriveSnapshot> CaptureDrives()
    {
        var result = new List<DriveSnapshot>();
        foreach (var drive in DriveInfo.GetDrives().OrderBy(d=>d.Name))
        {
            try
            {
                // A drive that is not ready gets zero sizes and an empty label and format, instead
                // of having those properties read.
                result.Add(drive.IsReady
                    ? new DriveSnapshot(drive.Name, drive.VolumeLabel, drive.DriveFormat, drive.DriveType.ToString(), drive.TotalSize, drive.AvailableFreeSpace, true, "ONLINE")
                    : new DriveSnapshot(drive.Name, "", "", drive.DriveType.ToString(), 0, 0, false, "NOT READY"));
            }
            catch (Exception ex)
            {
                // If reading a property throws, the drive is still listed, with the exception
                // message as its status text.
                result.Add(new DriveSnapshot(drive.Name, "", "", drive.DriveType.ToString(), 0, 0, false, ex.Message));
            }
        }
        return result;
    }

    public async Task<IReadOnlyList<PhysicalDiskSnapshot>> CapturePhysicalDisksAsync()
    {
        try
        {
            // The script emits one object per physical disk and sets temperature and wear to null
            // when no reliability counter is returned.
            var script = @"$ErrorActionPreference='SilentlyContinue'; Get-PhysicalDisk | ForEach-Object { $d=$_; $r=$d | Get-StorageReliabilityCounter; [pscustomobject]@{FriendlyName=$d.FriendlyName;MediaType=[string]$d.MediaType;BusType=[string]$d.BusType;HealthStatus=[string]$d.HealthStatus;OperationalStatus=([string]::Join(',', $d.OperationalStatus));SizeBytes=[long]$d.Size;TemperatureC=if($r){$r.Temperature}else{$null};WearPercent=if($r -and $null -ne $r.Wear){[double]$r.Wear}else{$null}} } | ConvertTo-Json -Compress";
            var raw = await RunCaptureAsync("powershell.exe", ["-NoProfile", "-NonInteractive", "-Command", script]);
            // Blank output, such as a machine with no disks reported, yields an empty list; any
            // parse or launch failure also yields an empty list through the catch.
            if (string.IsNullOrWhiteSpace(raw)) return [];
            using var document = JsonDocument.Parse(raw);
            // ConvertTo-Json writes a bare object instead of an array when there is exactly one
            // disk, so a single object is wrapped to keep one code path.
            var elements = document.RootElement.ValueKind == JsonValueKind.Array ? document.RootElement.EnumerateArray().ToArray() : [document.RootElement];
            return elements.Select(e => new PhysicalDiskSnapshot(
                Text(e,"FriendlyName"),Text(e,"MediaType","Unspecified"),Text(e,"BusType","Unknown"),Text(e,"HealthStatus","Unknown"),Text(e,"OperationalStatus","Unknown"),Long(e,"SizeBytes"),Number(e,"TemperatureC"),Number(e,"WearPercent"))).ToList();
        }
        catch { return []; }
    }

    /// <summary>
    /// Measures each existing cleanup folder in turn and keeps only categories holding at least one
    /// file, sorted largest first.
    /// </summary>
    public async Task<IReadOnlyList<CleanupCandidate>> ScanCleanupAsync(IProgress<string>? progress = null, CancellationToken token = default)
    {
        var results = new List<CleanupCandidate>();
        foreach (var item in CleanupPaths())
        {
            token.ThrowIfCancellationRequested();
            progress?.Report($"Scanning {item.Category}…");
            // Measuring runs on the thread pool so a large folder walk does not block the caller;
            // the token stops both the wait and the walk.
            var measured = await Task.Run(() => Measure(item.Path, token), token);
            if (measured.Count > 0)
            {
                results.Add(new CleanupCandidate
                {
                    Category = item.Category,
                    Path = item.Path,
                    Description = item.Description,
                    Risk = item.Risk,
                    SizeBytes = measured.Bytes,
                    FileCount = measured.Count,
                    Selected = item.Risk == "SAFE"
                });
            }
        }
        return results.OrderByDescending(x => x.SizeBytes).ToList();
    }

    /// <summary>
    /// Deletes every file under each selected candidate's folder, counting successes and failures,
    /// then prunes empty subfolders while keeping the folder itself.
    /// </summary>
    public async Task<OperationResult> CleanAsync(IEnumerable<CleanupCandidate> candidates, IProgress<string>? progress = null, CancellationToken token = default)
    {
        long reclaimed=0; int deleted=0, failed=0;
        foreach (var candidate in candidates.Where(c => c.Selected))
        {
            token.ThrowIfCancellationRequested();
            progress?.Report($"Cleaning {candidate.Category}…");
            await Task.Run(() =>
            {
                foreach (var file in EnumerateFilesSafe(candidate.Path, token))
                {
                    // Size is read before the delete but added to the total only after the delete
                    // succeeds; the read-only flag is cleared first so such files can be removed.
                    try { var info=new FileInfo(file); var size=info.Exists ? info.Length : 0; info.IsReadOnly=false; info.Delete(); reclaimed+=size; deleted++; }
                    catch { failed++; }
                }
                DeleteEmptyChildren(candidate.Path);
            }, token);
        }
        // Success is true when anything was deleted or nothing failed. For example, 0 deleted with
        // 3 failed gives false, and 0 deleted with 0 failed gives true.
        return new(deleted > 0 || failed==0,"Safe Clean",$"Deleted {deleted:N0} files and reclaimed {DiskText.Bytes(reclaimed)}. {failed:N0} locked or inaccessible files were skipped.",reclaimed,deleted);
    }

    public async Task<IReadOnlyList<LargeFileItem>> FindLargeFilesAsync(string root, long minimumBytes, int limit, IProgress<string>? progress=null, CancellationToken token=default)
    {
        return await Task.Run(() =>
        {
            var found = new List<LargeFileItem>(); int reviewed=0;
            foreach (var file in EnumerateFilesSafe(root, token))
            {
                try { var info=new FileInfo(file); if (info.Length>=minimumBytes) found.Add(new LargeFileItem(file, info.Length, info.LastWriteTime)); } catch { }
                if (++reviewed % 2000 == 0) progress?.Report($"Reviewed {reviewed:N0} files…");
                // Trims the list whenever it grows past three times the limit. With a limit of
                // 100, the 301st match cuts it back to the 100 largest, which keeps memory bounded
                // on huge trees.
                if (found.Count > limit*3) found=found.OrderByDescending(x=>x.SizeBytes).Take(limit).ToList();
            }
            return found.OrderByDescending(x=>x.SizeBytes).Take(limit).ToList();
        }, token);
    }

    public async Task<IReadOnlyList<DuplicateGroup>> FindDuplicatesAsync(string root,long minimumBytes,int maxFiles,IProgress<string>? progress=null,CancellationToken token=default)
    {
        return await Task.Run(() =>
        {
            var bySize=new Dictionary<long,List<string>>(); int scanned=0;
            // Groups files by exact length first; only files sharing a length can be duplicates.
            // The maxFiles cap counts every file seen, including ones below the size minimum, so
            // with 1000 the walk stops at the 1001st file.
            foreach(var file in EnumerateFilesSafe(root,token)){if(++scanned>maxFiles)break;try{var length=new FileInfo(file).Length; if(length<minimumBytes)continue;if(!bySize.TryGetValue(length,out var list))bySize[length]=list=[];list.Add(file);}catch{}if(scanned%2000==0)progress?.Report($"Indexed {scanned:N0} files…");}
            var groups=new List<DuplicateGroup>(); int hashed=0;
            // Only lengths held by two or more files are hashed, which avoids reading most of the
            // tree.
            foreach(var size in bySize.Where(x=>x.Value.Count>1))
            {
                var byHash=new Dictionary<string,List<string>>();
                foreach(var file in size.Value)
                {
                    token.ThrowIfCancellationRequested();
                    // Files that cannot be opened or read are dropped silently. A group forms only
                    // when at least two files share both length and SHA-256 hash.
                    try{using var stream=File.Open(file,FileMode.Open,FileAccess.Read,FileShare.Read);var hash=Convert.ToHexString(SHA256.HashData(stream));if(!byHash.TryGetValue(hash,out var list))byHash[hash]=list=[];list.Add(file);}catch{}
                    if(++hashed%50==0)progress?.Report($"Hashed {hashed:N0} candidates…");
                }
                foreach(var match in byHash.Where(h=>h.Value.Count>1)) groups.Add(new DuplicateGroup(match.Key,size.Key,match.Value.Select(p=>new DuplicateFileItem(p,size.Key,match.Key)).ToList()));
            }
            return groups.OrderByDescending(g=>g.RecoverableBytes).ToList();
        },token);
    }

    public async Task<OperationResult> OptimizeAsync(string root,bool dryRun=false)
    {
        // Removes the trailing separator so that C:\ is passed to defrag as C:.
        var driveArgument=root.TrimEnd(Path.DirectorySeparatorChar);
        if(dryRun)return new(true,"Optimize Drive","Would ask Windows to choose the correct optimization for "+driveArgument+".",0,0);
        var output=await RunCaptureAsync("defrag.exe",[driveArgument,"/O","/U","/V"]);
        // Success is inferred from the tool's text containing "successfully" or "completed", and
        // the last non-empty output line becomes the message.
        return new(output.Contains("successfully",StringComparison.OrdinalIgnoreCase)||output.Contains("completed",StringComparison.OrdinalIgnoreCase),"Optimize Drive",LastLine(output),0,0);
    }

    public async Task<OperationResult> TrimStatusAsync()
    {
        var output=await RunCaptureAsync("fsutil.exe",["behavior","query","DisableDeleteNotify"]);
        // Line breaks are flattened to spaces so the query output fits on one message line; empty
        // output counts as failure.
        return new(!string.IsNullOrWhiteSpace(output),"TRIM Status",output.Trim().Replace('\r',' ').Replace('\n',' '),0,0);
    }
    public async Task<OperationResult> VolumeReportAsync()=>await PowerShellReport("Volume Inventory","Get-Volume | Sort-Object DriveLetter | Select-Object DriveLetter,FileSystemLabel,FileSystem,HealthStatus,OperationalStatus,Size,SizeRemaining,DriveType | Format-Table -AutoSize | Out-String");
    public async Task<OperationResult> BitLockerReportAsync()=>await PowerShellReport("BitLocker Status","Get-BitLockerVolume -ErrorAction SilentlyContinue | Select-Object MountPoint,VolumeType,ProtectionStatus,EncryptionMethod,EncryptionPercentage,LockStatus | Format-Table -AutoSize | Out-String");
    public async Task<OperationResult> FileSystemReportAsync(string root)
    {
        // Reduces any path to its volume root. For example, C:\Users\x becomes C:\, and single
        // quotes are doubled for PowerShell single-quoted strings.
        var letter = Path.GetPathRoot(Path.GetFullPath(root)) ?? root;
        var quoted = letter.Replace("'", "''");
        // Get-Volume needs the bare letter, so C:\ loses the backslash and then the colon to
        // become C, while fsutil receives the full root.
        return await PowerShellReport("File System Health",$"Get-Volume -DriveLetter '{quoted.TrimEnd('\\').TrimEnd(':')}' | Get-StorageDiagnosticInfo -ErrorAction SilentlyContinue | Out-String; fsutil dirty query '{quoted}' 2>&1 | Out-String");
    }
    public async Task<OperationResult> SmartReportAsync()=>await PowerShellReport("Storage Reliability","Get-PhysicalDisk | ForEach-Object { $r=$_ | Get-StorageReliabilityCounter -ErrorAction SilentlyContinue; [pscustomobject]@{Disk=$_.FriendlyName;Health=$_.HealthStatus;Temperature=$r.Temperature;Wear=$r.Wear;ReadErrors=$r.ReadErrorsTotal;WriteErrors=$r.WriteErrorsTotal;PowerOnHours=$r.PowerOnHours} } | Format-Table -AutoSize | Out-String");

    public async Task<OperationResult> BenchmarkAsync(string root,int megabytes=64)
    {
        // A GUID name opened with CreateNew keeps the test from ever overwriting an existing file;
        // the 1 MiB buffer is filled with random bytes.
        var path=Path.Combine(root,$"diskforge-benchmark-{Guid.NewGuid():N}.tmp"); var buffer=new byte[1024*1024]; Random.Shared.NextBytes(buffer);
        try
        {
            var sw=Stopwatch.StartNew(); await using(var s=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None,buffer.Length,FileOptions.WriteThrough|FileOptions.Asynchronous)) for(var i=0;i<megabytes;i++)await s.WriteAsync(buffer); sw.Stop();
            // The write rate comes from the requested size. For example, 64 MB written in 0.5 s
            // gives 128 MB/s, with WriteThrough so timing includes the device write.
            var write=megabytes/sw.Elapsed.TotalSeconds;
            sw.Restart(); long read=0; await using(var s=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,0,(FileOptions)0x20000000|FileOptions.Asynchronous)) while(true){var n=await s.ReadAsync(buffer);if(n<=0)break;read+=n;} sw.Stop();
            // The read opens with 0x20000000 (FILE_FLAG_NO_BUFFERING) and no stream buffer, so it
            // bypasses the file cache that the write just filled and the rate measures the drive;
            // it uses the bytes actually read, converted to MiB, over the elapsed read time.
            var readRate=read/1024.0/1024.0/sw.Elapsed.TotalSeconds;
            return new(true,"Drive Benchmark",$"Temporary {megabytes} MB test: {write:0} MB/s write • {readRate:0} MB/s read. Test file removed.",0,0);
        }
        catch(Exception ex){return new(false,"Drive Benchmark",ex.Message,0,0);} finally{try{if(File.Exists(path))File.Delete(path);}catch{}}
    }

    /// <summary>
    /// Lists fixed temp and cache locations with a category, description and risk label, returning
    /// only the folders that exist on this machine.
    /// </summary>
    private static IEnumerable<(string Category,string Path,string Description,string Risk)> CleanupPaths()
    {
        string local=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),windows=Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        return new List<(string Category,string Path,string Description,string Risk)>{("User temporary files",System.IO.Path.GetTempPath(),"Temporary application files. Locked files are skipped.","SAFE"),("Windows temporary files",System.IO.Path.Combine(windows,"Temp"),"Windows temporary residue. Administrator access may be required.","SAFE"),("Windows crash dumps",System.IO.Path.Combine(local,"CrashDumps"),"Application crash dumps used mainly for debugging.","SAFE"),("DirectX shader cache",System.IO.Path.Combine(local,"D3DSCache"),"Compiled shaders; games rebuild them when needed.","SAFE"),("NVIDIA DX cache",System.IO.Path.Combine(local,"NVIDIA","DXCache"),"NVIDIA DirectX shaders; first launch may be slower after cleaning.","SAFE"),("NVIDIA GL cache",System.IO.Path.Combine(local,"NVIDIA","GLCache"),"NVIDIA OpenGL shaders; applications regenerate them.","SAFE"),("Windows thumbnails",System.IO.Path.Combine(local,"Microsoft","Windows","Explorer"),"Thumbnail databases. Explorer recreates them.","REVIEW"),("Windows error reports",System.IO.Path.Combine(local,"Microsoft","Windows","WER"),"Queued and archived Windows error reports.","SAFE")}.Where(x=>Directory.Exists(x.Path));
    }

    private static (long Bytes,int Count) Measure(string root,CancellationToken token)
    {
        long bytes=0; int count=0;
        foreach(var file in EnumerateFilesSafe(root,token)){try{bytes+=new FileInfo(file).Length;count++;}catch{}}
        return(bytes,count);
    }

    /// <summary>
    /// Walks depth-first with an explicit stack, so deep trees cannot overflow the call stack, and
    /// yields lazily. Cancellation is checked once per folder.
    /// </summary>
    private static IEnumerable<string> EnumerateFilesSafe(string root,CancellationToken token)
    {
        if(!Directory.Exists(root))yield break; var stack=new Stack<string>(); stack.Push(root);
        while(stack.Count>0)
        {
            token.ThrowIfCancellationRequested(); var current=stack.Pop();
            string[] files=[]; string[] dirs=[];
            // Each listing is collected into an array first because a yield cannot sit inside a
            // try with a catch; a failed listing simply leaves the array empty.
            try{files=Directory.GetFiles(current);}catch{}
            foreach(var f in files)yield return f;
            try{dirs=Directory.GetDirectories(current);}catch{}
            // Reparse points such as junctions and symbolic links are not followed, which prevents
            // cycles and keeps the walk inside the real tree.
            foreach(var d in dirs){try{var attr=File.GetAttributes(d);if((attr&FileAttributes.ReparsePoint)==0)stack.Push(d);}catch{}}
        }
    }

    private static void DeleteEmptyChildren(string root)
    {
        // Recurses before testing each folder so nested empty folders are removed bottom-up; the
        // root passed in is never deleted.
        try{foreach(var d in Directory.GetDirectories(root)){DeleteEmptyChildren(d);try{if(!Directory.EnumerateFileSystemEntries(d).Any())Directory.Delete(d);}catch{}}}catch{}
    }

    private static async Task<string> RunCaptureAsync(string file,IEnumerable<string> args)
    {
        var psi=new ProcessStartInfo(file){UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true,CreateNoWindow=true}; foreach(var a in args)psi.ArgumentList.Add(a);
        // Returns an empty string when no process starts; otherwise stdout and stderr, read
        // together so neither pipe fills and stalls the tool, are joined with a newline and trimmed.
        using var process=Process.Start(psi); if(process==null)return ""; var stderrTask=process.StandardError.ReadToEndAsync(); var stdout=await process.StandardOutput.ReadToEndAsync(); var stderr=await stderrTask; await process.WaitForExitAsync(); return(stdout+Environment.NewLine+stderr).Trim();
    }
    private static async Task<OperationResult> PowerShellReport(string title,string script)
    {
        // Blank output becomes a failed result with the text "No data returned.".
        var output=await RunCaptureAsync("powershell.exe",["-NoProfile","-NonInteractive","-Command",script]); return new(!string.IsNullOrWhiteSpace(output),title,string.IsNullOrWhiteSpace(output)?"No data returned.":output.Trim(),0,0);
    }
    /// <summary>
    /// Splits on CR and LF separately, drops empty pieces and returns the last trimmed line, or a
    /// fallback message when there is none.
    /// </summary>
    private static string LastLine(string text)=>text.Split(Environment.NewLine.ToCharArray(),StringSplitOptions.RemoveEmptyEntries).Select(x=>x.Trim()).LastOrDefault(x=>x.Length>0)??"Windows returned no report.";
    /// <summary>
    /// A missing or JSON-null property returns the fallback, such as "Unknown" for health.
    /// </summary>
    private static string Text(JsonElement e,string name,string fallback="") => e.TryGetProperty(name,out var v)&&v.ValueKind!=JsonValueKind.Null?v.ToString():fallback;
    private static long Long(JsonElement e,string name) => e.TryGetProperty(name,out var v)&&v.TryGetInt64(out var x)?x:0;
    /// <summary>
    /// Returns null unless the value is a JSON number, so a null temperature or wear stays null
    /// instead of becoming zero.
    /// </summary>
    private static double? Number(JsonElement e,string name) => e.TryGetProperty(name,out var v)&&v.ValueKind==JsonValueKind.Number&&v.TryGetDouble(out var x)?x:null;
}
