namespace Hellmets.Services.Models.GameApi
{
    /// <summary>
    /// Pending until a game server is allocated (Ready) or the allocation failed.
    /// </summary>
    public enum MatchState
    {
        Pending,
        Ready,
        Failed
    }
}
