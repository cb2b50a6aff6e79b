/*
 * Reads the two GraphQL endpoint URLs from environment variables and lets the --identity and --biz
 * arguments override them. Any other argument is taken as a screen to open before the interactive
 * shell starts on the console.
 */
using Talletro.Client;
using Talletro.Identity.Example;

string? screen = null;
var identity = Environment.GetEnvironmentVariable("TALLETRO_IDENTITY_URL");
var biz = Environment.GetEnvironmentVariable("TALLETRO_BIZ_URL");
for (var i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        // The index is advanced past the value. ElementAtOrDefault gives null when the flag comes
        // last, and that null then fails the check below.
        case "--identity": identity = args.ElementAtOrDefault(++i); break;
        case "--biz": biz = args.ElementAtOrDefault(++i); break;
        // When several non-flag arguments are given, the last one wins.
        default: screen = args[i]; break;
    }
}
if (string.IsNullOrEmpty(identity) || string.IsNullOrEmpty(biz))
{
    Console.Error.WriteLine("usage: Example [SCREEN] --identity URL --biz URL (or TALLETRO_IDENTITY_URL, TALLETRO_BIZ_URL)");
    return 1;
}

// The keys "identity" and "biz" are the names that clients pass to CreateGraphQLClient. The one
// HttpClient is handed to every client the factory builds.
var factory = new GraphQLClientFactory(new Dictionary<string, Uri> { ["identity"] = new(identity), ["biz"] = new(biz) }, new HttpClient());
var shell = new Shell(Shell.CreateServices(factory, Console.In, Console.Out), Console.In, Console.Out);
if (screen != null)
    shell.Execute("open " + screen);
shell.Run();
return 0;
