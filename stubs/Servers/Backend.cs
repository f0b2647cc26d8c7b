// Stand-in for the game's backend web API (sign-in, player data, shop, billing, matches): plain in-memory replacement.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Servers;

public sealed class SkinData { public string Helmet { get; set; } public string Face { get; set; } public string Body { get; set; } public string Legs { get; set; } public string Platform { get; set; } }
public record SignInRequest(ulong SteamId, string Name);
public record PurchaseRequest(Guid ShopItemId);
public record CreateMatchRequest(string MapName, int MaxPlayers, byte WeaponSet, int MatchDurationMinutes, bool FriendlyFire, int BotCount);
public record TeamRequest(byte Team);
public record BotTeamRequest(int BotIndex, byte Team);

public static class Program
{
    // "gameserver --port N ...": one game server alone; else the backend (--urls, default http://127.0.0.1:5080).
    public static int Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "gameserver") return GameServer.RunAlone(args[1..]);
        var app = Backend.Build(args);
        if (app.Configuration["urls"] == null) app.Urls.Add("http://127.0.0.1:5080");
        app.Start();
        Console.WriteLine("Backend: " + string.Join(", ", app.Urls));
        app.WaitForShutdown();
        return 0;
    }
}

public static class Backend
{
    public const int StartBalance = 5000, CoinsPerOrder = 500;
    const string DefaultSkin = "Hellmet";
    static readonly (Guid Id, string SkinName, int Price)[] Offers =
    {
        (new Guid("5a1e0000-0000-0000-0000-000000000001"), "Prototype", 500),
        (new Guid("5a1e0000-0000-0000-0000-000000000002"), "Goldhelm", 9000),
    };
    static readonly ConcurrentDictionary<Guid, Order> Orders = new();

    sealed class Player
    {
        public ulong SteamId; public string Name; public int Balance = StartBalance; public int WonGames;
        public HashSet<string> OwnedSkins = new() { DefaultSkin };
        public SkinData Skin = new() { Helmet = DefaultSkin, Face = DefaultSkin, Body = DefaultSkin, Legs = DefaultSkin, Platform = DefaultSkin };
    }
    sealed class Order { public Player Player; public bool Paid, Completed; }
    sealed class Match
    {
        public Guid Id; public ulong Host; public CreateMatchRequest Settings; public List<ulong> Members = new();
        public Dictionary<ulong, byte> Teams = new(); public byte[] BotTeams; public string State = "Pending", FailureReason, Ip, JoinTicket; public int? Port; public GameServer Server;
    }

    // Test-only: the player's payment for this order went through. False for an unknown order.
    public static bool MarkOrderPaidForTest(Guid orderId)
    {
        if (!Orders.TryGetValue(orderId, out Order order)) return false;
        lock (order.Player) return order.Paid = true;
    }

    static Player Me(HttpContext context) => (Player)context.Items["player"];
    static IResult Refuse(int status, string message) => Results.Text(message, statusCode: status);

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var gate = new object();
        var (players, tokens, matches) = (new Dictionary<ulong, Player>(), new Dictionary<string, Player>(), new Dictionary<Guid, Match>());
        app.Lifetime.ApplicationStopping.Register(() => { lock (gate) foreach (Match match in matches.Values) match.Server?.Dispose(); });

        // Every route but sign-in needs "Authorization: Bearer <token>" from a sign-in, else 401.
        app.Use(async (context, next) =>
        {
            if (context.Request.Path != "/auth/steam")
            {
                var header = context.Request.Headers.Authorization.ToString();
                Player player = null;
                lock (gate) if (header.StartsWith("Bearer ")) tokens.TryGetValue(header[7..], out player);
                if (player == null) { context.Response.StatusCode = 401; return; }
                context.Items["player"] = player;
            }
            await next(context);
        });

        app.MapPost("/auth/steam", (SignInRequest request) =>
        {
            if (request.SteamId == 0) return Refuse(400, "Steam-ID fehlt.");
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            lock (gate)
            {
                if (!players.TryGetValue(request.SteamId, out Player player)) players[request.SteamId] = player = new Player { SteamId = request.SteamId };
                player.Name = string.IsNullOrEmpty(request.Name) ? "Spieler " + request.SteamId : request.Name;
                tokens[token] = player;
            }
            return Results.Ok(new { token });
        });
        app.MapGet("/auth/profile", (HttpContext context) => Results.Ok(new { subject = Me(context).SteamId.ToString(), roles = new[] { "User" } }));

        app.MapGet("/player/init", (HttpContext context) =>
        {
            var player = Me(context);
            lock (player) return Results.Ok(new
            {
                wonGames = player.WonGames, playerName = player.Name, availableSkins = player.OwnedSkins.ToList(), currentSkin = player.Skin,
                balance = player.Balance, availableMaps = new[] { new { name = "Prototype", displayName = "Prototype" } }
            });
        });
        app.MapPost("/player/skin", (HttpContext context, SkinData skin) =>
        {
            var player = Me(context);
            lock (player)
            {
                string[] parts = new[] { skin.Helmet, skin.Face, skin.Body, skin.Legs, skin.Platform }.Select(part => string.IsNullOrWhiteSpace(part) ? DefaultSkin : part).ToArray();
                string missing = parts.FirstOrDefault(part => !player.OwnedSkins.Contains(part));
                if (missing != null) return Refuse(409, $"Der Skin {missing} gehoert dir nicht.");
                player.Skin = new SkinData { Helmet = parts[0], Face = parts[1], Body = parts[2], Legs = parts[3], Platform = parts[4] };
                return Results.Ok(player.Skin);
            }
        });

        app.MapGet("/shop/offer", (HttpContext context) =>
        {
            var player = Me(context);
            lock (player) return Results.Ok(new
            {
                balance = player.Balance,
                items = Offers.Select(offer => new { id = offer.Id, skinName = offer.SkinName, price = offer.Price, owned = player.OwnedSkins.Contains(offer.SkinName), availableTo = (DateTime?)null }).ToList()
            });
        });
        app.MapPost("/shop/purchase", (HttpContext context, PurchaseRequest request) =>
        {
            var player = Me(context);
            var offer = Offers.FirstOrDefault(entry => entry.Id == request.ShopItemId);
            if (offer.SkinName == null) return Refuse(404, "Dieses Angebot gibt es nicht mehr.");
            lock (player)
            {
                if (!player.OwnedSkins.Contains(offer.SkinName))
                {
                    if (player.Balance < offer.Price) return Refuse(409, "Dafuer reicht dein Guthaben nicht.");
                    player.Balance -= offer.Price;
                    player.OwnedSkins.Add(offer.SkinName);
                }
                return Results.Ok(new { balance = player.Balance, skinName = offer.SkinName });
            }
        });

        // Billing: the order charges the player's Steam account, but this stand-in never sees a payment.
        app.MapPost("/currency/orders", (HttpContext context) =>
        {
            var orderId = Guid.NewGuid();
            Orders[orderId] = new Order { Player = Me(context) };
            return Results.Ok(new { orderId, paid = false });
        });
        app.MapPost("/currency/orders/{id:guid}/complete", (HttpContext context, Guid id) =>
        {
            var player = Me(context);
            if (!Orders.TryGetValue(id, out Order order) || order.Player != player) return Refuse(404, "Diese Bestellung gibt es nicht.");
            lock (player)
            {
                if (!order.Paid) return Refuse(402, "Die Zahlung wurde nicht bestaetigt.");
                if (order.Completed) return Refuse(409, "Diese Bestellung wurde schon gutgeschrieben.");
                order.Completed = true;
                player.Balance += CoinsPerOrder;
                return Results.Ok(new { balance = player.Balance });
            }
        });

        // Matches: Pending until the host starts; start allocates a game server on a free loopback port (Ready) or fails (Failed).
        IResult WithMatch(HttpContext context, Guid id, Func<Match, ulong, IResult> action)
        {
            lock (gate) return matches.TryGetValue(id, out Match match) ? action(match, Me(context).SteamId) : Refuse(404, "Diese Partie gibt es nicht.");
        }
        app.MapPost("/matches", (HttpContext context, CreateMatchRequest request) =>
        {
            if (request.MaxPlayers < 1 || request.BotCount < 0) return Refuse(400, "Ungueltige Partie.");
            ulong host = Me(context).SteamId;
            var match = new Match { Id = Guid.NewGuid(), Host = host, Settings = request, BotTeams = new byte[request.BotCount] };
            match.Members.Add(host);
            lock (gate) matches[match.Id] = match;
            return Results.Ok(match.Id);
        });
        app.MapGet("/matches/{id:guid}", (HttpContext context, Guid id) => WithMatch(context, id, (match, _) =>
            Results.Ok(new { state = match.State, failureReason = match.FailureReason, ip = match.Ip, port = match.Port, joinTicket = match.JoinTicket })));
        void OnMatch(string action, Func<Match, ulong, IResult> run) => app.MapPost("/matches/{id:guid}/" + action, (HttpContext context, Guid id) => WithMatch(context, id, run));
        OnMatch("join", (match, steamId) =>
        {
            if (match.Members.Contains(steamId)) return Results.Ok();
            if (match.State != "Pending") return Refuse(409, "Die Partie hat schon begonnen.");
            if (match.Members.Count >= match.Settings.MaxPlayers) return Refuse(409, "Die Partie ist voll.");
            match.Members.Add(steamId);
            return Results.Ok();
        });
        OnMatch("leave", (match, steamId) =>
        {
            match.Members.Remove(steamId); match.Teams.Remove(steamId);
            if (match.Members.Count == 0 && matches.Remove(match.Id)) match.Server?.Dispose();
            return Results.Ok();
        });
        app.MapPost("/matches/{id:guid}/team", (HttpContext context, Guid id, TeamRequest request) => WithMatch(context, id, (match, steamId) =>
        {
            if (!match.Members.Contains(steamId)) return Refuse(403, "Du bist nicht in dieser Partie.");
            match.Teams[steamId] = request.Team;
            return Results.Ok();
        }));
        app.MapPost("/matches/{id:guid}/botteam", (HttpContext context, Guid id, BotTeamRequest request) => WithMatch(context, id, (match, steamId) =>
        {
            if (steamId != match.Host) return Refuse(403, "Nur der Host stellt die Bots ein.");
            if (request.BotIndex < 0 || request.BotIndex >= match.BotTeams.Length) return Refuse(400, "Diesen Bot gibt es nicht.");
            match.BotTeams[request.BotIndex] = request.Team;
            return Results.Ok();
        }));
        OnMatch("start", (match, steamId) =>
        {
            if (steamId != match.Host) return Refuse(403, "Nur der Host startet die Partie.");
            if (match.State != "Pending") return Refuse(409, "Die Partie wurde schon gestartet.");
            Allocate(match);
            return Results.Ok();
        });
        return app;
    }

    // Team per player id - 1: members in join order, then bots; an unset team (0) is a team of its own.
    static void Allocate(Match match)
    {
        var settings = match.Settings;
        byte[] teams = match.Members.Select(member => match.Teams.GetValueOrDefault(member)).Concat(match.BotTeams).ToArray();
        for (int i = 0; i < teams.Length; i++) if (teams[i] == 0) teams[i] = (byte)(i + 1);
        var ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        var server = new GameServer(new GameServerSettings
        {
            Port = 0, MapName = settings.MapName, HumanPlayers = match.Members.Count, BotCount = settings.BotCount,
            WeaponSet = settings.WeaponSet, MatchDurationMinutes = settings.MatchDurationMinutes, Teams = teams, JoinTicket = ticket
        });
        try { server.Start(); (match.Server, match.Ip, match.Port, match.JoinTicket, match.State) = (server, "127.0.0.1", server.Port, ticket, "Ready"); }
        catch (Exception e) { server.Dispose(); (match.State, match.FailureReason) = ("Failed", "Spielserver konnte nicht starten: " + e.Message); }
    }
}
