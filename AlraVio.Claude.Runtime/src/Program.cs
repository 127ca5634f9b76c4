/*
 * Dispatches the process's command-line modes and returns an exit code: 0 for success, 1 when the
 * chosen operation throws, and 2 for unrecognized or malformed arguments. Maintenance modes are
 * picked by flag and argument count. Any other single argument names an operation whose JSON
 * request comes from standard input and whose JSON result goes to standard output.
 */
using System.Globalization;
using System.Text.Json.Nodes;

internal class Program
{
    static async Task<int> Main(string[] args)
    {
        // The same flag also appears with two arguments below, so argument count decides which
        // cleanup runs. The third argument must be an invariant-culture integer, and a parse
        // failure is reported as a cleanup failure.
        if (args.Length == 4 && args[0] == "--retire-machine-legacy")
        {
            try
            {
                await AlraVio.Claude.OwnerShortcutHandoff.RetireAsync(
                    args[1],
                    int.Parse(args[2], CultureInfo.InvariantCulture),
                    args[3]);
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.Write("Approved legacy cleanup failed: " + ex.Message);
                return 1;
            }
        }
        if (args.Length == 2 && args[0] == "--repair-owner-handoff")
        {
            try
            {
                AlraVio.Claude.OwnerShortcutHandoff.Consume(args[1]);
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.Write("Original-owner shortcut repair failed: " + ex.Message);
                return 1;
            }
        }
        if (args.Length == 2 && args[0] == "--retire-machine-legacy")
        {
            try
            {
                await AlraVio.Claude.LegacyInstallations.RemoveElevatedAsync(args[1]);
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.Write("Legacy administrator cleanup failed: " + ex.Message);
                return 1;
            }
        }
        if (args.Length == 2 && args[0] == "--prepare-launcher-update")
        {
            try
            {
                await AlraVio.Claude.ClaudeMigration.PrepareLauncherUpdateAsync(args[1]);
                return 0;
            }
            catch
            {
                Console.Error.Write("The previous owned launcher must finish before updating.");
                return 1;
            }
        }
        if (args.Length == 3 && args[0] == "--restore-retired-host")
        {
            try
            {
                await AlraVio.Claude.ClaudeMigration.RestoreRetiredHostAsync(args[1], args[2]);
                return 0;
            }
            catch
            {
                Console.Error.Write("The previous native host could not yet be restored.");
                return 1;
            }
        }
        if (args.Length == 2 && args[0] == "--authorize-connection-sharing")
        {
            // Only the hyphenated 36-character GUID form is accepted, and anything else returns 2
            // without checking roles.
            if (!Guid.TryParseExact(args[1], "D", out _)) return 2;
            var principal = new System.Security.Principal.WindowsPrincipal(
                System.Security.Principal.WindowsIdentity.GetCurrent());
            // The exit code reports whether the current Windows token holds the Administrator
            // role.
            return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator) ? 0 : 1;
        }
        // Anything other than a single argument at this point is a usage error.
        if (args.Length != 1) return 2;
        try
        {
            var request = Console.In.ReadToEnd();
            // The limit is checked after the whole input is read, and it counts UTF-16 characters.
            if (request.Length > 64 * 1024 * 1024) return 2;
            var operation = args[0];
            // A JSON null request becomes an empty object, while a non-object or invalid request
            // throws and returns 1.
            var input = JsonNode.Parse(request)?.AsObject() ?? new JsonObject();
            var output = NativeOperations.Handle(operation, input);
            Console.Out.Write(output.ToJsonString());
            return 0;
        }
        catch
        {
            Console.Error.Write("The protected Windows operation could not complete.");
            return 1;
        }
    }
}
