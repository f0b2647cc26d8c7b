using Hellmets.Core.Networking.Types.Lobby;

namespace Hellmets.Networking.Sessions
{
    /// <summary>
    /// How a match ended -- the payload of <see cref="IGameSession.GameOver"/>,
    /// independent of whether the server or a LocalGameSession's own simulation
    /// decided it.
    /// </summary>
    public readonly struct MatchResult
    {
        public MatchResult(byte winnerId, EndGameReason reason, PlayerScore[] scores)
        {
            WinnerId = winnerId;
            Reason = reason;
            // Null scores become an empty array, so consumers can iterate Scores without a null
            // check.
            Scores = scores ?? System.Array.Empty<PlayerScore>();
        }

        /// <summary>Winning player id -- 0 for a draw.</summary>
        public byte WinnerId { get; }

        public EndGameReason Reason { get; }

        public PlayerScore[] Scores { get; }

        public bool IsDraw => WinnerId == 0;
    }
}
