/*
 * Starts the installed desktop host from a canonical install root. A launcher running from any
 * other path passes its arguments to the root copy and exits. Only the root copy reads
 * current.json, runs migration when the pointer matches its own version, and starts
 * versions/<version>/AlraVio.Claude.exe. When a valid receipt is given, it also records the
 * started process in a launch file. Any failure shows a message and sets exit code 1.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AlraVio.Claude;

internal class Program
{
    static async Task Main(string[] args)
    {
        try
        {
            string root = ClaudeMigration.CanonicalRoot;
            ClaudeMigration.AssertNotLinked(root);
            string selfLauncher = Path.Combine(root, "AlraVio.Claude.Launcher.exe");
            ClaudeMigration.AssertNotLinked(selfLauncher);
            // Case is ignored because Windows paths compare that way; the rest of Main then runs
            // only in the root copy.
            if (!string.Equals(Environment.ProcessPath, selfLauncher, StringComparison.OrdinalIgnoreCase))
            {
                var handoff = new ProcessStartInfo(selfLauncher) { UseShellExecute = false, WorkingDirectory = root };
                foreach (string arg in args) handoff.ArgumentList.Add(arg);
                if (Process.Start(handoff) == null) throw new IOException("The current launcher could not start.");
                return;
            }

            string currentPath = Path.Combine(root, "current.json");
            using JsonDocument json = JsonDocument.Parse(File.ReadAllText(currentPath));
            string version = json.RootElement.GetProperty("version").GetString() ?? "";
            // Only three dot-separated numbers pass, such as "1.4.2", so the value cannot add
            // separators or ".." to the versions path.
            if (!Regex.IsMatch(version, @"^\d+\.\d+\.\d+$")) throw new InvalidDataException("The installed version pointer is invalid.");

            if (version == typeof(ClaudeMigration).Assembly.GetName().Version!.ToString(3)) await ClaudeMigration.RunAsync(root, version);
            if (args.Contains("--migrate-only")) return;

            string folder = Path.Combine(root, "versions", version);
            await ClaudeMigration.RestoreRetiredHostAsync(root, version);
            if (new DirectoryInfo(folder).Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new InvalidDataException("The application folder must not be a link.");
            string host = Path.Combine(folder, "AlraVio.Claude.exe");
            var start = new ProcessStartInfo(host) { UseShellExecute = false, WorkingDirectory = folder };
            foreach (string arg in args) start.ArgumentList.Add(arg);
            using Process process = Process.Start(start) ?? throw new IOException("The Claude Desktop could not start.");
            int receiptIndex = Array.IndexOf(args, "--update-receipt");
            // The receipt must be 32 hex digits in Guid "N" format, which keeps path characters
            // out of the file name.
            if (receiptIndex >= 0 && receiptIndex + 1 < args.Length && Guid.TryParseExact(args[receiptIndex + 1], "N", out _))
            {
                string updates = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlraVio.org", "ClaudeDesktop", "updates");
                ClaudeMigration.AssertNotLinked(updates);
                if (!Directory.Exists(updates)) throw new IOException("The protected update directory is unavailable.");
                string handoffPath = Path.Combine(updates, "launch-" + args[receiptIndex + 1] + ".json");
                ClaudeMigration.AssertNotLinked(handoffPath);
                try
                {
                    byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(new { receipt = args[receiptIndex + 1], version, pid = process.Id, startTicks = process.StartTime.ToUniversalTime().Ticks, path = host });
                    // CreateNew fails if the file already exists, so each receipt is written at
                    // most once; Flush(true) pushes the bytes to disk.
                    await using var output = new FileStream(handoffPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough | FileOptions.Asynchronous);
                    await output.WriteAsync(bytes);
                    await output.FlushAsync();
                    output.Flush(true);
                }
                catch (InvalidOperationException) when (process.HasExited) { }
                catch (Win32Exception) when (process.HasExited) { }
            }
        }
        catch (Exception exception)
        {
            // The title line differs when --migrate-only was passed, and the exception text
            // follows it.
            Native.MessageBox(IntPtr.Zero, (args.Contains("--migrate-only") ? "The Claude Desktop update could not finish.\n\n" : "The Claude Desktop could not start.\n\n") + exception.Message, "AlraVio.org Claude Desktop", 0x10);
            Environment.ExitCode = 1;
        }
    }
}
