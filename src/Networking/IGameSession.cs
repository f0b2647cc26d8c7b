using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.Types;
using Hellmets.Networking.Sessions;
using System;

namespace Hellmets.Networking
{
    /// <summary>
    /// One match as GameSessionController drives it, whether simulated locally or by a server.
    /// </summary>
    public interface IGameSession
    {
        string MapName { get; }

        /// <summary>
        /// Raised once with the initial world and the local player id, before Started.
        /// </summary>
        event Action<World, int> WorldInitialized;

        /// <summary>
        /// Raised when the ticks may begin.
        /// </summary>
        event Action Started;

        /// <summary>
        /// Raised once when the match is decided.
        /// </summary>
        event Action<MatchResult> GameOver;

        /// <summary>
        /// Steps the given world, already copied to its tick, with the local player's intent.
        /// </summary>
        void DoStep(World world, Intent input);

        void PreTick(int tick);

        /// <summary>
        /// The last world that reached the client but was not rendered yet, or null.
        /// </summary>
        World FlushFinalState();

        void PostTick(int tick);
    }
}
