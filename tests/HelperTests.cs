/*
 * Runs the runtime helper as a separate process for each case, passing a JSON request on standard
 * input and the operation as an argument, then checks exit codes, JSON answers and standard error
 * text. Call is the path for operations expected to succeed, while failure cases use Start
 * directly to read codes and messages. Some cases change shared files in the user profile or the
 * installed host folder and put them back in finally blocks, which relies on the tests running one
 * at a time.
 */
using System.Drawing;
using System.Text.Json.Nodes;
using System.Security.Principal;
using static AlraVio.Claude.Tests.Programs;

namespace AlraVio.Claude.Tests;

public class HelperTests
{
    /// <summary>
    /// A nonzero exit fails the test before any parsing, so callers can index the returned object
    /// directly; standard output must hold exactly one JSON object.
    /// </summary>
    static JsonObject Call(string operation, JsonObject request)
    {
        var result = Start(Helper, request.ToJsonString(), operation);
        Assert.Equal(0, result.Code);
        return JsonNode.Parse(result.Output)!.AsObject();
    }

    [Fact]
    public void Protected_storage_round_trips_and_preflight_counts_protected_files()
    {
        // Round trip: the base64 payload is protected, then the sealed result is unprotected, and
        // it must come back as the same base64 text.
        var payload = Convert.ToBase64String("""{"token":"secret"}"""u8.ToArray());
        var sealedPayload = (string)Call("protect", new() { ["payload"] = payload })["payload"]!;
        Assert.Equal(payload, (string?)Call("unprotect", new() { ["payload"] = sealedPayload })["payload"]);
        // The assertion expects a count of 1, so it assumes no other protected file already sits
        // in this profile folder; the file is removed in finally so a failed run leaves none
        // behind.
        var profile = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlraVio.org Claude Desktop")).FullName;
        File.WriteAllText(Path.Combine(profile, "session.secure.json"), new JsonObject { ["encrypted"] = true, ["payload"] = sealedPayload }.ToJsonString());
        try { Assert.Equal(1, (int)Call("preflight", new())["protectedFiles"]!); }
        finally { File.Delete(Path.Combine(profile, "session.secure.json")); }
    }

    [Fact]
    public void Image_resize_keeps_the_aspect_ratio()
    {
        // A 1000×500 source asked for width 400 must come back 400×200: the scale is 400/1000 =
        // 0.4, and 500 × 0.4 = 200.
        using var source = new Bitmap(1000, 500);
        using var png = new MemoryStream();
        source.Save(png, System.Drawing.Imaging.ImageFormat.Png);
        var answer = (string)Call("image.resize", new() { ["dataUrl"] = "data:image/png;base64," + Convert.ToBase64String(png.ToArray()), ["options"] = new JsonObject { ["width"] = 400 } })["dataUrl"]!;
        Assert.StartsWith("data:image/png;base64,", answer);
        // answer[22..] skips the 22 characters of the "data:image/png;base64," prefix checked just
        // above.
        using var resized = Image.FromStream(new MemoryStream(Convert.FromBase64String(answer[22..])));
        Assert.Equal((400, 200), (resized.Width, resized.Height));
    }

    [Fact]
    public void Rejects_unknown_operations_and_wrong_argument_counts()
    {
        // Exit code 1 marks an operation the helper does not know, and 2 a known operation given
        // the wrong arguments, such as an extra one or a value that is not a GUID.
        Assert.Equal(1, Start(Helper, "{}", "unknown").Code);
        Assert.Equal(2, Start(Helper, "{}", "protect", "extra").Code);
        Assert.Equal(2, Start(Helper, "", "--authorize-connection-sharing", "not-a-guid").Code);
        // Unlike the bad GUID, a malformed SID does not give 2; it fails with 1 and a cleanup
        // failure message on standard error.
        var malformed = Start(Helper, "", "--retire-machine-legacy", "S-bad");
        Assert.Equal(1, malformed.Code);
        Assert.StartsWith("Legacy administrator cleanup failed: ", malformed.Error);
    }

    [Fact]
    public void Authorizes_connection_sharing_for_an_administrator() =>
        Assert.Equal(0, Start(Helper, "", "--authorize-connection-sharing", Guid.NewGuid().ToString()).Code);

    [Fact]
    public void Prepares_a_launcher_update_when_no_launcher_of_the_root_runs() =>
        Assert.Equal(0, Start(Helper, "", "--prepare-launcher-update", Root).Code);

    [Fact]
    public void Restores_a_retired_host()
    {
        // Only the .retired folder remains, the state the restore repairs; finally moves it back
        // itself if the helper did not, so later tests still find versions\2.0.0.
        Directory.Move(HostFolder, HostFolder + ".retired");
        try { Assert.Equal(0, Start(Helper, "", "--restore-retired-host", Root, "2.0.0").Code); }
        finally { if (!Directory.Exists(HostFolder)) Directory.Move(HostFolder + ".retired", HostFolder); }
        // Checking the executable rather than the folder shows the folder's contents came back
        // with it.
        Assert.True(File.Exists(Path.Combine(HostFolder, "AlraVio.Claude.exe")));
    }

    [Fact]
    public void The_owner_handoff_stops_where_Wine_refuses_it()
    {
        // Requests use the current user's SID and session; the loop changes only the nonce or only
        // the session, so each refusal comes from one wrong value.
        var sid = WindowsIdentity.GetCurrent().User!.Value;
        var nonce = Guid.NewGuid().ToString("N");
        var session = System.Diagnostics.Process.GetCurrentProcess().SessionId.ToString();
        foreach (var (askedSession, askedNonce) in new[] { (session, "not-a-nonce"), (session + "7", nonce) })
        {
            var refused = Start(Helper, "", "--retire-machine-legacy", sid, askedSession, askedNonce);
            // Both wrong requests get the same message, so it does not reveal which value was
            // wrong.
            Assert.Equal((1, "Approved legacy cleanup failed: An approved Windows update is required."), (refused.Code, refused.Error));
        }
        // With matching session and nonce the request gets one step further and stops at the
        // handoff authority check; the repair step then refuses because this process is not the
        // original ordinary user.
        var approved = Start(Helper, "", "--retire-machine-legacy", sid, session, nonce);
        Assert.Equal((1, "Approved legacy cleanup failed: The shortcut handoff authority is not protected."), (approved.Code, approved.Error));
        var repair = Start(Helper, "", "--repair-owner-handoff", nonce);
        Assert.Equal((1, "Original-owner shortcut repair failed: Shortcut repair must run as the original ordinary Windows user."), (repair.Code, repair.Error));
    }
}
