/*
 * Publishes the player's current state as Discord Rich Presence through the SDK client created in
 * the constructor. Each publish method builds a fresh Playing activity with its own details line
 * and hands it to UpdateRichPresence, so each call replaces what was shown before. The outcome is
 * only logged in the callback, which can run after the method returns, so failures never reach the
 * caller.
 */
using Discord.Sdk;
using Hellmets.Services.Interfaces;
using UnityEngine;

namespace Hellmets.Services.Implementations
{
    public class DiscordService : IDiscordService
    {
        private Client _client;
        public DiscordService(ulong id)
        {
            _client = new Client();
            _client.SetApplicationId(id);
        }

        public void PublishLobbyStatus(string mapName, int membersCount, int maxPlayers)
        {
            Activity activity = new Activity();
            activity.SetType(ActivityTypes.Playing);
            activity.SetDetails("In Lobby");
            // The state shows map, member count and capacity; for example, map "Dunes" with 3 of 8
            // members gives "Dunes • 3/8 Players".
            activity.SetState($"{mapName} • {membersCount}/{maxPlayers} Players");

            _client.UpdateRichPresence(activity, (result) =>
            {
                if (result.Successful())
                {
                    Debug.Log("Discord Rich Presence aktiviert!");
                    return;
                }
                Debug.LogError("Rich Presence konnte nicht gesetzt werden.");
                return;
            });
        }

        public void PublishIngameStatus(string mapName, int membersCount)
        {
            Activity activity = new Activity();
            activity.SetType(ActivityTypes.Playing);
            activity.SetDetails("On the battlefield");
            // Shows only the member count with no capacity, for example "Dunes • 3 Players".
            activity.SetState($"{mapName} • {membersCount} Players");

            _client.UpdateRichPresence(activity, (result) =>
            {
                if (result.Successful())
                {
                    Debug.Log("Discord Rich Presence aktiviert!");
                    return;
                }
                Debug.LogError("Rich Presence konnte nicht gesetzt werden.");
                return;

            });
        }

        public void PublishMenuStatus()
        {
            Activity activity = new Activity();
            activity.SetType(ActivityTypes.Playing);
            // The menu activity sets no state line, only the details text.
            activity.SetDetails("In Menu");

            _client.UpdateRichPresence(activity, (result) =>
            {
                if (result.Successful())
                {
                    Debug.Log("Discord Rich Presence aktiviert!");
                    return;
                }
                Debug.LogError("Rich Presence konnte nicht gesetzt werden.");
                return;
            });
        }
    }
}
