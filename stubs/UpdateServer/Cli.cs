// Stand-in for the CDN mirrors and the site's feed API: the command line.
namespace TalleDex.Stubs.UpdateServer;

public static class Cli
{
    private const string Usage = """
        UpdateServer keygen DIR
        UpdateServer publish --game DIR --version V --seq N --key PRIVATE.pem --out ROOT
                             [--launcher FILE --launcher-version V] [--min-launcher V] [--notice TEXT] [--maintenance]
        UpdateServer serve ROOT PORT
        """;

    public static int Run(string[] args)
    {
        try
        {
            switch (args.FirstOrDefault())
            {
                case "keygen" when args.Length == 2:
                    Publisher.KeyGen(args[1]);
                    Console.WriteLine($"wrote {Path.Combine(args[1], "private.pem")} and public.pem");
                    return 0;
                case "publish":
                    var o = Options(args.Skip(1).ToArray());
                    string? Opt(string k) => o.GetValueOrDefault(k);
                    string Need(string k) => Opt(k) ?? throw new ArgumentException("missing --" + k);
                    var release = new Release(Need("game"), Need("version"), long.Parse(Need("seq")))
                    {
                        Launcher = Opt("launcher"),
                        LauncherVersion = Opt("launcher-version") ?? (Opt("launcher") is null ? null : throw new ArgumentException("missing --launcher-version")),
                        MinLauncher = Opt("min-launcher"),
                        Notice = Opt("notice"),
                        Maintenance = o.ContainsKey("maintenance"),
                    };
                    var ptr = Publisher.Publish(release, File.ReadAllText(Need("key")), Need("out"));
                    Console.WriteLine($"published game {ptr.GameLinux!.Version} at seq {ptr.Seq} into {Need("out")}");
                    return 0;
                case "serve" when args.Length == 3:
                    using (var server = Server.Start(args[1], int.Parse(args[2])))
                    {
                        Console.WriteLine($"serving {Path.GetFullPath(args[1])} at {server.Url}  (Ctrl+C stops)");
                        server.WaitForShutdown();
                    }
                    return 0;
            }
        }
        catch (Exception e) when (e is ArgumentException or FormatException or IOException)
        {
            Console.Error.WriteLine(e.Message);
            return 2;
        }
        Console.Error.WriteLine(Usage);
        return 2;
    }

    /// <summary>--name value pairs; a flag with no value maps to "".</summary>
    private static Dictionary<string, string> Options(string[] a)
    {
        var d = new Dictionary<string, string>();
        for (var i = 0; i < a.Length; i++)
        {
            if (!a[i].StartsWith("--")) throw new ArgumentException("unexpected " + a[i]);
            var hasValue = i + 1 < a.Length && !a[i + 1].StartsWith("--");
            d[a[i][2..]] = hasValue ? a[++i] : "";
        }
        return d;
    }
}
