// Stand-in for the installed app, versions\<version>\AlraVio.Claude.exe: a host program outside this
// code. It records the arguments it was started with, one JSON array a line in host-starts.txt beside
// itself, and exits 0.
using System.Text.Json;

File.AppendAllText(Path.Combine(Path.GetDirectoryName(Environment.ProcessPath)!, "host-starts.txt"),
    JsonSerializer.Serialize(args) + Environment.NewLine);
