// Stand-in for the game's shared core library (Hellmets.Core): plain replacement with simple rules, written from the client's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Hellmets.Core.ECS.Enums;
using Hellmets.Core.ECS.Events.DespawnEvents;
using Hellmets.Core.ECS.Events.SpawnEvents;
using Hellmets.Core.ECS.MathTypes;
using Hellmets.Core.ECS.Types;
using Hellmets.Core.Networking.Types.Lobby;
using Hellmets.Core.Networking.Types.Types.SnapshotTemplates;
using Newtonsoft.Json;

namespace Hellmets.Core.ECS.Entities;

public interface IIdProvider { void ProcessSpawnsAndDespawns(World world); }

public struct BaseState
{
    public byte _id, _team, _towerId;
    public bool _isBot;
    public BoxOrderType _boxOrderType;
    public int _activeHellmetIndex;
    public byte[] _hellmetIds;
    public ShortVector2 _baseHousePosition, _constructionSurface;
    public int _score, _deaths, _lastBuildTick, _respawnTick;
}

public struct HellmetState
{
    public byte _id, _playerId, _vehicleId;
    public Vector3 _position, _velocity;
    public float _rotation;
    public int _health, _maxHealth, _ammo, _reloadTick;
    public WeaponType _weaponType;
    public bool _isSuper;
}

public struct ItemState { public byte _id; public Vector3 _position, _linearVelocity; public ItemType _itemType; }

public struct VehicleState
{
    public byte _id, _driverId;
    public VehicleType _vehicleType;
    public Vector3 _position;
    public float _rotationBottom, _throttle, _steering;
    public Vector2 _rotationTop;
    public int _health, _reloadTick;
}

public struct TowerState { public byte _id, _ownerId; public Vector3 _position; public int _health, _reloadTick; }

public struct ProjectileState
{
    public byte _id, _playerId, _ownerBaseId;
    public Vector3 _position, _linearVelocity;
    public ProjectileType _projectileType;
    public PredictionId _predictionId;
    public bool _ownerIsSuper, _fromTower;
    public int _spawnTick;
}

public struct BoxState { public byte _id, _ownerId; public Vector3 _position; public BoxOrderType _boxOrderType; public int _spawnTick; }

public class WeaponSet
{
    public WeaponSetId _id;
    public BoxOrderType[] _orders;
    public ItemType[] _rewards;

    public static WeaponSet Create(WeaponSetId id) => new WeaponSet
    {
        _id = id,
        _orders = new[] { BoxOrderType.Ammo, BoxOrderType.Health, BoxOrderType.Weapon1, BoxOrderType.Weapon2, BoxOrderType.Weapon3, BoxOrderType.Special },
        _rewards = id == WeaponSetId.Explosive
            ? new[] { ItemType.Ammo, ItemType.Health, ItemType.Granade, ItemType.BazookaRocket, ItemType.MortarShell, ItemType.BigHeart }
            : new[] { ItemType.Ammo, ItemType.Health, ItemType.Pistol, ItemType.Rifle, ItemType.Shotgun, ItemType.BigHeart },
    };

    public ItemType GetReward(BoxOrderType order) { int i = Array.IndexOf(_orders, order); return i < 0 ? ItemType.Ammo : _rewards[i]; }
    public WeaponSet Clone() => new WeaponSet { _id = _id, _orders = (BoxOrderType[])_orders.Clone(), _rewards = (ItemType[])_rewards.Clone() };
}

public partial class World
{
    public int _tick, _endTick, _hellmetsPerBase, _nextFreeId;
    public byte[,] _visualHeightMap;
    public BaseState[] _bases = Array.Empty<BaseState>();
    public List<HellmetState> _hellmets = new();
    public List<ItemState> _items = new();
    public List<VehicleState> _vehicles = new();
    public List<TowerState> _towers = new();
    public List<ProjectileState> _projectiles = new();
    public List<BoxState> _boxes = new();
    [JsonProperty(ItemTypeNameHandling = TypeNameHandling.Auto)] public List<SpawnEvent> _spawnEvents = new();
    [JsonProperty(ItemTypeNameHandling = TypeNameHandling.Auto)] public List<DespawnEvent> _despawnEvents = new();
    public List<HitScanEvent> _hitScanEvents = new();
    public List<byte> _meleeHitEvents = new(), _vehicleFireEvents = new();
    public WeaponSet _weaponSet;
    public byte[] _idInUse = new byte[256];

    public int GetBaseById(byte id, ref BaseState state) { if (id < 1 || id > _bases.Length) return -1; state = _bases[id - 1]; return id - 1; }
    public int GetHellmetById(byte id, ref HellmetState state) => Get(_hellmets, _hellmets.FindIndex(e => e._id == id), ref state);
    public int GetVehicleById(byte id, ref VehicleState state) => Get(_vehicles, _vehicles.FindIndex(e => e._id == id), ref state);
    static int Get<T>(List<T> list, int index, ref T state) { if (index >= 0) state = list[index]; return index; }

    public int GetRemainingTicks() => _endTick > 0 ? Math.Max(0, _endTick - _tick) : int.MaxValue;
    [JsonIgnore] public int MapSizeX => _visualHeightMap.GetLength(0);
    [JsonIgnore] public int MapSizeZ => _visualHeightMap.GetLength(1);

    public float GetGroundHeight(float x, float z)
    {
        x = Math.Clamp(x, 0, MapSizeX - 1.001f); z = Math.Clamp(z, 0, MapSizeZ - 1.001f);
        int ix = (int)x, iz = (int)z; float fx = x - ix, fz = z - iz;
        float a = _visualHeightMap[ix, iz] + (_visualHeightMap[ix + 1, iz] - _visualHeightMap[ix, iz]) * fx;
        float b = _visualHeightMap[ix, iz + 1] + (_visualHeightMap[ix + 1, iz + 1] - _visualHeightMap[ix, iz + 1]) * fx;
        return (a + (b - a) * fz) * 0.125f;
    }

    public bool AreEnemies(byte baseA, byte baseB) => baseA != baseB && (baseA == 0 || baseB == 0 || TeamOf(baseA) != TeamOf(baseB));
    byte TeamOf(byte baseId) => baseId >= 1 && baseId <= _bases.Length ? _bases[baseId - 1]._team : (byte)0;
    public bool HasTower(int baseIndex) => _bases[baseIndex]._towerId != 0 && _towers.Exists(t => t._id == _bases[baseIndex]._towerId);
    public bool IsOut(int baseIndex) => !HasTower(baseIndex) && !_hellmets.Exists(h => h._playerId == baseIndex + 1);

    public World Clone() { var world = new World(); world.CopyFrom(this, _tick); return world; }

    public void CopyFrom(World other, int tick)
    {
        _tick = tick;
        if (other == this) return;
        (_endTick, _hellmetsPerBase, _nextFreeId, _visualHeightMap) = (other._endTick, other._hellmetsPerBase, other._nextFreeId, other._visualHeightMap);
        _bases = Array.ConvertAll(other._bases, state => { state._hellmetIds = (byte[])state._hellmetIds.Clone(); return state; });
        Copy(_hellmets, other._hellmets); Copy(_items, other._items); Copy(_vehicles, other._vehicles);
        Copy(_towers, other._towers); Copy(_projectiles, other._projectiles); Copy(_boxes, other._boxes);
        Copy(_spawnEvents, other._spawnEvents); Copy(_despawnEvents, other._despawnEvents); Copy(_hitScanEvents, other._hitScanEvents);
        Copy(_meleeHitEvents, other._meleeHitEvents); Copy(_vehicleFireEvents, other._vehicleFireEvents);
        _weaponSet = other._weaponSet?.Clone();
        Array.Copy(other._idInUse, _idInUse, _idInUse.Length);
    }

    static void Copy<T>(List<T> to, List<T> from) { to.Clear(); to.AddRange(from); }

    public byte GetFreeId()
    {
        for (int n = 0; n < 255; n++)
        {
            int id = 1 + (_nextFreeId + n) % 255;
            if (_idInUse[id] == 0) { _idInUse[id] = 1; _nextFreeId = id; return (byte)id; }
        }
        return 0;
    }

    public void ReturnFreeId(byte id) => _idInUse[id] = 0;

    public void SpawnItem(byte id, Vector3 position, ItemType type, Vector3 linearVelocity) =>
        _items.Add(new ItemState { _id = id, _position = position, _itemType = type, _linearVelocity = linearVelocity });

    public void SpawnVehicle(byte id, Vector3 position, VehicleType type) =>
        _vehicles.Add(new VehicleState { _id = id, _position = position, _vehicleType = type, _health = 300 });

    public void SpawnTower(byte id, byte ownerId, Vector3 position)
    {
        _towers.Add(new TowerState { _id = id, _ownerId = ownerId, _position = position, _health = 150 });
        if (ownerId >= 1 && ownerId <= _bases.Length) _bases[ownerId - 1]._towerId = id;
    }

    public void SpawnHellmet(byte id, byte playerId, Vector3 position, bool isSuper)
    {
        if (playerId >= 1 && playerId <= _bases.Length)
        {
            ref BaseState owner = ref _bases[playerId - 1];
            int slot = Array.FindIndex(owner._hellmetIds, h => h == 0 || !_hellmets.Exists(e => e._id == h));
            if (slot >= 0)
            {
                owner._hellmetIds[slot] = id;
                if (owner._activeHellmetIndex < 0) owner._activeHellmetIndex = slot;
            }
        }
        int health = isSuper ? 200 : 100;
        _hellmets.Add(new HellmetState { _id = id, _playerId = playerId, _position = position, _health = health, _maxHealth = health, _isSuper = isSuper, _weaponType = WeaponType.Pistol, _ammo = 12 });
    }

    public void SpawnProjectile(byte id, Vector3 position, Vector3 linearVelocity, ProjectileType type, PredictionId predictionId, byte playerId, bool ownerIsSuper, bool fromTower) =>
        _projectiles.Add(new ProjectileState
        {
            _id = id, _position = position, _linearVelocity = linearVelocity, _projectileType = type, _predictionId = predictionId, _playerId = playerId,
            _ownerBaseId = fromTower && _towers.Count > 0 ? _towers.OrderBy(t => Vector3.DistanceSquared(t._position, position)).First()._ownerId : playerId,
            _ownerIsSuper = ownerIsSuper, _fromTower = fromTower, _spawnTick = _tick,
        });

    public void SpawnBox(byte id, Vector3 position)
    {
        var surfaces = _bases.Select(b => new Vector2(b._constructionSurface._x, b._constructionSurface._y)).ToList();
        int owner = surfaces.Count == 0 ? -1 : surfaces.IndexOf(surfaces.MinBy(s => Vector2.DistanceSquared(s, new Vector2(position.X, position.Z))));
        _boxes.Add(new BoxState { _id = id, _position = position, _ownerId = (byte)(owner + 1), _boxOrderType = owner >= 0 ? _bases[owner]._boxOrderType : default, _spawnTick = _tick });
    }

    public void DespawnItem(byte id) => Remove(_items, _items.FindIndex(e => e._id == id));
    public void DespawnProjectile(byte id) => Remove(_projectiles, _projectiles.FindIndex(e => e._id == id));
    public void DespawnBox(byte id) => Remove(_boxes, _boxes.FindIndex(e => e._id == id));
    static void Remove<T>(List<T> list, int index) { if (index >= 0) list.RemoveAt(index); }

    public void DespawnVehicle(byte id)
    {
        Remove(_vehicles, _vehicles.FindIndex(e => e._id == id));
        for (int i = 0; i < _hellmets.Count; i++)
            if (_hellmets[i]._vehicleId == id) { var h = _hellmets[i]; h._vehicleId = 0; _hellmets[i] = h; }
    }

    public void DespawnTower(byte id)
    {
        Remove(_towers, _towers.FindIndex(e => e._id == id));
        for (int i = 0; i < _bases.Length; i++) if (_bases[i]._towerId == id) _bases[i]._towerId = 0;
    }

    public void DespawnHellmet(byte id)
    {
        Remove(_hellmets, _hellmets.FindIndex(e => e._id == id));
        for (int i = 0; i < _vehicles.Count; i++)
            if (_vehicles[i]._driverId == id) { var v = _vehicles[i]; v._driverId = 0; _vehicles[i] = v; }
        for (int b = 0; b < _bases.Length; b++)
        {
            int slot = Array.IndexOf(_bases[b]._hellmetIds, id);
            if (slot < 0) continue;
            _bases[b]._hellmetIds[slot] = 0;
            if (_bases[b]._activeHellmetIndex == slot) SelectNextHellmet(b);
        }
    }

    // Moves the base's active index to the next living hellmet after the current one, or -1.
    public void SelectNextHellmet(int baseIndex)
    {
        ref BaseState state = ref _bases[baseIndex];
        int count = state._hellmetIds.Length, start = Math.Max(state._activeHellmetIndex, 0);
        for (int n = 1; n <= count; n++)
        {
            int slot = (start + n) % count; byte hellmetId = state._hellmetIds[slot];
            if (hellmetId != 0 && _hellmets.Exists(e => e._id == hellmetId)) { state._activeHellmetIndex = slot; return; }
        }
        state._activeHellmetIndex = -1;
    }

    // Ends with one team left, or at time up (best team wins; a tie is a draw, winner 0).
    public bool TryGetMatchResult(out byte winnerId, out EndGameReason reason)
    {
        winnerId = 0; reason = EndGameReason.TimeUp;
        var aliveTeams = Enumerable.Range(0, _bases.Length).Where(i => !IsOut(i)).Select(i => _bases[i]._team).Distinct().ToList();
        if (_bases.Select(b => b._team).Distinct().Count() > 1 && aliveTeams.Count <= 1)
        {
            reason = EndGameReason.LastBaseStanding;
            if (aliveTeams.Count == 1) winnerId = BestBaseOf(aliveTeams[0]);
            return true;
        }
        if (_endTick <= 0 || _tick < _endTick) return false;
        var teamScores = _bases.GroupBy(b => b._team).Select(g => (team: g.Key, score: g.Sum(b => b._score))).OrderByDescending(t => t.score).ToList();
        if (teamScores.Count == 1 || teamScores[0].score > teamScores[1].score) winnerId = BestBaseOf(teamScores[0].team);
        return true;
    }

    byte BestBaseOf(byte team) => _bases.Where(b => b._team == team).OrderByDescending(b => b._score).First()._id;

    public PlayerScore[] BuildScores() => _bases.Select(b => new PlayerScore { PlayerId = b._id, Kills = b._score, Deaths = b._deaths }).ToArray();
}

public static class WorldFactory
{
    const int Size = 48;
    static readonly (int x, int z)[] s_baseCentres = { (8, 8), (39, 39), (39, 8), (8, 39) };

    public static World Build(string mapName, int playerCount, int hellmetsPerBase, WeaponSetId weaponSet, int durationTicks, byte[] teams, bool spawnTowers, bool[] botFlags)
    {
        if (!string.IsNullOrEmpty(mapName) && mapName != "Prototype") throw new ArgumentException($"Unknown map '{mapName}' (known: Prototype)", nameof(mapName));
        if (playerCount < 1 || playerCount > s_baseCentres.Length) throw new ArgumentOutOfRangeException(nameof(playerCount), playerCount, "1 to 4 players");
        var world = new World
        {
            _visualHeightMap = PrototypeHeightMap(), _bases = new BaseState[playerCount], _weaponSet = WeaponSet.Create(weaponSet),
            _endTick = Math.Max(durationTicks, 0), _hellmetsPerBase = Math.Clamp(hellmetsPerBase, 1, 4),
        };
        for (int i = 0; i < playerCount; i++)
        {
            var (x, z) = s_baseCentres[i];
            int cornerX = x < Size / 2 ? -1 : 1, cornerZ = z < Size / 2 ? -1 : 1;
            byte team = teams != null && i < teams.Length && teams[i] != 0 ? teams[i] : (byte)(teams == null ? i + 1 : 128 + i);
            world._bases[i] = new BaseState
            {
                _id = (byte)(i + 1), _team = team, _isBot = botFlags != null && i < botFlags.Length && botFlags[i], _activeHellmetIndex = -1, _hellmetIds = new byte[4],
                _constructionSurface = new ShortVector2(x, z), _baseHousePosition = new ShortVector2(x + 3 * cornerX, z + 3 * cornerZ),
            };
            for (int h = 0; h < world._hellmetsPerBase; h++) world.SpawnHellmet(world.GetFreeId(), (byte)(i + 1), HellmetSpawnPosition(world, i, h), false);
            if (spawnTowers) world.SpawnTower(world.GetFreeId(), (byte)(i + 1), GroundPoint(world, x - 4 * cornerX, z - 4 * cornerZ));
            world._bases[i]._activeHellmetIndex = 0;
        }
        int m = Size / 2;
        foreach (int dx in playerCount <= 2 ? new[] { 0 } : new[] { -3, 3 }) world.SpawnVehicle(world.GetFreeId(), GroundPoint(world, m + dx, m), VehicleType.Tank);
        var set = world._weaponSet;
        ItemType[] items = { ItemType.Ammo, ItemType.Health, set.GetReward(BoxOrderType.Weapon1), set.GetReward(BoxOrderType.Weapon2) };
        (int x, int z)[] spots = { (m, m - 8), (m, m + 8), (m - 8, m), (m + 8, m) };
        for (int i = 0; i < items.Length; i++) world.SpawnItem(world.GetFreeId(), GroundPoint(world, spots[i].x, spots[i].z), items[i], Vector3.Zero);
        return world;
    }

    public static Vector3 HellmetSpawnPosition(World world, int baseIndex, int slot)
    {
        var house = world._bases[baseIndex]._baseHousePosition;
        return GroundPoint(world, house._x + (slot % 2 == 0 ? 1.5f : -1.5f), house._y + (slot < 2 ? 1.5f : -1.5f));
    }

    public static Vector3 GroundPoint(World world, float x, float z) => new Vector3(x, world.GetGroundHeight(x, z), z);

    // Rolling hills from sin/cos, flattened around the bases and the middle; heights in 1/8 world units.
    static byte[,] PrototypeHeightMap()
    {
        var map = new byte[Size, Size];
        for (int x = 0; x < Size; x++)
            for (int z = 0; z < Size; z++)
            {
                float hills = 14 * MathF.Sin(x * 0.3f) * MathF.Cos(z * 0.23f) + 6 * MathF.Sin((x + z) * 0.11f);
                float flat = Math.Min(Vector2.Distance(new(x, z), new(Size / 2f)) / 6f, 1f);
                foreach (var (bx, bz) in s_baseCentres) flat = Math.Min(flat, Math.Clamp((Vector2.Distance(new(x, z), new(bx, bz)) - 6f) / 3f, 0f, 1f));
                map[x, z] = (byte)Math.Clamp(MathF.Round(24 + hills * flat), 0, 255);
            }
        return map;
    }
}
