// Stand-in for the game's shared core library (Hellmets.Core): plain replacement with simple rules, written from the client's calls.
using System;
using System.Numerics;
using Hellmets.Core.ECS.Enums;
using Hellmets.Core.ECS.MathTypes;
using Hellmets.Core.ECS.Types;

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
    public int _score, _deaths, _towersDestroyed, _lastBuildTick, _respawnTick;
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

public struct ItemState
{
    public byte _id;
    public Vector3 _position, _linearVelocity;
    public ItemType _itemType;
}

public struct VehicleState
{
    public byte _id, _driverId;
    public VehicleType _vehicleType;
    public Vector3 _position;
    public float _rotationBottom, _throttle, _steering;
    public Vector2 _rotationTop;
    public int _health, _reloadTick;
}

public struct TowerState
{
    public byte _id, _ownerId;
    public Vector3 _position;
    public int _health, _reloadTick;
}

public struct ProjectileState
{
    public byte _id, _playerId, _ownerBaseId;
    public Vector3 _position, _linearVelocity;
    public ProjectileType _projectileType;
    public PredictionId _predictionId;
    public bool _ownerIsSuper, _fromTower;
    public int _spawnTick;
}

public struct BoxState
{
    public byte _id, _ownerId;
    public Vector3 _position;
    public BoxOrderType _boxOrderType;
    public int _spawnTick;
}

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
