namespace Hellmets.Services.Models.Lobby
{
    /// <summary>
    /// One lobby found by a lobby search.
    /// </summary>
    public class LobbyInfo
    {
        public ulong Id { get; set; }
        public string OwnerName { get; set; }
        public string MapName { get; set; }
        public int MemberCount { get; set; }
        public int MaxMembers { get; set; }
    }
}
