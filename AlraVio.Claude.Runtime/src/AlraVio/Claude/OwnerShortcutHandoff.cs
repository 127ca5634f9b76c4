/*
 * Hands an approved shortcut repair from an elevated process to the ordinary Windows user who owns
 * a legacy install. RetireAsync runs as an administrator in the session it is given. It finds that
 * user's legacy installations under Program Files, hashes each executable and records them in a
 * nonce-named receipt under an HKLM key that only Administrators and SYSTEM may write. It marks
 * the receipt "prepared", removes the elevated installs, then marks it "retired". Consume runs
 * later as that user without administrator rights: it checks the receipt against its own SID,
 * session, assembly version and a 30-minute window, repairs shortcuts and startup entries, and
 * writes a per-user file that blocks reuse of the nonce. Every registry key passes VerifyAuthority
 * before its values are read or written.
 */
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using static AlraVio.Claude.ClaudeMigration;

namespace AlraVio.Claude;

/// <summary>Authenticates one observed legacy Windows session and hands current shortcut repair to that exact user.</summary>
public static class OwnerShortcutHandoff
{
    /// <summary>
    /// Parent key, opened in the 64-bit HKLM view; each receipt is a subkey named by its nonce.
    /// </summary>
    const string Authority = @"Software\AlraVio.org\ClaudeDesktop\InstallerHandoffs";
    /// <summary>
    /// Well-known SIDs for the builtin Administrators group and LocalSystem.
    /// </summary>
    const string Administrators = "S-1-5-32-544";
    const string System = "S-1-5-18";
    /// <summary>
    /// Compared with the string Length of the stored and serialized receipt JSON, so the limit
    /// counts characters.
    /// </summary>
    const int MaxBytes = 128 * 1024;
    /// <summary>
    /// Caps both the installations found by RetireAsync and the images a receipt may carry.
    /// </summary>
    const int MaxRecords = 64;
    /// <summary>
    /// Caps the number of receipt subkeys under the authority key.
    /// </summary>
    const int MaxReceipts = 256;

    /// <summary>
    /// Three version components, for example "2.1.0" from 2.1.0.0. Validate demands an exact match,
    /// so both processes must run the same assembly version.
    /// </summary>
    internal static string Version => typeof(OwnerShortcutHandoff).Assembly.GetName().Version!.ToString(3);
    /// <summary>
    /// Format "N" is 32 hex digits with no hyphens. It also filters which subkey names are treated
    /// as receipts.
    /// </summary>
    internal static bool ValidNonce(string? value) => Guid.TryParseExact(value, "N", out _);
    internal static bool TrustedWriter(string sid) => sid is Administrators or System;

    /// <summary>
    /// Builds a protected ACL that drops inherited rules, is owned by Administrators and gives
    /// Administrators and SYSTEM full control down the subtree. One reader gets ExecuteKey only:
    /// builtin Users (S-1-5-32-545) on the authority key, or just the receipt's owner when ownerSid
    /// is passed.
    /// </summary>
    static RegistrySecurity Security(string? ownerSid = null)
    {
        var security = new RegistrySecurity();
        security.SetAccessRuleProtection(true, false);
        security.SetOwner(new SecurityIdentifier(Administrators));
        foreach (var sid in new[] { Administrators, System })
            security.AddAccessRule(new RegistryAccessRule(new SecurityIdentifier(sid), RegistryRights.FullControl, InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
        var reader = new SecurityIdentifier(ownerSid ?? "S-1-5-32-545");
        // Registry handles are capabilities. Never grant write, parent-creation, recursive deletion, or ownership
        // changes to a local account: those could replace the authenticated nonce before it is retired.
        security.AddAccessRule(new RegistryAccessRule(reader, RegistryRights.ExecuteKey,
            InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
        return security;
    }

    /// <summary>
    /// True only for Allow rules that act on the key itself and grant any write-like right to an
    /// SID other than Administrators or SYSTEM. Users with ExecuteKey gives false; Users with
    /// SetValue gives true. Deny and InheritOnly rules are ignored, and each child key is checked
    /// on its own.
    /// </summary>
    internal static bool AllowsUntrustedWrite(string sid, RegistryRights rights, AccessControlType type, PropagationFlags propagation) =>
        type == AccessControlType.Allow && (propagation & PropagationFlags.InheritOnly) == 0 && !TrustedWriter(sid)
        && (rights & (RegistryRights.SetValue | RegistryRights.CreateSubKey | RegistryRights.Delete
        | RegistryRights.ChangePermissions | RegistryRights.TakeOwnership)) != 0;

    /// <summary>
    /// Reads the owner and both explicit and inherited rules. The owner must be Administrators or
    /// SYSTEM, and no rule may allow an untrusted writer. Both trusted SIDs need an Allow rule with
    /// every FullControl bit, and inheritance must be disabled, or the key is rejected.
    /// </summary>
    static void VerifyAuthority(RegistryKey key)
    {
        var acl = key.GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner);
        if (acl.GetOwner(typeof(SecurityIdentifier))?.Value is not { } owner || !TrustedWriter(owner))
            throw new IOException("The shortcut handoff authority owner is invalid.");
        var ownerFull = false;
        var systemFull = false;
        foreach (RegistryAccessRule rule in acl.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            var sid = rule.IdentityReference.Value;
            if (AllowsUntrustedWrite(sid, rule.RegistryRights, rule.AccessControlType, rule.PropagationFlags))
                throw new IOException("The shortcut handoff authority permits an untrusted writer.");
            if (rule.AccessControlType == AccessControlType.Allow && (rule.RegistryRights & RegistryRights.FullControl) == RegistryRights.FullControl)
            {
                ownerFull |= sid == Administrators;
                systemFull |= sid == System;
            }
        }
        if (!ownerFull || !systemFull || !acl.AreAccessRulesProtected)
            throw new IOException("The shortcut handoff authority is not protected.");
    }

    /// <summary>
    /// With create set, the key is opened for full control; a missing key is created, reopened and
    /// given the protected ACL. An existing key keeps its ACL and must pass VerifyAuthority like a
    /// new one. On failure the handle is disposed, so callers only receive a verified key.
    /// </summary>
    static RegistryKey OpenAuthority(bool create)
    {
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        var key = root.OpenSubKey(Authority, create ? RegistryKeyPermissionCheck.ReadWriteSubTree : RegistryKeyPermissionCheck.ReadSubTree,
            create ? RegistryRights.FullControl : RegistryRights.ReadKey);
        if (key is null && create)
        {
            using (var created = root.CreateSubKey(Authority, true))
                if (created is null)
                    throw new IOException("The shortcut handoff authority could not be created.");
            key = root.OpenSubKey(Authority, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl)
                ?? throw new IOException("The shortcut handoff authority could not be secured.");
            key.SetAccessControl(Security());
        }
        if (key is null)
            throw new IOException("The approved shortcut handoff is unavailable.");
        try { VerifyAuthority(key); return key; }
        catch { key.Dispose(); throw; }
    }

    /// <summary>
    /// The SecurityIdentifier constructor rejects a malformed SID string before it is used in a
    /// registry path. ProfileImagePath such as %SystemDrive%\Users\name expands to C:\Users\name. A
    /// missing value becomes "" and fails the drive-letter check.
    /// </summary>
    static string RootForOwner(string sid)
    {
        _ = new SecurityIdentifier(sid);
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var profile = root.OpenSubKey($@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\{sid}");
        var profilePath = Environment.ExpandEnvironmentVariables(profile?.GetValue("ProfileImagePath") as string ?? "");
        if (!Regex.IsMatch(profilePath, @"^[A-Za-z]:\\") || !Path.IsPathFullyQualified(profilePath))
            throw new IOException("The original Windows profile is invalid.");
        // Per-user install folder, for example C:\Users\name\AppData\Local\Programs\AlraVio.org
        // Claude Desktop.
        var path = Path.Combine(profilePath, "AppData", "Local", "Programs", "AlraVio.org Claude Desktop");
        AssertNotLinked(path);
        return path;
    }

    internal sealed record Image(string Executable, string Product, string Sha256);
    internal sealed record Receipt(string Nonce, string OwnerSid, int Session, string Version, DateTimeOffset Created, string State, Image[] Images);

    /// <summary>
    /// Accepts only a "retired" receipt matching every identity field, created no later than one
    /// minute ahead and no earlier than 30 minutes before now. At 12:00 that is 11:30 to 12:01. A
    /// receipt left "prepared" is refused. Returns the distinct folders of the images,
    /// case-insensitive; with no images it returns an empty array.
    /// </summary>
    internal static string[] Validate(Receipt value, string nonce, string sid, int session, string version, DateTimeOffset now)
    {
        if (!ValidNonce(nonce) || value.Nonce != nonce || value.OwnerSid != sid || value.Session != session || session <= 0
            || value.Version != version || value.State != "retired" || value.Created > now.AddMinutes(1) || value.Created < now.AddMinutes(-30) || value.Images is null || value.Images.Length > MaxRecords)
            throw new IOException("The shortcut handoff is stale or belongs to another update.");
        var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var image in value.Images)
        {
            var exe = image.Executable;
            // Path checks: a drive-letter start, no colon after index 1, and already in full
            // normalized form. The product is "Claude Desktop Windows v1.4.2" for a file named
            // "Claude Desktop Windows v1.4.2.exe". The hash is 64 lowercase hex digits, and the
            // folder must lie in Program Files.
            if (string.IsNullOrWhiteSpace(exe) || !Regex.IsMatch(exe, @"^[A-Za-z]:\\")
                || exe.IndexOf(':', 2) >= 0 || !exe.Equals(Path.GetFullPath(exe), StringComparison.OrdinalIgnoreCase)
                || !Regex.IsMatch(image.Product ?? "", @"^Claude Desktop Windows v1\.\d+\.\d+(?:-alpha\.\d+)?$")
                || Path.GetFileName(exe) != image.Product + ".exe"
                || !Regex.IsMatch(image.Sha256 ?? "", "^[a-f0-9]{64}$")
                || !LegacyInstallations.InProgramFiles(Path.GetDirectoryName(exe)))
                throw new IOException("The shortcut handoff contains an unverified product path.");
            AssertNotLinked(exe);
            roots.Add(Path.GetDirectoryName(exe)!);
        }
        return roots.ToArray();
    }

    public static async Task RetireAsync(string sid, int session, string nonce)
    {
        // Needs an administrator token, a positive session equal to this process's session, and a
        // well-formed nonce.
        if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator) || session != Process.GetCurrentProcess().SessionId || session <= 0 || !ValidNonce(nonce))
            throw new UnauthorizedAccessException("An approved Windows update is required.");
        // Keeps only installations that need elevation, one per executable path compared
        // case-insensitively, the first one found winning.
        var installations = LegacyInstallations.Discover(RootForOwner(sid), sid).Where(i => i.NeedsElevation)
            .GroupBy(i => i.Executable, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToArray();
        if (installations.Length > MaxRecords)
            throw new IOException("Too many old app registrations were found.");
        var images = new List<Image>();
        foreach (var installation in installations)
        {
            LegacyInstallations.Validate(installation);
            if (!LegacyInstallations.InProgramFiles(installation.Folder))
                throw new IOException("A shared old app is outside Program Files.");
            using var stream = File.OpenRead(installation.Executable);
            // Hash stored as lowercase hex so it matches the pattern that Validate enforces.
            images.Add(new Image(installation.Executable, installation.Name, Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant()));
        }
        using var authority = OpenAuthority(true);
        var names = authority.GetSubKeyNames();
        // Fails before pruning if the count already exceeds the cap; the later check covers the
        // count after pruning.
        if (names.Length > MaxReceipts)
            throw new IOException("The shortcut handoff audit limit has been reached.");
        // Audit keys are global records. A key name is only a correlation identifier, never authority.
        // Discard only expired receipts before reusing that identifier; never replace or merge records.
        foreach (var keyName in names.Where(ValidNonce))
            using (var existing = authority.OpenSubKey(keyName))
            {
                if (existing is null)
                    continue;
                // A receipt key whose ACL fails verification aborts the whole call, not just that
                // entry.
                VerifyAuthority(existing);
                // Missing, oversized or unparsable receipts are kept, never pruned.
                if (existing.GetValue("Receipt") is not string current || current.Length > MaxBytes)
                    continue;
                try
                {
                    // A null result compares as false, so only a parsed receipt older than two
                    // days is deleted.
                    if (JsonSerializer.Deserialize<Receipt>(current)?.Created < DateTimeOffset.UtcNow.AddDays(-2))
                        authority.DeleteSubKeyTree(keyName);
                }
                catch (JsonException)
                {
                }
            }
        // After pruning, 256 existing receipts still block a new one.
        if (authority.SubKeyCount >= MaxReceipts)
            throw new IOException("The shortcut handoff audit limit has been reached.");
        using (var previous = authority.OpenSubKey(nonce))
            if (previous is not null)
                throw new IOException("This shortcut handoff nonce has already been used.");
        using (var created = authority.CreateSubKey(nonce, true))
            if (created is null)
                throw new IOException("The shortcut handoff could not be recorded.");
        using var key = authority.OpenSubKey(nonce, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl)
            ?? throw new IOException("The shortcut handoff could not be secured.");
        // Replaces the inherited ACL so that only the owning user may read this receipt, then
        // verifies it before writing.
        key.SetAccessControl(Security(sid));
        VerifyAuthority(key);
        // The "prepared" state is written and flushed before removal, so a record exists even if
        // RemoveElevatedAsync fails. The with-expression keeps Created, so the 30-minute window
        // counts from before removal.
        var receipt = new Receipt(nonce, sid, session, Version, DateTimeOffset.UtcNow, "prepared", images.ToArray());
        var json = JsonSerializer.Serialize(receipt);
        if (json.Length > MaxBytes)
            throw new IOException("The shortcut handoff is too large.");
        key.SetValue("Receipt", json, RegistryValueKind.String);
        key.Flush();
        await LegacyInstallations.RemoveElevatedAsync(sid);
        key.SetValue("Receipt", JsonSerializer.Serialize(receipt with { State = "retired" }), RegistryValueKind.String);
        key.Flush();
    }

    public static void Consume(string nonce)
    {
        // Consume must see the same SID and session that RetireAsync recorded.
        using var identity = WindowsIdentity.GetCurrent();
        var sid = identity.User!.Value;
        var session = Process.GetCurrentProcess().SessionId;
        // Rejects a token in the Administrators role, so the repair runs in the ordinary user's
        // context.
        if (new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator) || !ValidNonce(nonce))
            throw new IOException("Shortcut repair must run as the original ordinary Windows user.");
        var folder = RootForOwner(sid);
        // CanonicalRoot comes from ClaudeMigration; the profile-derived folder must equal it.
        if (!folder.Equals(CanonicalRoot, StringComparison.OrdinalIgnoreCase))
            throw new IOException("The original Windows profile does not match this update.");
        // Opens read-only; this user holds only ExecuteKey on the authority and receipt keys.
        using var authority = OpenAuthority(false);
        using var key = authority.OpenSubKey(nonce) ?? throw new IOException("The approved shortcut handoff is missing.");
        VerifyAuthority(key);
        if (key.GetValue("Receipt") is not string json || json.Length > MaxBytes)
            throw new IOException("The shortcut handoff record is invalid.");
        var receipt = JsonSerializer.Deserialize<Receipt>(json) ?? throw new IOException("The shortcut handoff record is invalid.");
        var roots = Validate(receipt, nonce, sid, session, Version, DateTimeOffset.UtcNow);
        var updates = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlraVio.org", "ClaudeDesktop", "updates");
        AssertNotLinked(updates); Directory.CreateDirectory(updates);
        // This per-user file marks the nonce as used; if it exists, a second Consume is refused.
        var receiptPath = Path.Combine(updates, $"owner-shortcut-handoff-{nonce}.json");
        AssertNotLinked(receiptPath);
        if (File.Exists(receiptPath))
            throw new IOException("This shortcut handoff was already consumed.");
        var warnings = new List<string>();
        var legacyImages = receipt.Images.Select(image => image.Executable).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Repair reports problems through warnings.Add, and its return value is recorded as
        // StaleLinksRepaired.
        var linksRepaired = ClaudeShortcuts.Repair(folder, roots, warnings.Add, legacyImages);
        LegacyInstallations.MigrateStartup(RegistryHive.CurrentUser, roots,
            Path.Combine(folder, "AlraVio.Claude.Launcher.exe"), legacyImages);
        // The check follows MigrateStartup but comes before the marker file, so a failed run
        // leaves the nonce usable again within the receipt's time window.
        if (warnings.Count != 0)
            throw new IOException("An owned app shortcut could not be safely repaired.");
        // CreateNew fails if the marker appeared after the earlier check. WriteThrough together
        // with Flush(true) pushes the record to disk before returning.
        using var stream = new FileStream(receiptPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough);
        JsonSerializer.Serialize(stream, new { Nonce = nonce, OwnerSid = sid, Session = session, Version, State = "owner_links_repaired", ReceiptObserved = receipt.Images.Length, StaleLinksRepaired = linksRepaired, Consumed = DateTimeOffset.UtcNow });
        stream.Flush(true);
    }
}
