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

namespace Servers
{
    public sealed class SkinData { public string Helmet { get; set; } public string Face { get; set; } public string Body { get; set; } public string Legs { get; set; } public string Platform { get; set; } }
    public sealed record SignInRequest(ulong SteamId, string Name);
    public sealed record PurchaseRequest(Guid ShopItemId);
    public sealed record CreateMatchRequest(string MapName, int MaxPlayers, byte WeaponSet, int MatchDurationMinutes, bool FriendlyFire, int BotCount);
    public sealed record TeamRequest(byte Team);
    public sealed record BotTeamRequest(int BotIndex, byte Team);

    public static partial class Backend
    {
        public const int StartBalance = 5000, CoinsPerOrder = 500;
        private const string DefaultSkin = "Hellmet";
        private static readonly (Guid Id, string SkinName, int Price)[] Offers =
        {
            (new Guid("5a1e0000-0000-0000-0000-000000000001"), "Prototype", 500),
            (new Guid("5a1e0000-0000-0000-0000-000000000002"), "Goldhelm", 9000),
        };
        private static readonly ConcurrentDictionary<Guid, Order> Orders = new();

        private sealed class Player
        {
            public ulong SteamId; public string Name; public int Balance = StartBalance; public int WonGames;
            public HashSet<string> OwnedSkins = new() { DefaultSkin };
            public SkinData Skin = new() { Helmet = DefaultSkin, Face = DefaultSkin, Body = DefaultSkin, Legs = DefaultSkin, Platform = DefaultSkin };
        }
        private sealed class Order { public Player Player; public bool Paid, Completed; }
        private sealed class Match
        {
            public Guid Id; public ulong Host; public CreateMatchRequest Settings; public List<ulong> Members = new();
            public Dictionary<ulong, byte> Teams = new(); public byte[] BotTeams; public string State = "Pending", FailureReason, Ip, JoinTicket; public int? Port; public GameServer Server;
        }

        /// Test-only: the player's payment for this order went through. Returns false for an unknown order.
        public static bool MarkOrderPaidForTest(Guid orderId)
        {
            if (!Orders.TryGetValue(orderId, out Order order)) return false;
            lock (order.Player) order.Paid = true;
            return true;
        }

        public static WebApplication Build(string[] args)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            WebApplication app = builder.Build();
            var gate = new object();
            var players = new Dictionary<ulong, Player>();
            var tokens = new Dictionary<string, Player>();
            var matches = new Dictionary<Guid, Match>();
            app.Lifetime.ApplicationStopping.Register(() => { lock (gate) foreach (Match match in matches.Values) match.Server?.Dispose(); });

            // Every route but sign-in needs "Authorization: Bearer <token>" from a sign-in, else 401.
            app.Use(async (context, next) =>
            {
                if (context.Request.Path != "/auth/steam")
                {
                    string header = context.Request.Headers.Authorization.ToString();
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
                string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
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
                Player player = Me(context);
                lock (player) return Results.Ok(new
                {
                    wonGames = player.WonGames, playerName = player.Name, availableSkins = player.OwnedSkins.ToList(), currentSkin = player.Skin,
                    balance = player.Balance, availableMaps = new[] { new { name = "Prototype", displayName = "Prototype" } }
                });
            });
            app.MapPost("/player/skin", (HttpContext context, SkinData skin) =>
            {
                Player player = Me(context);
                lock (player)
                {
                    string[] parts = { skin.Helmet, skin.Face, skin.Body, skin.Legs, skin.Platform };
                    parts = parts.Select(part => string.IsNullOrWhiteSpace(part) ? DefaultSkin : part).ToArray();
                    string missing = parts.FirstOrDefault(part => !player.OwnedSkins.Contains(part));
                    if (missing != null) return Refuse(409, $"Der Skin {missing} gehoert dir nicht.");
                    player.Skin = new SkinData { Helmet = parts[0], Face = parts[1], Body = parts[2], Legs = parts[3], Platform = parts[4] };
                    return Results.Ok(player.Skin);
                }
            });

            app.MapGet("/shop/offer", (HttpContext context) =>
            {
                Player player = Me(context);
                lock (player) return Results.Ok(new
                {
                    balance = player.Balance,
                    items = Offers.Select(offer => new { id = offer.Id, skinName = offer.SkinName, price = offer.Price, owned = player.OwnedSkins.Contains(offer.SkinName), availableTo = (DateTime?)null }).ToList()
                });
            });
            app.MapPost("/shop/purchase", (HttpContext context, PurchaseRequest request) =>
            {
                Player player = Me(context);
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
                Guid orderId = Guid.NewGuid();
                Orders[orderId] = new Order { Player = Me(context) };
                return Results.Ok(new { orderId, paid = false });
            });
            app.MapPost("/currency/orders/{id:guid}/complete", (HttpContext context, Guid id) =>
            {
                Player player = Me(context);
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

            MapMatches(app, gate, matches);
            return app;
        }

        private static Player Me(HttpContext context) => (Player)context.Items["player"];
        private static IResult Refuse(int status, string message) => Results.Text(message, statusCode: status);
    }
}
