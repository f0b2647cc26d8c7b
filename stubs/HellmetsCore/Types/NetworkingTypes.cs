// Stand-in for the game's shared core library (Hellmets.Core): plain replacement with simple rules, written from the client's calls.
using System.Numerics;
using Hellmets.Core.ECS.Types;

namespace Hellmets.Core.Networking.Types.Types
{
    public class PlayerData
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool IsReady { get; set; }
        public byte Team { get; set; }
    }
}

namespace Hellmets.Core.Networking.Types.Types.SnapshotTemplates
{
    public struct HitScanEvent
    {
        public Vector3 _origin;
        public Vector3 _direction;
        public float _length;
        public bool _isSurfaceHit;
        public byte _playerId;
        public bool _isPrimary;
        public WeaponType _weaponType;
    }
}

namespace Hellmets.Core.Networking.Types.Lobby
{
    public enum EndGameReason : byte { TimeUp, LastBaseStanding, PlayersLeft }

    public class PlayerScore
    {
        public byte PlayerId { get; set; }
        public byte Team { get; set; }
        public int Kills { get; set; }
        public int Deaths { get; set; }
        public int TowersDestroyed { get; set; }
        public bool IsOut { get; set; }
    }
}
