using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace AlraVio.Claude;

/// Finds links to the old v1 executables through WScript.Shell.
public static class ClaudeShortcuts
{
    static string[] Links(params Environment.SpecialFolder[] folders)=>
        folders.Select(Environment.GetFolderPath).Where(Directory.Exists)
            .SelectMany(f=>Directory.EnumerateFiles(f,"*.lnk",SearchOption.AllDirectories)).ToArray();

    /// An old link or startup value targets an old executable that sits directly in one of the roots.
    internal static bool IsLegacy(string target,IEnumerable<string> roots)=>
        roots.Any(r=>string.Equals(r,Path.GetDirectoryName(target),StringComparison.OrdinalIgnoreCase))&&
        Regex.IsMatch(Path.GetFileName(target),"^Claude Desktop Windows v1\\.\\d+\\.\\d+(?:-alpha\\.\\d+)?\\.exe$");

    /// <summary>
    /// Points the current user's old Desktop and Start Menu links at the launcher in root. A link
    /// that cannot be read or saved is passed to warn and the others go on. Returns how many were
    /// repaired.
    /// </summary>
    public static int Repair(string root,IEnumerable<string> roots,Action<string> warn,IReadOnlySet<string>? exactLegacyImages=null)
    {
        var repaired=0;
        dynamic shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")??throw new PlatformNotSupportedException())!;
        try
        {
            foreach(var file in Links(Environment.SpecialFolder.DesktopDirectory,Environment.SpecialFolder.Programs))
            {
                dynamic? link=null;
                try
                {
                    link=shell.CreateShortcut(file);
                    string target=link.TargetPath;
                    if(!IsLegacy(target,roots)||exactLegacyImages!=null&&!exactLegacyImages.Contains(target))continue;
                    link.TargetPath=Path.Combine(root,"AlraVio.Claude.Launcher.exe");
                    link.WorkingDirectory=root;
                    link.Save();
                    repaired++;
                }
                catch(Exception exception){warn("A shortcut could not be repaired: "+file+" ("+exception.Message+")");}
                finally{if(link!=null)Marshal.FinalReleaseComObject(link);}
            }
        }
        finally{Marshal.FinalReleaseComObject(shell);}
        return repaired;
    }

    /// <summary>
    /// Deletes the all-users Desktop and Start Menu links to old executables in folders. Each user
    /// repairs their own links, so shared ones are removed rather than repointed; a link whose
    /// target cannot be read is left in place.
    /// </summary>
    public static void RemoveCommonLegacyLinks(string[] folders)
    {
        dynamic shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")??throw new PlatformNotSupportedException())!;
        try
        {
            foreach(var file in Links(Environment.SpecialFolder.CommonDesktopDirectory,Environment.SpecialFolder.CommonPrograms))
            {
                dynamic? link=null;
                string target;
                try{link=shell.CreateShortcut(file);target=link.TargetPath;}
                catch{continue;}
                finally{if(link!=null)Marshal.FinalReleaseComObject(link);}
                if(IsLegacy(target,folders))File.Delete(file);
            }
        }
        finally{Marshal.FinalReleaseComObject(shell);}
    }
}
