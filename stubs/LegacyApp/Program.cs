// Stand-in for the old v1 app and its uninstaller, outside programs; its own file name chooses which.
// Its version resource names the product and version 1, as the old app's does. Named Uninstall*.exe it
// is the uninstaller: "/S ... _?=<folder>" removes the old app's executable from that folder, the
// folder being the rest of the command line. Under any other name it is the old app and exits at once.
using System.Diagnostics;

var self = Environment.ProcessPath!;
if (!Path.GetFileName(self).StartsWith("Uninstall", StringComparison.OrdinalIgnoreCase)) return 0;
var line = Environment.CommandLine;
var at = line.IndexOf("_?=", StringComparison.Ordinal);
if (at < 0) return 2;
File.Delete(Path.Combine(line[(at + 3)..].TrimEnd(), FileVersionInfo.GetVersionInfo(self).ProductName + ".exe"));
return 0;
