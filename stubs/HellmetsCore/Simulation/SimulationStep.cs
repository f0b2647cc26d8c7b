// Stand-in for the game's shared core library (Hellmets.Core): plain replacement with simple rules, written from the client's calls.
using System;
using System.Collections.Generic;
using System.Numerics;
using Hellmets.Core.ECS.Events.DespawnEvents;
using Hellmets.Core.ECS.Events.SpawnEvents;
using Hellmets.Core.ECS.Types;
using Hellmets.Core.Networking.Types.Types.SnapshotTemplates;

namespace Hellmets.Core.ECS.Entities;

public static class SimulationStep
{
    public static void Run(Simulation sim, IIdProvider ids, int localPlayerId, World world, Intent localIntent, Intent[] otherIntents) =>
        world.Step(sim.TickRate, ids, localPlayerId, localIntent, otherIntents);
}

// The rules of one tick.
public partial class World
{
    const float HellmetSpeed = 6f, TankSpeed = 5f, TankTurnSpeed = 70f, TurretTurnSpeed = 120f, Gravity = 9.81f;
    const float PickupRange = 1.2f, EnterRange = 2.5f, TowerRange = 12f, BoxBuildSeconds = 15f, BoxOpenSeconds = 8f, RespawnSeconds = 5f;
    // Indexed by WeaponType: Fists, Pistol, Rifle, Shotgun, Bazooka, Granade, Mortar.
    static readonly float[] s_range = { 1.8f, 20f, 30f, 12f, 0f, 0f, 0f }, s_cooldown = { 0.5f, 0.4f, 0.6f, 1f, 1.2f, 1f, 1.5f };
    static readonly int[] s_damage = { 20, 15, 25, 10, 0, 0, 0 }, s_ammoPack = { 0, 12, 8, 6, 3, 4, 3 };
    // Indexed by ProjectileType: Granade, Bazooka, Mortar.
    static readonly float[] s_splashRadius = { 3f, 2.5f, 3.5f }, s_lifetime = { 2.5f, 3f, 6f };
    static readonly int[] s_splashDamage = { 50, 60, 70 };
    static readonly Vector3 Up = Vector3.UnitY;
    int _rate;
    float Dt => 1f / _rate;

    internal void Step(int rate, IIdProvider ids, int localPlayerId, Intent localIntent, Intent[] otherIntents)
    {
        _rate = rate;
        _spawnEvents.Clear(); _despawnEvents.Clear();
        _hitScanEvents.Clear(); _meleeHitEvents.Clear(); _vehicleFireEvents.Clear();
        // A hellmet that gets no movement in this step stands still.
        for (int i = 0; i < _hellmets.Count; i++) { var h = _hellmets[i]; h._velocity = Vector3.Zero; _hellmets[i] = h; }
        for (int i = 0; i < _bases.Length; i++)
        {
            if (_bases[i]._isBot && i + 1 != localPlayerId) ApplyIntent(i, BotIntent(i));
            else if (i + 1 == localPlayerId) ApplyIntent(i, localIntent);
            else if (otherIntents != null && i < otherIntents.Length && otherIntents[i]._tick != -1) ApplyIntent(i, otherIntents[i]);
        }
        for (int i = 0; i < _vehicles.Count; i++)
            if (_vehicles[i]._driverId == 0) { var v = _vehicles[i]; v._throttle = v._steering = 0; _vehicles[i] = v; }
        MoveProjectiles();
        MoveAndPickItems();
        BuildAndOpenBoxes();
        FireTowers();
        foreach (var h in _hellmets) if (h._health <= 0) _despawnEvents.Add(new HellmetDespawnEvent { EntityId = h._id });
        foreach (var v in _vehicles) if (v._health <= 0) _despawnEvents.Add(new VehicleDespawnEvent { EntityId = v._id });
        foreach (var t in _towers) if (t._health <= 0) _despawnEvents.Add(new TowerDespawnEvent { EntityId = t._id });
        RespawnHellmets();
        ids.ProcessSpawnsAndDespawns(this);
    }

    int Ticks(float seconds) => (int)(seconds * _rate);
    static float Yaw(Vector2 direction) => MathF.Atan2(direction.X, direction.Y) * 180f / MathF.PI;
    static Vector3 Direction(float yawDegrees) => new Vector3(MathF.Sin(yawDegrees * MathF.PI / 180f), 0f, MathF.Cos(yawDegrees * MathF.PI / 180f));
    static float DeltaAngle(float degrees) => ((degrees % 360f) + 540f) % 360f - 180f;
    static float FlatDistance(Vector3 a, Vector3 b) => Vector2.Distance(new Vector2(a.X, a.Z), new Vector2(b.X, b.Z));
    Vector3 KeepInside(float x, float z) => WorldFactory.GroundPoint(this, Math.Clamp(x, 0.5f, MapSizeX - 1.5f), Math.Clamp(z, 0.5f, MapSizeZ - 1.5f));

    // What the base attackerBase may damage: kind 1 hellmet (on foot), 2 vehicle (driven by an enemy; empty ones are neutral), 3 tower.
    IEnumerable<(int kind, int index, Vector3 centre, float radius)> Targets(byte attackerBase)
    {
        var driver = new HellmetState();
        for (int i = 0; i < _hellmets.Count; i++)
            if (_hellmets[i]._vehicleId == 0 && _hellmets[i]._health > 0 && AreEnemies(attackerBase, _hellmets[i]._playerId))
                yield return (1, i, _hellmets[i]._position + Up * 0.9f, 0.6f);
        for (int i = 0; i < _vehicles.Count; i++)
            if (GetHellmetById(_vehicles[i]._driverId, ref driver) >= 0 && _vehicles[i]._driverId != 0 && AreEnemies(attackerBase, driver._playerId))
                yield return (2, i, _vehicles[i]._position + Up, 1.8f);
        for (int i = 0; i < _towers.Count; i++)
            if (AreEnemies(attackerBase, _towers[i]._ownerId)) yield return (3, i, _towers[i]._position + Up * 1.5f, 1.2f);
    }

    void ApplyIntent(int baseIndex, Intent intent)
    {
        ref BaseState state = ref _bases[baseIndex];
        if (intent._setBoxOrder) state._boxOrderType = intent._boxOrder;
        if (intent._switchHellmet) SelectNextHellmet(baseIndex);
        var hellmet = new HellmetState();
        int index = state._activeHellmetIndex < 0 ? -1 : GetHellmetById(state._hellmetIds[state._activeHellmetIndex], ref hellmet);
        if (index < 0 || hellmet._health <= 0) return;
        var move = intent._move.LengthSquared() > 1f ? Vector2.Normalize(intent._move) : intent._move;
        if (intent._interact) EnterOrLeave(ref hellmet);
        if (hellmet._vehicleId != 0) Drive(ref hellmet, move, intent);
        else
        {
            hellmet._velocity = new Vector3(move.X, 0f, move.Y) * HellmetSpeed;
            hellmet._position = KeepInside(hellmet._position.X + hellmet._velocity.X * Dt, hellmet._position.Z + hellmet._velocity.Z * Dt);
            var face = intent._aim != Vector2.Zero ? intent._aim : move;
            if (face != Vector2.Zero) hellmet._rotation = Yaw(face);
            if (intent._fire && _tick >= hellmet._reloadTick) Fire(ref hellmet);
        }
        _hellmets[index] = hellmet;
    }

    void EnterOrLeave(ref HellmetState hellmet)
    {
        var vehicle = new VehicleState();
        if (hellmet._vehicleId != 0)
        {
            int index = GetVehicleById(hellmet._vehicleId, ref vehicle);
            if (index >= 0) { vehicle._driverId = 0; vehicle._throttle = vehicle._steering = 0; _vehicles[index] = vehicle; }
            hellmet._vehicleId = 0;
            hellmet._position = KeepInside(hellmet._position.X + 2.2f, hellmet._position.Z);
            return;
        }
        int best = -1; float bestDistance = EnterRange;
        for (int i = 0; i < _vehicles.Count; i++)
        {
            float distance = FlatDistance(_vehicles[i]._position, hellmet._position);
            if (_vehicles[i]._driverId == 0 && distance <= bestDistance) (best, bestDistance) = (i, distance);
        }
        if (best < 0) return;
        vehicle = _vehicles[best];
        vehicle._driverId = hellmet._id;
        _vehicles[best] = vehicle;
        (hellmet._vehicleId, hellmet._position) = (vehicle._id, vehicle._position);
    }

    // _move.Y is the throttle, _move.X the steering; the turret turns toward _aim; fire shoots a shell.
    void Drive(ref HellmetState hellmet, Vector2 move, Intent intent)
    {
        var vehicle = new VehicleState();
        int index = GetVehicleById(hellmet._vehicleId, ref vehicle);
        if (index < 0) { hellmet._vehicleId = 0; return; }
        float dt = Dt;
        vehicle._throttle = Math.Clamp(move.Y, -1f, 1f);
        vehicle._steering = Math.Clamp(move.X, -1f, 1f);
        vehicle._rotationBottom = DeltaAngle(vehicle._rotationBottom + vehicle._steering * TankTurnSpeed * dt);
        var velocity = Direction(vehicle._rotationBottom) * vehicle._throttle * TankSpeed;
        vehicle._position = KeepInside(vehicle._position.X + velocity.X * dt, vehicle._position.Z + velocity.Z * dt);
        if (intent._aim != Vector2.Zero)
        {
            float turret = vehicle._rotationTop.X, wanted = DeltaAngle(Yaw(intent._aim) - vehicle._rotationBottom);
            float turn = Math.Clamp(DeltaAngle(wanted - turret), -TurretTurnSpeed * dt, TurretTurnSpeed * dt);
            vehicle._rotationTop = new Vector2(DeltaAngle(turret + turn), 0f);
        }
        float fireYaw = vehicle._rotationBottom + vehicle._rotationTop.X;
        if (intent._fire && _tick >= vehicle._reloadTick)
        {
            vehicle._reloadTick = _tick + Ticks(2f);
            var direction = Direction(fireYaw);
            _spawnEvents.Add(new ProjectileSpawnEvent { Position = vehicle._position + Up * 2f + direction * 2.5f, LinearVelocity = direction * 22f, Type = ProjectileType.Bazooka, PlayerId = hellmet._playerId, OwnerIsSuper = hellmet._isSuper });
            _vehicleFireEvents.Add(vehicle._id);
        }
        _vehicles[index] = vehicle;
        (hellmet._position, hellmet._velocity, hellmet._rotation) = (vehicle._position, velocity, fireYaw);
    }

    void Fire(ref HellmetState hellmet)
    {
        var weapon = hellmet._ammo > 0 ? hellmet._weaponType : WeaponType.Fists;
        hellmet._reloadTick = _tick + Ticks(s_cooldown[(int)weapon]);
        Vector3 origin = hellmet._position + Up * 1.2f, direction = Direction(hellmet._rotation);
        if (weapon == WeaponType.Fists) _meleeHitEvents.Add(hellmet._id);
        else if (hellmet._ammo-- > 0 && weapon >= WeaponType.Bazooka)
        {
            Vector3 velocity = weapon == WeaponType.Bazooka ? direction * 18f : weapon == WeaponType.Granade ? direction * 10f + Up * 5f : direction * 9f + Up * 12f;
            var type = weapon == WeaponType.Bazooka ? ProjectileType.Bazooka : weapon == WeaponType.Granade ? ProjectileType.Granade : ProjectileType.Mortar;
            _spawnEvents.Add(new ProjectileSpawnEvent { Position = origin + direction * 0.8f, LinearVelocity = velocity, Type = type, PlayerId = hellmet._playerId, OwnerIsSuper = hellmet._isSuper });
            return;
        }
        for (int r = 0; r < (weapon == WeaponType.Shotgun ? 5 : 1); r++)
        {
            var ray = Direction(hellmet._rotation + (r + 1) / 2 * 8f * (r % 2 == 1 ? -1 : 1));
            float range = s_range[(int)weapon], hitDistance = float.MaxValue;
            (int kind, int index) hit = (0, -1);
            foreach (var target in Targets(hellmet._playerId))
            {
                var offset = new Vector2(target.centre.X - origin.X, target.centre.Z - origin.Z);
                float along = weapon == WeaponType.Fists ? offset.Length() - target.radius : Vector2.Dot(offset, new Vector2(ray.X, ray.Z));
                bool onRay = weapon == WeaponType.Fists || offset.LengthSquared() - along * along <= target.radius * target.radius;
                if (onRay && along >= -target.radius && along <= range && along < hitDistance) (hit, hitDistance) = ((target.kind, target.index), Math.Max(along, 0f));
            }
            if (hit.kind != 0) Damage(hit.kind, hit.index, (int)(s_damage[(int)weapon] * (hellmet._isSuper ? 1.5f : 1f)), hellmet._playerId);
            if (weapon == WeaponType.Fists) return;
            _hitScanEvents.Add(new HitScanEvent { _origin = origin, _direction = ray, _length = hit.kind != 0 ? hitDistance : range, _isSurfaceHit = hit.kind > 1, _playerId = hellmet._playerId, _isPrimary = r == 0, _weaponType = weapon });
        }
    }

    void Damage(int kind, int index, int damage, byte attackerBase)
    {
        if (kind == 1)
        {
            var target = _hellmets[index];
            if (target._health <= 0) return;
            target._health -= damage;
            _hellmets[index] = target;
            if (target._health > 0) return;
            if (attackerBase >= 1 && attackerBase <= _bases.Length) _bases[attackerBase - 1]._score++;
            if (target._playerId >= 1 && target._playerId <= _bases.Length) _bases[target._playerId - 1]._deaths++;
        }
        else if (kind == 2) { var vehicle = _vehicles[index]; vehicle._health -= damage; _vehicles[index] = vehicle; }
        else if (_towers[index]._health > 0) { var tower = _towers[index]; tower._health -= damage; _towers[index] = tower; }
    }

    // Granade and mortar fly with gravity, the rocket straight; they explode on the ground, on an enemy or after their lifetime.
    void MoveProjectiles()
    {
        for (int i = 0; i < _projectiles.Count; i++)
        {
            var projectile = _projectiles[i];
            int type = (int)projectile._projectileType;
            if (projectile._projectileType != ProjectileType.Bazooka) projectile._linearVelocity -= Up * Gravity * Dt;
            projectile._position += projectile._linearVelocity * Dt;
            _projectiles[i] = projectile;
            var p = projectile._position;
            bool landed = p.X < 0 || p.Z < 0 || p.X > MapSizeX - 1 || p.Z > MapSizeZ - 1
                || p.Y <= GetGroundHeight(p.X, p.Z) || _tick - projectile._spawnTick >= Ticks(s_lifetime[type]);
            var targets = new List<(int kind, int index, Vector3 centre, float radius)>(Targets(projectile._ownerBaseId));
            if (!landed && !targets.Exists(t => Vector3.Distance(t.centre, p) < t.radius + 0.4f)) continue;
            float radius = s_splashRadius[type], damage = s_splashDamage[type] * (projectile._ownerIsSuper ? 1.5f : 1f);
            foreach (var target in targets)
            {
                float distance = Math.Max(Vector3.Distance(target.centre, p) - target.radius, 0f);
                if (distance < radius) Damage(target.kind, target.index, (int)(damage * (1f - 0.5f * distance / radius)), projectile._ownerBaseId);
            }
            _despawnEvents.Add(new ProjectileDespawnEvent { EntityId = projectile._id });
        }
    }

    // Items fall until they rest; a hellmet on foot within reach picks them up.
    void MoveAndPickItems()
    {
        for (int i = 0; i < _items.Count; i++)
        {
            var item = _items[i];
            if (item._linearVelocity != Vector3.Zero)
            {
                item._linearVelocity -= Up * Gravity * Dt;
                item._position += item._linearVelocity * Dt;
                float ground = GetGroundHeight(item._position.X, item._position.Z);
                if (item._position.Y <= ground) (item._position.Y, item._linearVelocity) = (ground, Vector3.Zero);
                _items[i] = item;
            }
            int picker = _hellmets.FindIndex(h => h._vehicleId == 0 && h._health > 0 && FlatDistance(h._position, item._position) <= PickupRange && MathF.Abs(h._position.Y - item._position.Y) < 2f);
            if (picker < 0) continue;
            var hellmet = _hellmets[picker];
            if (item._itemType == ItemType.Ammo)
            {
                if (hellmet._weaponType == WeaponType.Fists) hellmet._weaponType = WeaponType.Pistol;
                hellmet._ammo += s_ammoPack[(int)hellmet._weaponType];
            }
            else if (item._itemType == ItemType.Health) hellmet._health = Math.Min(hellmet._maxHealth, hellmet._health + 50);
            else if (item._itemType == ItemType.BigHeart) (hellmet._isSuper, hellmet._maxHealth, hellmet._health) = (true, 200, 200);
            else (hellmet._weaponType, hellmet._ammo) = ((WeaponType)((int)item._itemType - 1), s_ammoPack[(int)item._itemType - 1]);
            _hellmets[picker] = hellmet;
            _despawnEvents.Add(new ItemDespawnEvent { EntityId = item._id });
        }
    }

    void BuildAndOpenBoxes()
    {
        for (int i = 0; i < _bases.Length; i++)
        {
            ref BaseState state = ref _bases[i];
            byte id = state._id;
            if (IsOut(i) || _boxes.Exists(b => b._ownerId == id) || _tick - state._lastBuildTick < Ticks(BoxBuildSeconds)) continue;
            state._lastBuildTick = _tick;
            _spawnEvents.Add(new BoxSpawnEvent { Position = WorldFactory.GroundPoint(this, state._constructionSurface._x, state._constructionSurface._y) });
        }
        foreach (var box in _boxes)
        {
            if (_tick - box._spawnTick < Ticks(BoxOpenSeconds)) continue;
            _despawnEvents.Add(new BoxDespawnEvent { EntityId = box._id });
            _spawnEvents.Add(new ItemSpawnEvent { Position = box._position + Up * 0.6f, LinearVelocity = Up * 2f, Type = _weaponSet.GetReward(box._boxOrderType) });
        }
    }

    // A tower shoots a rocket at the nearest enemy hellmet (on foot or in a vehicle) in range.
    void FireTowers()
    {
        for (int i = 0; i < _towers.Count; i++)
        {
            var tower = _towers[i];
            if (tower._health <= 0 || _tick < tower._reloadTick) continue;
            Vector3? aim = null; float best = TowerRange;
            foreach (var target in Targets(tower._ownerId))
                if (target.kind < 3 && FlatDistance(target.centre, tower._position) <= best) (aim, best) = (target.centre, FlatDistance(target.centre, tower._position));
            if (aim == null) continue;
            tower._reloadTick = _tick + Ticks(1.5f);
            _towers[i] = tower;
            var origin = tower._position + Up * 3f;
            _spawnEvents.Add(new ProjectileSpawnEvent { Position = origin, LinearVelocity = Vector3.Normalize(aim.Value - origin) * 16f, Type = ProjectileType.Bazooka, FromTower = true });
        }
    }

    // While its tower stands, a base gets a missing hellmet back after RespawnSeconds.
    void RespawnHellmets()
    {
        for (int i = 0; i < _bases.Length; i++)
        {
            ref BaseState state = ref _bases[i];
            byte id = state._id;
            int alive = _hellmets.FindAll(h => h._playerId == id && h._health > 0).Count;
            if (!HasTower(i) || alive >= _hellmetsPerBase) state._respawnTick = 0;
            else if (state._respawnTick == 0) state._respawnTick = _tick + Ticks(RespawnSeconds);
            else if (_tick >= state._respawnTick)
            {
                state._respawnTick = 0;
                _spawnEvents.Add(new HellmetSpawnEvent { PlayerId = id, Position = WorldFactory.HellmetSpawnPosition(this, i, alive) });
            }
        }
    }

    // Bots chase the nearest enemy hellmet (else the nearest enemy target) and shoot when close.
    Intent BotIntent(int baseIndex)
    {
        var state = _bases[baseIndex];
        var intent = new Intent { _tick = _tick, _playerId = state._id };
        var me = new HellmetState();
        if (state._activeHellmetIndex < 0 || GetHellmetById(state._hellmetIds[state._activeHellmetIndex], ref me) < 0) return intent;
        (int kind, float distance, Vector3 centre) best = (4, float.MaxValue, default);
        foreach (var target in Targets(state._id))
        {
            float distance = FlatDistance(target.centre, me._position);
            if (target.kind == 1 && best.kind != 1 || target.kind == 1 == (best.kind == 1) && distance < best.distance) best = (target.kind, distance, target.centre);
        }
        if (best.kind == 4 || best.distance < 0.01f) return intent;
        intent._aim = new Vector2(best.centre.X - me._position.X, best.centre.Z - me._position.Z) / best.distance;
        if (best.distance > 5f) intent._move = intent._aim * 0.8f;
        intent._fire = best.distance < 2f || (me._ammo > 0 && best.distance < 14f);
        intent._interact = me._vehicleId != 0;
        return intent;
    }
}
