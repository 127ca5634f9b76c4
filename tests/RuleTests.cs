/*
 * Calls rule functions in-process without starting any program: receipt validation for the owner
 * handoff, which registry access rules count as an untrusted write, ValidatedLegacyFolder and
 * AssertNotLinked. Each test pairs accepted input with refused variants that mostly change one
 * value, so a refusal points to a single rule.
 */
using System.Security.AccessControl;
using static AlraVio.Claude.OwnerShortcutHandoff;
using static AlraVio.Claude.Tests.Programs;

namespace AlraVio.Claude.Tests;

public class RuleTests
{
    [Fact]
    public void A_handoff_receipt_is_valid_only_for_its_owner_session_and_time()
    {
        // The receipt is checked with the same nonce, SID, session 1, version and time it was
        // built with; both images share one folder, so Validate returns that folder once.
        var now = DateTimeOffset.UtcNow;
        var nonce = Guid.NewGuid().ToString("N");
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "AlraVio.org Claude Desktop", Product);
        var image = new Image(Path.Combine(folder, Product + ".exe"), Product, new string('a', 64));
        var receipt = new Receipt(nonce, "S-1-5-21-1", 1, "2.0.0", now, "retired",
            [image, new Image(Path.Combine(folder, "Claude Desktop Windows v1.2.4.exe"), "Claude Desktop Windows v1.2.4", new string('b', 64))]);
        Assert.Equal([folder], Validate(receipt, nonce, "S-1-5-21-1", 1, "2.0.0", now));
        // Refused: created 31 minutes earlier or 2 minutes later, another owner SID, session 2,
        // state "prepared" instead of "retired", an executable path with a ".." segment even
        // though it leads back to the same folder, and one under C:\Apps.
        foreach (var refused in new[] {
            receipt with { Created = now.AddMinutes(-31) }, receipt with { Created = now.AddMinutes(2) },
            receipt with { OwnerSid = "S-1-5-21-2" }, receipt with { Session = 2 }, receipt with { State = "prepared" },
            receipt with { Images = [image with { Executable = Path.Combine(folder, "..", Product, Product + ".exe") }] },
            receipt with { Images = [image with { Executable = Path.Combine(@"C:\Apps", Product, Product + ".exe") }] } })
            Assert.Throws<IOException>(() => Validate(refused, nonce, "S-1-5-21-1", 1, "2.0.0", now));
    }

    [Fact]
    public void Only_an_effective_write_right_for_a_non_administrator_is_untrusted()
    {
        // The Users group (S-1-5-32-545) with SetValue counts only when the rule applies to the
        // key itself; InheritOnly reaches only children, Administrators (S-1-5-32-544) are not
        // counted, and ReadKey grants no write.
        Assert.False(AllowsUntrustedWrite("S-1-5-32-545", RegistryRights.SetValue, AccessControlType.Allow, PropagationFlags.InheritOnly));
        Assert.True(AllowsUntrustedWrite("S-1-5-32-545", RegistryRights.SetValue, AccessControlType.Allow, PropagationFlags.None));
        Assert.False(AllowsUntrustedWrite("S-1-5-32-544", RegistryRights.SetValue, AccessControlType.Allow, PropagationFlags.None));
        Assert.False(AllowsUntrustedWrite("S-1-5-32-545", RegistryRights.ReadKey, AccessControlType.Allow, PropagationFlags.None));
    }

    [Fact]
    public void A_legacy_uninstaller_is_trusted_only_in_its_own_folder()
    {
        var uninstaller = Path.Combine(Root, Product, "Uninstall " + Product + ".exe");
        // Accepted: a quoted uninstaller in Root\Product followed by /currentuser, with a
        // DisplayName whose trailing version matches 1.2.3.
        Assert.Equal(Path.Combine(Root, Product), ClaudeMigration.ValidatedLegacyFolder($"\"{uninstaller}\" /currentuser", Product + " 1.2.3", "1.2.3", Root, false));
        var shared = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "AlraVio.org Claude Desktop", Product, "Uninstall " + Product + ".exe");
        // Refused: an unquoted command, a trailing product version of 1.2.4, a path with a "."
        // segment that GetFullPath would change, an uninstaller whose folder is Root\versions
        // itself, and the Program Files copy while allowProgramFiles is false.
        foreach (var (command, product) in new[] {
            (uninstaller, Product), ($"\"{uninstaller}\"", Product + " 1.2.4"),
            ($"\"{Path.Combine(Path.GetDirectoryName(Root)!, ".", "AlraVio.org Claude Desktop", Product, "Uninstall " + Product + ".exe")}\"", Product),
            ($"\"{Path.Combine(Root, "versions", "Uninstall " + Product + ".exe")}\"", Product), ($"\"{shared}\"", Product) })
            Assert.Throws<IOException>(() => ClaudeMigration.ValidatedLegacyFolder(command, product, "1.2.3", Root, false));
    }

    [Fact]
    public void A_linked_path_is_refused_and_a_missing_one_passes()
    {
        // A path under a missing folder passes because absent parts are skipped, while a real
        // folder below a linked one is refused because the walk checks every ancestor.
        ClaudeMigration.AssertNotLinked(Path.Combine(Path.GetTempPath(), "missing", "file"));
        // test.sh links C:\linked to C:\windows.
        Assert.Throws<IOException>(() => ClaudeMigration.AssertNotLinked(@"C:\linked\system32"));
    }
}
