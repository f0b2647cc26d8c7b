// Stand-in for the game's backend web API (sign-in, player data, shop, billing, matches): plain in-memory replacement.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Servers
{
    public static partial class Backend
    {
        /// Matches: Pending until the host starts; start allocates a game server on a free loopback port (Ready) or fails (Failed).
        private static void MapMatches(WebApplication app, object gate, Dictionary<Guid, Match> matches)
        {
            IResult WithMatch(HttpContext context, Guid id, Func<Match, ulong, IResult> action)
            {
                lock (gate) return matches.TryGetValue(id, out Match match) ? action(match, Me(context).SteamId) : Refuse(404, "Diese Partie gibt es nicht.");
            }
            static IResult Member(Match match, ulong steamId, Func<IResult> action)
                => match.Members.Contains(steamId) ? action() : Refuse(403, "Du bist nicht in dieser Partie.");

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
            app.MapPost("/matches/{id:guid}/join", (HttpContext context, Guid id) => WithMatch(context, id, (match, steamId) =>
            {
                if (match.Members.Contains(steamId)) return Results.Ok();
                if (match.State != "Pending") return Refuse(409, "Die Partie hat schon begonnen.");
                if (match.Members.Count >= match.Settings.MaxPlayers) return Refuse(409, "Die Partie ist voll.");
                match.Members.Add(steamId);
                return Results.Ok();
            }));
            app.MapPost("/matches/{id:guid}/leave", (HttpContext context, Guid id) => WithMatch(context, id, (match, steamId) =>
            {
                match.Members.Remove(steamId);
                match.Teams.Remove(steamId);
                if (match.Members.Count == 0)
                {
                    match.Server?.Dispose();
                    matches.Remove(match.Id);
                }
                return Results.Ok();
            }));
            app.MapPost("/matches/{id:guid}/team", (HttpContext context, Guid id, TeamRequest request) => WithMatch(context, id, (match, steamId) => Member(match, steamId, () =>
            {
                match.Teams[steamId] = request.Team;
                return Results.Ok();
            })));
            app.MapPost("/matches/{id:guid}/botteam", (HttpContext context, Guid id, BotTeamRequest request) => WithMatch(context, id, (match, steamId) =>
            {
                if (steamId != match.Host) return Refuse(403, "Nur der Host stellt die Bots ein.");
                if (request.BotIndex < 0 || request.BotIndex >= match.BotTeams.Length) return Refuse(400, "Diesen Bot gibt es nicht.");
                match.BotTeams[request.BotIndex] = request.Team;
                return Results.Ok();
            }));
            app.MapPost("/matches/{id:guid}/start", (HttpContext context, Guid id) => WithMatch(context, id, (match, steamId) =>
            {
                if (steamId != match.Host) return Refuse(403, "Nur der Host startet die Partie.");
                if (match.State != "Pending") return Refuse(409, "Die Partie wurde schon gestartet.");
                Allocate(match);
                return Results.Ok();
            }));
        }

        /// Team per player id - 1: members in join order, then bots; an unset team (0) is a team of its own.
        private static void Allocate(Match match)
        {
            CreateMatchRequest settings = match.Settings;
            byte[] teams = match.Members.Select(member => match.Teams.GetValueOrDefault(member)).Concat(match.BotTeams).ToArray();
            for (int i = 0; i < teams.Length; i++) if (teams[i] == 0) teams[i] = (byte)(i + 1);
            string ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            var server = new GameServer(new GameServerSettings
            {
                Port = 0, MapName = settings.MapName, HumanPlayers = match.Members.Count, BotCount = settings.BotCount,
                WeaponSet = settings.WeaponSet, MatchDurationMinutes = settings.MatchDurationMinutes, Teams = teams, JoinTicket = ticket
            });
            try
            {
                server.Start();
                (match.Server, match.Ip, match.Port, match.JoinTicket, match.State) = (server, "127.0.0.1", server.Port, ticket, "Ready");
            }
            catch (Exception e)
            {
                server.Dispose();
                (match.State, match.FailureReason) = ("Failed", "Spielserver konnte nicht starten: " + e.Message);
            }
        }
    }
}
