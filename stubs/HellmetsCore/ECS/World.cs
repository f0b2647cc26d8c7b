// Stand-in for the game's shared core library (Hellmets.Core): plain replacement with simple rules, written from the client's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Hellmets.Core.ECS.Enums;
using Hellmets.Core.ECS.Events.DespawnEvents;
using Hellmets.Core.ECS.Events.SpawnEvents;
using Hellmets.Core.ECS.Types;
using Hellmets.Core.Networking.Types.Lobby;
using Hellmets.Core.Networking.Types.Types.SnapshotTemplates;
using Newtonsoft.Json;

namespace Hellmets.Core.ECS.Entities;
public class World
{
    public const float HeightUnit = 0.125f;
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
    public List<byte> _meleeHitEvents = new();
    public List<byte> _vehicleFireEvents = new();
    public WeaponSet _weaponSet;
    public byte[] _idInUse = new byte[256];

    public int GetBaseById(byte id, ref BaseState state) { if (id < 1 || id > _bases.Length) return -1; state = _bases[id - 1]; return id - 1; }
    public int GetHellmetById(byte id, ref HellmetState state) => Get(_hellmets, _hellmets.FindIndex(e => e._id == id), ref state);
    public int GetItemById(byte id, ref ItemState state) => Get(_items, _items.FindIndex(e => e._id == id), ref state);
    public int GetVehicleById(byte id, ref VehicleState state) => Get(_vehicles, _vehicles.FindIndex(e => e._id == id), ref state);
    public int GetTowerById(byte id, ref TowerState state) => Get(_towers, _towers.FindIndex(e => e._id == id), ref state);
    public int GetProjectileById(byte id, ref ProjectileState state) => Get(_projectiles, _projectiles.FindIndex(e => e._id == id), ref state);
    public int GetBoxById(byte id, ref BoxState state) => Get(_boxes, _boxes.FindIndex(e => e._id == id), ref state);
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
        return (a + (b - a) * fz) * HeightUnit;
    }

    public byte TeamOf(byte baseId) => baseId >= 1 && baseId <= _bases.Length ? _bases[baseId - 1]._team : (byte)0;
    public bool AreEnemies(byte baseA, byte baseB) => baseA != baseB && (baseA == 0 || baseB == 0 || TeamOf(baseA) != TeamOf(baseB));
    public bool HasTower(int baseIndex) => _bases[baseIndex]._towerId != 0 && _towers.Exists(t => t._id == _bases[baseIndex]._towerId);
    public bool IsOut(int baseIndex) => !HasTower(baseIndex) && !_hellmets.Exists(h => h._playerId == baseIndex + 1);

    public World Clone() { var world = new World(); world.CopyFrom(this, _tick); return world; }

    public void CopyFrom(World other, int tick)
    {
        _tick = tick;
        if (other == this) return;
        (_endTick, _hellmetsPerBase, _nextFreeId, _visualHeightMap) = (other._endTick, other._hellmetsPerBase, other._nextFreeId, other._visualHeightMap);
        if (_bases.Length != other._bases.Length) _bases = new BaseState[other._bases.Length];
        for (int i = 0; i < _bases.Length; i++)
        {
            var ids = _bases[i]._hellmetIds;
            var state = other._bases[i];
            if (ids == null || ids.Length != state._hellmetIds.Length) ids = new byte[state._hellmetIds.Length];
            Array.Copy(state._hellmetIds, ids, ids.Length);
            state._hellmetIds = ids;
            _bases[i] = state;
        }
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

    public void SpawnProjectile(byte id, Vector3 position, Vector3 linearVelocity, ProjectileType type, PredictionId predictionId, byte playerId, bool ownerIsSuper, bool fromTower)
    {
        byte ownerBase = playerId;
        if (fromTower && _towers.Count > 0) ownerBase = _towers.OrderBy(t => Vector3.DistanceSquared(t._position, position)).First()._ownerId;
        _projectiles.Add(new ProjectileState
        {
            _id = id, _position = position, _linearVelocity = linearVelocity, _projectileType = type, _predictionId = predictionId,
            _playerId = playerId, _ownerBaseId = ownerBase, _ownerIsSuper = ownerIsSuper, _fromTower = fromTower, _spawnTick = _tick,
        });
    }

    public void SpawnBox(byte id, Vector3 position)
    {
        int owner = -1; float best = float.MaxValue;
        for (int i = 0; i < _bases.Length; i++)
        {
            float d = Vector2.DistanceSquared(new Vector2(_bases[i]._constructionSurface._x, _bases[i]._constructionSurface._y), new Vector2(position.X, position.Z));
            if (d < best) (best, owner) = (d, i);
        }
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

    public PlayerScore[] BuildScores() => _bases.Select((b, i) => new PlayerScore
    {
        PlayerId = b._id, Team = b._team, Kills = b._score, Deaths = b._deaths, TowersDestroyed = b._towersDestroyed, IsOut = IsOut(i),
    }).ToArray();
}
