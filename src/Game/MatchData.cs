using UnityEngine;
using System.Collections.Generic;
using Hellmets.Core.Networking.Types.Types;

namespace Hellmets.Game
{
	/// <summary>
	/// Cross-scene lobby channel: colors for the lobby rows, the finalized
	/// player list and the local base id once the match starts. Only one
	/// instance is kept; any further one destroys its game object.
	/// </summary>
	public class MatchData : MonoBehaviour
	{
		/// <summary>
		/// Set by the first instance to wake. Stays pointing at a destroyed object until another
		/// instance wakes.
		/// </summary>
		public static MatchData Instance      { get; set; }

		/// <summary>
		/// Four entries; a lobby with more players would need more colours.
		/// </summary>
		public Color[]          colors        = new[] { Color.red, Color.blue, Color.green, Color.yellow };
		
		/// <summary>
		/// Finalized lobby state for the entire match; entry i belongs to
		/// base id i + 1.
		/// </summary>
		public List<PlayerData> PlayerData { get; set; }
	
		/// <summary>
		/// BaseId of the base the local player controls.
		/// </summary>
		public byte LocalBaseId { get; set; }

		public void Awake()
		{
			// Unity's null check, so a destroyed earlier instance lets this one take over.
			if (Instance && Instance != this)
			{
				Destroy(gameObject);
				return;
			}
			
			Instance = this;
		}

		/// <summary>
		/// Same team counts as ally; a missing team table degrades to
		/// individual ownership, so free-for-all never reports allies.
		/// </summary>
		public bool IsAlly(byte baseIdA, byte baseIdB)
		{
			// A base is always its own ally, even with no player data.
			if (baseIdA == baseIdB) return true;

			return TryGetTeam(baseIdA, out var teamA)
			       && TryGetTeam(baseIdB, out var teamB)
			       && teamA == teamB;
		}

		private bool TryGetTeam(byte baseId, out byte team)
		{
			team = 0;

			// Base ids start at 1; id 0 or past the list counts as no team.
			if (PlayerData == null || baseId < 1 || baseId > PlayerData.Count) return false;

			team = PlayerData[baseId - 1].Team;
			// Team 0 means no team, so two players on team 0 are never allies.
			return team != 0;
		}
	}
}
