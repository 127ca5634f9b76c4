/*
 * Finds registrations of earlier "Claude Desktop Windows v1" builds in the Uninstall keys of both
 * hives and both registry views. It checks each one's folder, executable and uninstaller, then
 * removes it by running a hash-checked copy of the uninstaller and deleting its registry key and
 * any empty folders. RetireAsync is the per-user entry point: when a registration needs elevation,
 * it starts a helper as administrator and passes the caller's SID. RemoveElevatedAsync takes such
 * a SID and reads that account's hive through HKEY_USERS. Both paths group registrations by folder
 * so each folder is uninstalled once, then rewrite or drop Run startup entries that point at old
 * folders.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace AlraVio.Claude;

public static class LegacyInstallations
{
    const string Uninstall="Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall";

    /// <summary>
    /// Version and name are matched separately and need not agree; for example, version
    /// "1.2.3-alpha.4" with name "Claude Desktop Windows v1.2.3-alpha.4 1.2.3" passes, and version
    /// "2.0.0" fails.
    /// </summary>
    public static bool IsLegacyProduct(string name,string version)=>
        Regex.IsMatch(version,"^1\\.\\d+\\.\\d+(?:-alpha\\.\\d+)?$")&&
        Regex.IsMatch(name,"^Claude Desktop Windows v1\\.\\d+\\.\\d+(?:-alpha\\.\\d+)?(?: 1\\.\\d+\\.\\d+(?:-alpha\\.\\d+)?)?$");

    /// <summary>
    /// The trailing separator stops a sibling such as "C:\Program FilesX\app" from matching
    /// "C:\Program Files", and it also rejects the Program Files folder itself.
    /// </summary>
    public static bool InProgramFiles(string folder)=>
        new[]{Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
              Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)}
            .Where(p=>!string.IsNullOrWhiteSpace(p))
            .Any(p=>Path.GetFullPath(folder).StartsWith(p+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// With an owner SID, CurrentUser is read through HKEY_USERS so the keys belong to that account
    /// and not to the process's own user; KeyPath adds the matching SID prefix.
    /// </summary>
    static RegistryKey OpenHive(RegistryHive hive,RegistryView view,string? ownerSid=null)=>
        RegistryKey.OpenBaseKey(ownerSid!=null&&hive==RegistryHive.CurrentUser?RegistryHive.Users:hive,view);
    static string KeyPath(Installation item,string? sid)=>sid!=null&&item.Hive==RegistryHive.CurrentUser?sid+"\\"+item.Key:item.Key;

    public sealed record Installation(RegistryHive Hive,RegistryView View,string Key,
        string Folder,string Version,string Name,string Command)
    {
        public string Executable=>Path.Combine(Folder,Name+".exe");
        public string Uninstaller=>Path.Combine(Folder,"Uninstall "+Name+".exe");
        /// <summary>
        /// Machine-wide registrations and folders under Program Files cannot be removed from a
        /// normal per-user process.
        /// </summary>
        public bool NeedsElevation=>Hive==RegistryHive.LocalMachine||InProgramFiles(Folder);
    }

    /// <summary>
    /// Scans the four hive and view combinations, so one entry visible in both views can be
    /// returned twice; callers group the results by Folder. Key is stored without the SID prefix,
    /// which KeyPath adds back.
    /// </summary>
    public static List<Installation> Discover(string root,string? ownerSid=null)
    {
        var found=new List<Installation>();
        foreach(var hive in new[]{RegistryHive.CurrentUser,RegistryHive.LocalMachine})
        foreach(var view in new[]{RegistryView.Registry64,RegistryView.Registry32})
        using(var baseKey=OpenHive(hive,view,ownerSid))
        {
            var prefix=ownerSid!=null&&hive==RegistryHive.CurrentUser?ownerSid+"\\":"";
            using var uninstall=baseKey.OpenSubKey(prefix+Uninstall);
            if(uninstall==null)continue;
            var names=uninstall.GetSubKeyNames();
            // Caps the work on a huge inventory by failing outright instead of skipping entries.
            if(names.Length>10000)throw new IOException("The installed application inventory is too large to verify.");
            foreach(var name in names)
            {
                using var app=uninstall.OpenSubKey(name);
                if(app==null)continue;
                var product=app.GetValue("DisplayName") as string??"";
                var version=app.GetValue("DisplayVersion") as string??"";
                if(!IsLegacyProduct(product,version))continue;
                var command=app.GetValue("UninstallString") as string??"";
                // With the final argument true, the folder comes from ClaudeMigration; entries
                // whose validation throws abort the whole scan.
                var folder=ClaudeMigration.ValidatedLegacyFolder(command,product,version,root,true);
                // Drops the optional trailing version, so "Claude Desktop Windows v1.2.3 1.2.3"
                // becomes "Claude Desktop Windows v1.2.3", which then names both the exe and its
                // uninstaller.
                var baseName=Regex.Match(product,"^Claude Desktop Windows v1\\.\\d+\\.\\d+(?:-alpha\\.\\d+)?").Value;
                found.Add(new Installation(hive,view,Uninstall+"\\"+name,folder,version,baseName,command));
            }
        }
        return found;
    }

    /// <summary>
    /// Throws unless the folder and both files are unlinked, both files exist, and the executable's
    /// version resource reports the same product name with file major version 1.
    /// </summary>
    internal static void Validate(Installation item)
    {
        ClaudeMigration.AssertNotLinked(item.Folder);
        ClaudeMigration.AssertNotLinked(item.Executable);
        ClaudeMigration.AssertNotLinked(item.Uninstaller);
        if(!File.Exists(item.Executable)||!File.Exists(item.Uninstaller))
            throw new IOException("A previous Claude Desktop registration is incomplete. Its removal could not be verified: "+item.Folder);
        var info=FileVersionInfo.GetVersionInfo(item.Executable);
        if(info.ProductName!=item.Name||info.FileMajorPart!=1)
            throw new IOException("The previous app identity does not match its registration: "+item.Folder);
    }

    static void EnsureIdle(Installation item)
    {
        // When a process's image path cannot be read, for example one in another session, it is
        // treated as possibly the old app, and the check fails.
        foreach(var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(item.Executable)))
        using(process)
        {
            string? image;
            try{image=process.MainModule?.FileName;}catch{throw new IOException("Close the old Claude Desktop in every Windows session before updating.");}
            if(string.Equals(image,item.Executable,StringComparison.OrdinalIgnoreCase))
                throw new IOException("Finish coding and quit the old Claude Desktop before updating.");
        }
    }

    /// <summary>
    /// Steps run in order: validate, wait up to 30 seconds for the old app to close, run the
    /// detached uninstaller, confirm the executable is gone, and only then delete the registration
    /// and leftovers.
    /// </summary>
    public static async Task RemoveAsync(Installation item,string? ownerSid=null)
    {
        Validate(item);
        var wait=Stopwatch.StartNew();
        while(true)
        {
            try{EnsureIdle(item);break;}
            catch(IOException) when(wait.Elapsed<TimeSpan.FromSeconds(30))
            {
                await Task.Delay(500);
            }
        }
        ClaudeMigration.AssertNotLinked(Path.GetTempPath());
        // The uninstaller runs from a fresh temp copy instead of from the folder it deletes.
        var temporary=Directory.CreateTempSubdirectory("AlraVio-Claude-uninstall-").FullName;
        var detached=Path.Combine(temporary,"Uninstall.exe");
        Process? process=null;
        try
        {
            File.Copy(item.Uninstaller,detached,false);
            using(var original=File.OpenRead(item.Uninstaller))
            using(var copy=File.OpenRead(detached))
            {
                // The copy must hash identically to the source before it is started.
                var expected=SHA256.HashData(original);
                var actual=SHA256.HashData(copy);
                if(!CryptographicOperations.FixedTimeEquals(expected,actual))
                    throw new IOException("The previous uninstaller copy could not be verified.");
            }
            // The target folder is placed last, unquoted, after "_?=".
            process=Process.Start(new ProcessStartInfo(detached,
                "/S /KEEP_APP_DATA --updated --keep-shortcuts "+
                (item.Hive==RegistryHive.LocalMachine?"/allusers":"/currentuser")+
                " _?="+item.Folder){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=temporary})
                ?? throw new IOException("The previous uninstaller did not start.");
            using var deadline=new CancellationTokenSource(TimeSpan.FromMinutes(3));
            // After three minutes this throws OperationCanceledException, and the uninstaller
            // process may still be running.
            await process.WaitForExitAsync(deadline.Token);
            if(process.ExitCode!=0)throw new IOException("The previous uninstaller failed with code "+process.ExitCode+".");
            // Batch helpers and directory listing can lag the uninstaller process.
            for(int i=0;i<60&&File.Exists(item.Executable);i++)await Task.Delay(500,deadline.Token);
        }
        finally
        {
            // A still-running process holds the copied exe open, so the temp copy and folder are
            // left in place then.
            if(process==null||process.HasExited)
            {
                if(File.Exists(detached))File.Delete(detached);
                // The temp folder is removed only when empty, so unexpected extra files keep it.
                if(!Directory.EnumerateFileSystemEntries(temporary).Any())Directory.Delete(temporary);
            }
            process?.Dispose();
        }
        if(File.Exists(item.Executable))throw new IOException("The old executable remains after uninstall: "+item.Executable);
        DeleteRegistration(item,ownerSid);
        if(File.Exists(item.Uninstaller))
        {
            // Re-check the boundary immediately before cleanup; anything a
            // directory junction pointed at must not be deleted.
            ClaudeMigration.AssertNotLinked(item.Uninstaller);
            File.Delete(item.Uninstaller);
        }
        // Only an empty folder is deleted; user files left inside keep it.
        if(Directory.Exists(item.Folder)&&!Directory.EnumerateFileSystemEntries(item.Folder).Any())
            Directory.Delete(item.Folder);
        var parent=Path.GetDirectoryName(item.Folder)!;
        // The shared parent folder is removed only when it has this exact name and is empty.
        if(Path.GetFileName(parent)=="AlraVio.org Claude Desktop"&&Directory.Exists(parent)&&
           !Directory.EnumerateFileSystemEntries(parent).Any())Directory.Delete(parent);
    }

    /// <summary>
    /// A key already removed by the uninstaller returns quietly. A key whose UninstallString or
    /// DisplayVersion differs from what Discover saw throws, leaving a replaced registration in
    /// place.
    /// </summary>
    static void DeleteRegistration(Installation item,string? ownerSid)
    {
        using var hive=OpenHive(item.Hive,item.View,ownerSid);
        var path=KeyPath(item,ownerSid);
        using(var existing=hive.OpenSubKey(path))
        {
            if(existing==null)return;
            if(existing.GetValue("UninstallString") as string!=item.Command||
               existing.GetValue("DisplayVersion") as string!=item.Version)
                throw new IOException("The old registration changed during cleanup.");
        }
        hive.DeleteSubKeyTree(path,false);
    }

    /// <summary>
    /// Only values whose data starts with a quoted path are considered; for example,
    /// "\"C:\old\app.exe\" --x" yields C:\old\app.exe. The path must pass ClaudeShortcuts.IsLegacy
    /// against roots and, when exactLegacyImages is given, appear in that set.
    /// </summary>
    internal static void MigrateStartup(RegistryHive hive,IEnumerable<string> roots,string? launcher,IReadOnlySet<string>? exactLegacyImages=null)
    {
        foreach(var view in new[]{RegistryView.Registry64,RegistryView.Registry32})
        using(var root=RegistryKey.OpenBaseKey(hive,view))
        using(var run=root.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run",true))
        {
            if(run==null)continue;
            foreach(var name in run.GetValueNames())
            {
                if(run.GetValue(name) is not string value)continue;
                var path=Regex.Match(value,"^\"([^\"]+)\"");
                if(!path.Success)continue;
                var target=path.Groups[1].Value;
                if(!ClaudeShortcuts.IsLegacy(target,roots))continue;
                if(exactLegacyImages!=null&&!exactLegacyImages.Contains(target))continue;
                // A null launcher deletes the entry; otherwise it is rewritten to start the
                // launcher with --background.
                if(launcher==null)run.DeleteValue(name,false);
                else run.SetValue(name,"\""+launcher+"\" --background");
            }
        }
    }

    public static async Task RemoveElevatedAsync(string ownerSid)
    {
        var principal=new WindowsPrincipal(WindowsIdentity.GetCurrent());
        if(!principal.IsInRole(WindowsBuiltInRole.Administrator))
            throw new UnauthorizedAccessException("Windows administrator approval is required.");
        // The SecurityIdentifier constructor throws on a malformed SID string before any registry
        // access.
        _=new SecurityIdentifier(ownerSid);
        var userRoot=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs","AlraVio.org Claude Desktop");
        // Only registrations needing elevation are handled here; per-user ones are left to
        // RetireAsync.
        var items=Discover(userRoot,ownerSid).Where(i=>i.NeedsElevation).ToArray();
        // Every target is checked before the first removal, so one unexpected location aborts the
        // whole batch.
        foreach(var item in items)
            if(!InProgramFiles(item.Folder))throw new IOException("This shared installation is outside Program Files and needs a reviewed uninstall.");
        // Some legacy builds registered twice. Uninstall the distinct folder
        // once after validating every matching boundary, then clear duplicates.
        foreach(var group in items.GroupBy(i=>i.Folder,StringComparer.OrdinalIgnoreCase))
        {
            await RemoveAsync(group.First(),ownerSid);
            foreach(var item in group.Skip(1))DeleteRegistration(item,ownerSid);
        }
        ClaudeShortcuts.RemoveCommonLegacyLinks(items.Select(i=>i.Folder).ToArray());
        MigrateStartup(RegistryHive.LocalMachine,items.Select(i=>i.Folder),null);
        // A final rescan must find no elevation-requiring registration left.
        if(Discover(ClaudeMigration.CanonicalRoot,ownerSid).Any(i=>i.NeedsElevation))
            throw new IOException("Old shared Claude Desktop registrations remain.");
    }

    /// Removes superseded versions left by prior releases. Shared Program
    /// Files installations need one administrator approval; per-user roots
    /// remove without a hidden elevated process.
    public static async Task<int> RetireAsync(string root,string selected,ISet<string> roots,Action<string> warn)
    {
        // Folders found here are added to the caller's roots, so the later startup and shortcut
        // repair also treat them as legacy.
        var legacy=Discover(root);
        foreach(var item in legacy)roots.Add(item.Folder);
        if(legacy.Any(i=>i.NeedsElevation))
        {
            // The helper is taken from the selected version's folder under root and must not be a
            // link.
            var helper=Path.Combine(root,"versions",selected,"resources","helper","AlraVio.Claude.Runtime.exe");
            ClaudeMigration.AssertNotLinked(helper);
            var start=new ProcessStartInfo(helper){UseShellExecute=true,Verb="runas",
                WorkingDirectory=Path.GetDirectoryName(helper)!};
            start.ArgumentList.Add("--retire-machine-legacy");
            // Pass the real account SID rather than relying on elevated TEMP or
            // %LocalAppData%, which may identify the administrator profile.
            start.ArgumentList.Add(WindowsIdentity.GetCurrent().User!.Value);
            using var process=Process.Start(start)?? throw new IOException("Windows administrator cleanup did not start.");
            await process.WaitForExitAsync();
            if(process.ExitCode!=0)
                throw new IOException("Administrator cleanup did not complete. Approve Windows permission and close the previous app before retrying.");
        }
        foreach(var group in Discover(root).GroupBy(i=>i.Folder,StringComparer.OrdinalIgnoreCase))
        {
            var first=group.First();
            // The elevated helper should have cleared these, so finding one now fails the update.
            if(first.NeedsElevation)throw new IOException("The old Program Files app remains. Update is incomplete.");
            await RemoveAsync(first);
            foreach(var duplicate in group.Skip(1))DeleteRegistration(duplicate,null);
        }
        // Also fails if any originally found executable still exists, even when its registration
        // is gone.
        if(Discover(root).Count!=0||legacy.Any(i=>File.Exists(i.Executable)))
            throw new IOException("A previous Claude Desktop remains installed. Update is incomplete.");
        var current=Path.Combine(root,"AlraVio.Claude.Launcher.exe");
        MigrateStartup(RegistryHive.CurrentUser,roots,current);
        ClaudeShortcuts.Repair(root,roots,warn);
        // Counts distinct folders; for example, two registrations of one folder count as 1.
        return legacy.Select(i=>i.Folder).Distinct(StringComparer.OrdinalIgnoreCase).Count();
    }
}
