/*
 * Runs the installed launcher under Root as a separate process and checks what it leaves behind:
 * host starts logged in host-starts.txt, launch records, registry entries and folders. Tests that
 * lay out a v1 installation with InstallLegacy remove it in finally with RemoveLegacy, and tests
 * that change current.json or a link restore them, because all tests share one installed layout at
 * version 2.0.0. A fresh GUID token in the arguments lets HostStarted and HostStarts tell this
 * test's start apart from earlier ones in the shared log.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using static AlraVio.Claude.Tests.Programs;

namespace AlraVio.Claude.Tests;

public class LauncherTests
{
    [Fact]
    public void Starts_the_installed_host_with_its_arguments()
    {
        // The argument with a space checks that each argument reaches the host as one element,
        // since the logged JSON array is compared whole.
        string[] args = ["--open", Guid.NewGuid().ToString(), "two words"];
        Assert.Equal(0, Start(Launcher, "", args).Code);
        Assert.True(HostStarted(args));
    }

    [Fact]
    public void A_copy_elsewhere_forwards_to_the_installed_launcher()
    {
        // The copy sits in a fresh temporary folder outside Root; the token showing up in the
        // installed host's log proves the copy handed the start on to the launcher in Root.
        var copy = Path.Combine(Directory.CreateTempSubdirectory().FullName, "AlraVio.Claude.Launcher.exe");
        File.Copy(Launcher, copy);
        var token = Guid.NewGuid().ToString();
        Assert.Equal(0, Start(copy, "", token).Code);
        Assert.True(HostStarted(token));
    }

    [Fact]
    public void Records_the_launch_for_an_update_receipt()
    {
        // The record is read from the per-user updates folder as launch-<id>.json, and the id is
        // new on each run, so an older record cannot satisfy the test.
        var updates = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlraVio.org", "ClaudeDesktop", "updates")).FullName;
        var id = Guid.NewGuid().ToString("N");
        Assert.Equal(0, Start(Launcher, "", "--update-receipt", id).Code);
        var launch = JsonDocument.Parse(File.ReadAllText(Path.Combine(updates, $"launch-{id}.json"))).RootElement;
        Assert.Equal("2.0.0", launch.GetProperty("version").GetString());
        // pid and startTicks are only required to be positive, while path must name the host
        // executable of version 2.0.0.
        Assert.True(launch.GetProperty("pid").GetInt32() > 0 && launch.GetProperty("startTicks").GetInt64() > 0);
        Assert.Equal(Path.Combine(HostFolder, "AlraVio.Claude.exe"), launch.GetProperty("path").GetString());
    }

    [Fact]
    public void A_version_pointer_that_is_not_three_numbers_fails_with_the_dialog()
    {
        var current = Path.Combine(Root, "current.json");
        var token = Guid.NewGuid().ToString();
        // "2.0" has two parts, so the launcher must exit with 1 and the token must never reach the
        // host; finally writes back "2.0.0" for the other tests.
        File.WriteAllText(current, """{"version":"2.0"}""");
        try
        {
            Assert.Equal(1, Start(Launcher, "", token).Code);
            Assert.DoesNotContain(token, HostStarts);
        }
        finally { File.WriteAllText(current, """{"version":"2.0.0"}"""); }
    }

    [Fact]
    public void Restores_a_retired_host_before_starting_it()
    {
        // No finally moves the folder back here: the launcher's own restore has to put
        // versions\2.0.0 in place, and the last assertion checks that no .retired folder remains.
        Directory.Move(HostFolder, HostFolder + ".retired");
        var token = Guid.NewGuid().ToString();
        Assert.Equal(0, Start(Launcher, "", token).Code);
        Assert.True(HostStarted(token));
        Assert.False(Directory.Exists(HostFolder + ".retired"));
    }

    [Fact]
    public void Retires_a_per_user_v1_installation()
    {
        // The old install goes directly under Root, whose folder name is "AlraVio.org Claude
        // Desktop", so ValidatedLegacyFolder accepts it for a per-user registration.
        var folder = Path.Combine(Root, Product);
        InstallLegacy(Registry.CurrentUser, folder, "ClaudeV1");
        try
        {
            var token = Guid.NewGuid().ToString();
            // --migrate-only retires the old install without starting the host, so the token must
            // be absent from the log, and an empty standard error shows no warning was raised.
            var result = Start(Launcher, "", "--migrate-only", token);
            Assert.Equal((0, ""), (result.Code, result.Error));
            Assert.Null(Registry.CurrentUser.OpenSubKey(Uninstall + "ClaudeV1"));
            Assert.False(Directory.Exists(folder));
            using var run = Registry.CurrentUser.OpenSubKey(Run)!;
            // The per-user Run value keeps its name but now starts the launcher with --background,
            // whereas the machine-wide case below expects the value removed.
            Assert.Equal($"\"{Launcher}\" --background", run.GetValue("ClaudeV1"));
            Assert.DoesNotContain(token, HostStarts);
        }
        finally { RemoveLegacy(Registry.CurrentUser, folder, "ClaudeV1"); }
    }

    [Fact]
    public void Retires_a_machine_wide_v1_installation_through_the_elevated_helper()
    {
        // The whole shared parent in Program Files is expected to be gone afterwards, not just the
        // product folder inside it.
        var parent = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "AlraVio.org Claude Desktop");
        InstallLegacy(Registry.LocalMachine, Path.Combine(parent, Product), "ClaudeV1Shared");
        try
        {
            var token = Guid.NewGuid().ToString();
            // A normal start is used, not --migrate-only, so the host must still start after the
            // machine-wide cleanup.
            Assert.Equal(0, Start(Launcher, "", token).Code);
            Assert.Null(Registry.LocalMachine.OpenSubKey(Uninstall + "ClaudeV1Shared"));
            Assert.False(Directory.Exists(parent));
            using var run = Registry.LocalMachine.OpenSubKey(Run)!;
            Assert.Null(run.GetValue("ClaudeV1Shared"));
            Assert.True(HostStarted(token));
        }
        finally { RemoveLegacy(Registry.LocalMachine, Path.Combine(parent, Product), "ClaudeV1Shared"); }
    }

    /// <summary>
    /// Three refusals: a folder under C:\Old, outside the allowed parent; an uninstaller named for
    /// v1.2.4 while DisplayName says v1.2.3, which fails the file-name check; and a valid
    /// registration whose uninstaller file is then deleted.
    /// </summary>
    [Theory]
    [InlineData(@"C:\Old\" + Product, "Uninstall " + Product + ".exe")]
    [InlineData(null, "Uninstall Claude Desktop Windows v1.2.4.exe")]
    [InlineData(null, "Uninstall " + Product + ".exe", true)]
    public void Refuses_an_untrusted_or_incomplete_registration(string? folder, string uninstaller, bool missing = false)
    {
        folder ??= Path.Combine(Root, Product);
        InstallLegacy(Registry.CurrentUser, folder, "ClaudeV1Refused", uninstaller);
        if (missing) File.Delete(Path.Combine(folder, uninstaller));
        try
        {
            // Each case must fail with 1 and leave both the registration and the old executable
            // untouched.
            Assert.Equal(1, Start(Launcher, "", "--migrate-only").Code);
            Assert.NotNull(Registry.CurrentUser.OpenSubKey(Uninstall + "ClaudeV1Refused"));
            Assert.True(File.Exists(Path.Combine(folder, Product + ".exe")));
        }
        finally { RemoveLegacy(Registry.CurrentUser, folder, "ClaudeV1Refused"); }
    }

    [Fact]
    public void An_unreadable_link_is_a_warning_not_a_failure()
    {
        // The helper's shortcut.write creates the link to an old executable under Root\Product; no
        // old installation is laid out in this test.
        var link = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Claude Desktop.lnk");
        var target = Path.Combine(Root, Product, Product + ".exe");
        // Wine's WScript.Shell refuses an empty icon location: the link names one.
        var request = new JsonObject { ["file"] = link, ["options"] = new JsonObject { ["target"] = target, ["icon"] = target + ",0" } };
        try
        {
            Assert.Equal(0, Start(Helper, request.ToJsonString(), "shortcut.write").Code);
            Assert.True(File.Exists(link));
            // The run must still exit 0, with the link's path named on standard error.
            var result = Start(Launcher, "", "--migrate-only");
            Assert.Equal(0, result.Code);
            Assert.Contains(link, result.Error);
        }
        finally { File.Delete(link); }
    }
}
