using System.Diagnostics;
using System.Text.RegularExpressions;

namespace AlraVio.Claude;

public static class ClaudeMigration
{
    public static string CanonicalRoot=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs","AlraVio.org Claude Desktop");

    /// <summary>
    /// Throws when the path or any folder above it is a reparse point (symlink or junction). Parts
    /// that do not exist yet pass, so a path can be checked before it is created.
    /// </summary>
    public static void AssertNotLinked(string path)
    {
        for(var current=Path.GetFullPath(path);current!=null;current=Path.GetDirectoryName(current))
            if((File.Exists(current)||Directory.Exists(current))&&File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("A Claude Desktop path must not be a link: "+current);
    }

    /// Retires the old v1 installations; warnings are reported and do not stop the launch.
    public static Task RunAsync(string root,string version)=>
        LegacyInstallations.RetireAsync(root,version,new HashSet<string>(StringComparer.OrdinalIgnoreCase),
            warning=>Console.Error.WriteLine(warning));

    /// <summary>
    /// Returns the folder of the uninstaller that a legacy registration names, for example
    /// "C:\…\AlraVio.org Claude Desktop\Claude Desktop Windows v1.2.3" for
    /// "\"C:\…\Uninstall Claude Desktop Windows v1.2.3.exe\" /currentuser".
    /// </summary>
    public static string ValidatedLegacyFolder(string command,string product,string version,string root,bool allowProgramFiles)
    {
        var quoted=Regex.Match(command,"^\"([^\"]+)\"(?: .*)?$");
        var name=Regex.Match(product,"^(Claude Desktop Windows v1\\.\\d+\\.\\d+(?:-alpha\\.\\d+)?)(?: (.+))?$");
        var path=quoted.Groups[1].Value;
        if(!quoted.Success||!name.Success||name.Groups[2].Success&&name.Groups[2].Value!=version||
           Path.GetFileName(path)!="Uninstall "+name.Groups[1].Value+".exe"||
           !Regex.IsMatch(path,"^[A-Za-z]:\\\\")||path.IndexOf(':',2)>=0||
           !path.Equals(Path.GetFullPath(path),StringComparison.OrdinalIgnoreCase))
            throw new IOException("The uninstall registration of "+product+" cannot be trusted.");
        var folder=Path.GetDirectoryName(path)!;
        var current=Path.GetFullPath(root).TrimEnd('\\');
        var versions=Path.Combine(current,"versions");
        // Only a folder directly in a shared "AlraVio.org Claude Desktop" parent qualifies, and
        // never the current install or one of its versions.
        if(Path.GetFileName(Path.GetDirectoryName(folder))!="AlraVio.org Claude Desktop"||
           folder.Equals(current,StringComparison.OrdinalIgnoreCase)||
           folder.Equals(versions,StringComparison.OrdinalIgnoreCase)||
           folder.StartsWith(versions+"\\",StringComparison.OrdinalIgnoreCase)||
           !allowProgramFiles&&LegacyInstallations.InProgramFiles(folder))
            throw new IOException("The uninstaller of "+product+" lies outside the allowed folders.");
        AssertNotLinked(folder);
        return folder;
    }

    /// Waits until no launcher of this root is running: every 500 ms for up to 30 seconds.
    public static async Task PrepareLauncherUpdateAsync(string root)
    {
        var launcher=Path.GetFullPath(Path.Combine(root,"AlraVio.Claude.Launcher.exe"));
        var wait=Stopwatch.StartNew();
        while(Running(launcher))
        {
            if(wait.Elapsed>=TimeSpan.FromSeconds(30))throw new IOException("The previous launcher is still running.");
            await Task.Delay(500);
        }
    }

    static bool Running(string image)
    {
        foreach(var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(image)))
        using(process)
        {
            // A process whose module cannot be read is treated as still running.
            try{if(string.Equals(process.MainModule?.FileName,image,StringComparison.OrdinalIgnoreCase))return true;}
            catch{return true;}
        }
        return false;
    }

    /// <summary>
    /// Moves root\versions\&lt;version&gt;.retired back to root\versions\&lt;version&gt; when an
    /// update left only the retired folder. A move that fails while a file is in use is retried
    /// every half second for up to 30 seconds.
    /// </summary>
    public static async Task RestoreRetiredHostAsync(string root,string version)
    {
        var folder=Path.Combine(root,"versions",version);
        var retired=folder+".retired";
        if(Directory.Exists(folder)||!Directory.Exists(retired))return;
        AssertNotLinked(folder);
        AssertNotLinked(retired);
        var wait=Stopwatch.StartNew();
        while(true)
        {
            try{Directory.Move(retired,folder);return;}
            catch(IOException) when(wait.Elapsed<TimeSpan.FromSeconds(30))
            {
                await Task.Delay(500);
            }
        }
    }
}
