// Stand-in for the CDN mirrors and the site's feed API of the TalleDex launcher.
// keygen, publish and serve a channel exactly as the launcher reads it, on 127.0.0.1 only.
using TalleDex.Stubs.UpdateServer;

return Cli.Run(args);
