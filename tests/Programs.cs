using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Win32;

[assembly: Xunit.v3.Parallelization(Mode = Xunit.Sdk.ParallelMode.None)]

namespace AlraVio.Claude.Tests;

/// The programs as stubs/install.sh laid them out in this Wine prefix, and as build.sh published them.
static class Programs
{
    public static readonly string Out = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));
    public static readonly string Root = ClaudeMigration.CanonicalRoot;
    public static readonly string Launcher = Path.Combine(Root, "AlraVio.Claude.Launcher.exe");
    public static readonly string HostFolder = Path.Combine(Root, "versions", "2.0.0");
    public static readonly string Helper = Path.Combine(Out, "AlraVio.Claude.Runtime", "AlraVio.Claude.Runtime.exe");
    public const string Product = "Claude Desktop Windows v1.2.3";
    public const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
    public const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";

    [DllImport("user32.dll")]
    static extern nint GetDesktopWindow();

    /// Wine starts its desktop process for the first program that needs one, and that process keeps the
    /// program's standard handles open. Started here, it holds none of the pipes that Start reads.
    [ModuleInitializer]
    internal static void StartDesktop() => GetDesktopWindow();

    public static (int Code, string Output, string Error) Start(string program, string input, params string[] args)
    {
        var start = new ProcessStartInfo(program) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(TimeSpan.FromMinutes(3))) { process.Kill(true); throw new TimeoutException(program); }
        return (process.ExitCode, output.Result, error.Result);
    }

    static readonly string HostLog = Path.Combine(HostFolder, "host-starts.txt");
    public static string HostStarts => File.Exists(HostLog) ? File.ReadAllText(HostLog) : "";

    /// Waits up to a minute for the host stand-in to record a start with exactly these arguments.
    public static bool HostStarted(params string[] args)
    {
        var line = System.Text.Json.JsonSerializer.Serialize(args);
        for (var wait = Stopwatch.StartNew(); wait.Elapsed < TimeSpan.FromMinutes(1); Thread.Sleep(250))
            if (HostStarts.Contains(line)) return true;
        return false;
    }

    /// Lays out an old v1 installation in folder, as its installer did, registered under hive.
    public static void InstallLegacy(RegistryKey hive, string folder, string entry, string uninstaller = "Uninstall " + Product + ".exe")
    {
        Directory.CreateDirectory(folder);
        var standIn = Path.Combine(Out, "LegacyApp", "LegacyApp.exe");
        File.Copy(standIn, Path.Combine(folder, Product + ".exe"), true);
        File.Copy(standIn, Path.Combine(folder, "Uninstall " + Product + ".exe"), true);
        using var key = hive.CreateSubKey(Uninstall + entry);
        key.SetValue("DisplayName", Product);
        key.SetValue("DisplayVersion", "1.2.3");
        key.SetValue("UninstallString", $"\"{Path.Combine(folder, uninstaller)}\" {(hive == Registry.LocalMachine ? "/allusers" : "/currentuser")}");
        using var run = hive.CreateSubKey(Run);
        run.SetValue(entry, $"\"{Path.Combine(folder, Product + ".exe")}\"");
    }

    public static void RemoveLegacy(RegistryKey hive, string folder, string entry)
    {
        hive.DeleteSubKeyTree(Uninstall + entry, false);
        using (var run = hive.CreateSubKey(Run)) run.DeleteValue(entry, false);
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }
}
