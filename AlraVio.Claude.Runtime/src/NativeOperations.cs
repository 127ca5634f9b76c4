/*
 * Serves named local requests from JSON, on Windows only: encrypting and decrypting payloads,
 * checking the app's saved secure files, resizing data-URL images to PNG, and reading or writing
 * shortcut files. Protect and the "v10" branch of Unprotect share one 32-byte AES-GCM key.
 * LegacyKey keeps that key DPAPI-wrapped in the profile's "Local State" file, guarded by a
 * per-user mutex. Protect creates the key on first use; Unprotect only reads it, so decrypting
 * before any key exists throws.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

public static class NativeOperations
{
    /// <summary>
    /// Dispatches on the operation name; any name not listed throws ArgumentException.
    /// </summary>
    public static JsonObject Handle(string operation, JsonObject request)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        switch (operation)
        {
            case "protect":
            {
                var plain = Convert.FromBase64String((string)request["payload"]!);
                try
                {
                    byte[] key = LegacyKey(true);
                    // Each call draws a fresh 12-byte nonce, and the output is laid out as prefix
                    // (3) + nonce (12) + ciphertext + tag (16), which is the layout Unprotect
                    // slices. For example, 20 plain bytes give a 51-byte blob.
                    try { var nonce = RandomNumberGenerator.GetBytes(12); var cipher = new byte[plain.Length]; var tag = new byte[16]; using var aes = new AesGcm(key, 16); aes.Encrypt(nonce, plain, cipher, tag); return new JsonObject { ["payload"] = Convert.ToBase64String("v10"u8.ToArray().Concat(nonce).Concat(cipher).Concat(tag).ToArray()) }; } finally { CryptographicOperations.ZeroMemory(key); }
                } finally { CryptographicOperations.ZeroMemory(plain); }
            }
            case "unprotect":
            {
                var plain = Unprotect(Convert.FromBase64String((string)request["payload"]!));
                try { return new JsonObject { ["payload"] = Convert.ToBase64String(plain) }; } finally { CryptographicOperations.ZeroMemory(plain); }
            }
            case "preflight":
            {
                int protectedFiles = 0;
                // Files missing or not marked encrypted are skipped. A file that fails to decrypt
                // or parse throws out of preflight instead of being counted.
                foreach (string name in new[] { "session", "workspace", "device", "model-catalogue" })
                {
                    string file = Path.Combine(Profile, name + ".secure.json");
                    if (File.Exists(file))
                    {
                        var safe = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
                        if (safe["encrypted"]?.GetValue<bool>() == true)
                        {
                            byte[] plain = Unprotect(Convert.FromBase64String((string)safe["payload"]!));
                            // A file counts only if its decrypted bytes parse as JSON; the parsed
                            // document is thrown away.
                            try { using var _ = JsonDocument.Parse(plain); protectedFiles++; } finally { CryptographicOperations.ZeroMemory(plain); }
                        }
                    }
                }
                return new JsonObject { ["ok"] = true, ["protectedFiles"] = protectedFiles };
            }
            case "image.resize":
            {
                var data = (string)request["dataUrl"]!;
                if (!data.StartsWith("data:image/", StringComparison.Ordinal) || data.Length > 50_000_000) throw new InvalidDataException();
                using var stream = new MemoryStream(Convert.FromBase64String(data[(data.IndexOf(',') + 1)..]));
                using var source = Image.FromStream(stream);
                var options = request["options"]!.AsObject();
                // Width defaults to the source width and is clamped to 1–4096, so an
                // 8000-pixel-wide source gives 4096.
                int width = Math.Clamp(options["width"]?.GetValue<int>() ?? source.Width, 1, 4096);
                // With no height given, the aspect ratio is kept. For example, 800×600 at width
                // 400 gives 300, and 8000×2000 clamped to 4096 wide gives 1024.
                int height = Math.Clamp(options["height"]?.GetValue<int>() ?? Math.Max(1, (int)(source.Height * (double)width / source.Width)), 1, 4096);
                using var bitmap = new Bitmap(width, height);
                using (var graphics = Graphics.FromImage(bitmap)) { graphics.InterpolationMode = InterpolationMode.HighQualityBicubic; graphics.DrawImage(source, 0, 0, width, height); }
                // Output is always PNG, whatever the input format.
                using var output = new MemoryStream(); bitmap.Save(output, ImageFormat.Png);
                return new JsonObject { ["dataUrl"] = "data:image/png;base64," + Convert.ToBase64String(output.ToArray()) };
            }
            case "shortcut.write":
            {
                string path = Path.GetFullPath((string)request["file"]!);
                if (Path.GetExtension(path) != ".lnk") throw new InvalidDataException();
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell") ?? throw new PlatformNotSupportedException())!;
                dynamic link = shell.CreateShortcut(path);
                // Missing options fall back to empty strings, the user profile folder and a fixed
                // description. The finally block releases both COM objects even when Save throws.
                try { var options = request["options"]!.AsObject(); Directory.CreateDirectory(Path.GetDirectoryName(path)!); link.TargetPath = (string)options["target"] ?? ""; link.Arguments = (string)options["args"] ?? ""; link.WorkingDirectory = (string)options["cwd"] ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile); link.IconLocation = (string)options["icon"] ?? ""; link.Description = (string)options["description"] ?? "AlraVio.org Claude Desktop"; link.Save(); return new JsonObject { ["ok"] = true }; } finally { Marshal.FinalReleaseComObject(link); Marshal.FinalReleaseComObject(shell); }
            }
            case "shortcut.read":
            {
                string path = Path.GetFullPath((string)request["file"]!);
                if (Path.GetExtension(path) != ".lnk") throw new InvalidDataException();
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell") ?? throw new PlatformNotSupportedException())!;
                dynamic link = shell.CreateShortcut(path);
                try { return new JsonObject { ["target"] = (string)link.TargetPath, ["args"] = (string)link.Arguments, ["icon"] = (string)link.IconLocation }; } finally { Marshal.FinalReleaseComObject(link); Marshal.FinalReleaseComObject(shell); }
            }
            default:
                throw new ArgumentException("Unsupported local operation");
        }
    }
    /// <summary>
    /// Rebuilt on every access from the roaming AppData folder.
    /// </summary>
    private static string Profile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlraVio.org Claude Desktop");
    /// <summary>
    /// Returns a fresh key array that the caller must zero. With create false, a missing key throws
    /// instead of being generated.
    /// </summary>
    private static byte[] LegacyKey(bool create)
    {
        string sid = System.Security.Principal.WindowsIdentity.GetCurrent().User!.Value;
        // The mutex is named with the user's SID, so concurrent key creation is serialized per
        // user. A wait longer than 10 seconds raises IOException.
        using var gate = new Mutex(false, @"Local\AlraVio.Claude.CryptoKey." + sid);
        if (!gate.WaitOne(TimeSpan.FromSeconds(10))) throw new IOException("Protected storage is busy.");
        try
        {
            string file = Path.Combine(Profile, "Local State");
            var state = File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file))!.AsObject() : new JsonObject();
            string? encoded = state["os_crypt"]?["encrypted_key"]?.GetValue<string>();
            if (encoded != null)
            {
                var raw = Convert.FromBase64String(encoded);
                // The stored value must start with the 5-byte "DPAPI" prefix, which is stripped
                // before DPAPI unwraps the key.
                if (!raw.AsSpan().StartsWith("DPAPI"u8)) throw new CryptographicException();
                return ProtectedData.Unprotect(raw[5..], null, DataProtectionScope.CurrentUser);
            }
            if (!create) throw new CryptographicException();
            byte[] key = RandomNumberGenerator.GetBytes(32);
            var osCrypt = state["os_crypt"] as JsonObject ?? new JsonObject();
            // A newly created os_crypt object has no parent yet and must be attached; an existing
            // one is already in the tree.
            if (osCrypt.Parent == null) state["os_crypt"] = osCrypt;
            osCrypt["encrypted_key"] = Convert.ToBase64String("DPAPI"u8.ToArray().Concat(ProtectedData.Protect(key, null, DataProtectionScope.CurrentUser)).ToArray());
            Directory.CreateDirectory(Profile);
            // Writing to a side file and then moving it over "Local State" avoids leaving a
            // half-written state file in place.
            string temp = file + ".native-next";
            File.WriteAllText(temp, state.ToJsonString());
            File.Move(temp, file, true);
            return key;
        }
        finally { gate.ReleaseMutex(); }
    }
    private static byte[] Unprotect(byte[] cipher)
    {
        // A blob is sorted by its prefix: "MDP2" is stripped and unwrapped with DPAPI, blobs with
        // no known prefix go to DPAPI whole, and only "v10" uses the AES key.
        if (cipher.AsSpan().StartsWith("MDP2"u8)) return ProtectedData.Unprotect(cipher[4..], null, DataProtectionScope.CurrentUser);
        if (!cipher.AsSpan().StartsWith("v10"u8)) return ProtectedData.Unprotect(cipher, null, DataProtectionScope.CurrentUser);
        // The minimum of 31 bytes is prefix 3 + nonce 12 + tag 16, which allows an empty
        // ciphertext.
        if (cipher.Length < 31) throw new CryptographicException();
        byte[] key = LegacyKey(false);
        try
        {
            var plain = new byte[cipher.Length - 31];
            using var aes = new AesGcm(key, 16);
            // The ciphertext sits between byte 15 and the last 16 bytes. For a 100-byte blob that
            // is bytes 15–83, giving 69 plain bytes. A wrong tag throws.
            aes.Decrypt(cipher.AsSpan(3, 12), cipher.AsSpan(15, cipher.Length - 31), cipher.AsSpan(^16), plain);
            return plain;
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }
}
