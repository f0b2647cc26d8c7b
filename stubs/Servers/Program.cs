// Stand-in for the game's backend web API (sign-in, player data, shop, billing, matches): plain in-memory replacement.
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;

namespace Servers
{
    public static class Program
    {
        /// "gameserver --port N ..." runs one game server alone; anything else runs the backend (--urls, default http://127.0.0.1:5080).
        public static int Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "gameserver") return GameServer.RunAlone(args[1..]);
            WebApplication app = Backend.Build(args);
            if (app.Configuration["urls"] == null) app.Urls.Add("http://127.0.0.1:5080");
            app.Start();
            Console.WriteLine("Backend: " + string.Join(", ", app.Urls));
            app.WaitForShutdown();
            return 0;
        }
    }
}
