namespace Hellmets.Services.Models.Lobby
{
    /// <summary>
    /// One member of the current lobby.
    /// </summary>
    public struct LobbyMember
    {
        /// <summary>
        /// As a struct, default(LobbyMember) has SteamId 0, a null DisplayName and IsOwner false.
        /// </summary>
        public LobbyMember(ulong steamId, string displayName, bool isOwner)
        {
            SteamId = steamId;
            DisplayName = displayName;
            IsOwner = isOwner;
        }

        public ulong SteamId { get; }
        public string DisplayName { get; }
        public bool IsOwner { get; }
    }
}
