namespace Hellmets.Services.Models.Lobby
{
    /// <summary>
    /// Who can find and join a lobby.
    /// </summary>
    public enum LobbyVisibility
    {
        Public,
        Private,
        FriendsOnly
    }
}
