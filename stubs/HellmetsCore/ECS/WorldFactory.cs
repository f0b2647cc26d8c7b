// Stand-in for the game's shared core library (Hellmets.Core): plain replacement with simple rules, written from the client's calls.
using System;
using System.Numerics;
using Hellmets.Core.ECS.Enums;
using Hellmets.Core.ECS.MathTypes;
using Hellmets.Core.ECS.Types;

namespace Hellmets.Core.ECS.Entities;
public static class WorldFactory
{
    public const int PrototypeSize = 48;
    static readonly (int x, int z)[] s_baseCentres = { (8, 8), (39, 39), (39, 8), (8, 39) };

    public static World Build(string mapName, int playerCount, int hellmetsPerBase, WeaponSetId weaponSet, int durationTicks, byte[] teams, bool spawnTowers, bool[] botFlags)
    {
        if (!string.IsNullOrEmpty(mapName) && mapName != "Prototype") throw new ArgumentException($"Unknown map '{mapName}' (known: Prototype)", nameof(mapName));
        if (playerCount < 1 || playerCount > s_baseCentres.Length) throw new ArgumentOutOfRangeException(nameof(playerCount), playerCount, "1 to 4 players");
        var world = new World
        {
            _visualHeightMap = BuildPrototypeHeightMap(),
            _bases = new BaseState[playerCount],
            _weaponSet = WeaponSet.Create(weaponSet),
            _endTick = Math.Max(durationTicks, 0),
            _hellmetsPerBase = Math.Clamp(hellmetsPerBase, 1, 4),
        };
        for (int i = 0; i < playerCount; i++)
        {
            var (x, z) = s_baseCentres[i];
            int towardCorner = x < PrototypeSize / 2 ? -1 : 1, towardCornerZ = z < PrototypeSize / 2 ? -1 : 1;
            byte team = teams != null && i < teams.Length && teams[i] != 0 ? teams[i] : (byte)(teams == null ? i + 1 : 128 + i);
            world._bases[i] = new BaseState
            {
                _id = (byte)(i + 1), _team = team, _isBot = botFlags != null && i < botFlags.Length && botFlags[i],
                _activeHellmetIndex = -1, _hellmetIds = new byte[4],
                _constructionSurface = new ShortVector2(x, z),
                _baseHousePosition = new ShortVector2(x + 3 * towardCorner, z + 3 * towardCornerZ),
            };
            for (int h = 0; h < world._hellmetsPerBase; h++)
                world.SpawnHellmet(world.GetFreeId(), (byte)(i + 1), HellmetSpawnPosition(world, i, h), false);
            if (spawnTowers) world.SpawnTower(world.GetFreeId(), (byte)(i + 1), GroundPoint(world, x - 4 * towardCorner, z - 4 * towardCornerZ));
            world._bases[i]._activeHellmetIndex = 0;
        }
        int middle = PrototypeSize / 2;
        if (playerCount <= 2) world.SpawnVehicle(world.GetFreeId(), GroundPoint(world, middle, middle), VehicleType.Tank);
        else
        {
            world.SpawnVehicle(world.GetFreeId(), GroundPoint(world, middle - 3, middle), VehicleType.Tank);
            world.SpawnVehicle(world.GetFreeId(), GroundPoint(world, middle + 3, middle), VehicleType.Tank);
        }
        var set = world._weaponSet;
        ItemType[] items = { ItemType.Ammo, ItemType.Health, set.GetReward(BoxOrderType.Weapon1), set.GetReward(BoxOrderType.Weapon2) };
        (int x, int z)[] spots = { (middle, middle - 8), (middle, middle + 8), (middle - 8, middle), (middle + 8, middle) };
        for (int i = 0; i < items.Length; i++)
            world.SpawnItem(world.GetFreeId(), GroundPoint(world, spots[i].x, spots[i].z), items[i], Vector3.Zero);
        return world;
    }

    public static Vector3 HellmetSpawnPosition(World world, int baseIndex, int slot)
    {
        var house = world._bases[baseIndex]._baseHousePosition;
        return GroundPoint(world, house._x + (slot % 2 == 0 ? 1.5f : -1.5f), house._y + (slot < 2 ? 1.5f : -1.5f));
    }

    public static Vector3 GroundPoint(World world, float x, float z) => new Vector3(x, world.GetGroundHeight(x, z), z);

    // Rolling hills from sin/cos, flattened around the bases and the middle; heights in 1/8 world units.
    static byte[,] BuildPrototypeHeightMap()
    {
        var map = new byte[PrototypeSize, PrototypeSize];
        float middle = PrototypeSize / 2f;
        for (int x = 0; x < PrototypeSize; x++)
            for (int z = 0; z < PrototypeSize; z++)
            {
                float hills = 24 + 14 * MathF.Sin(x * 0.3f) * MathF.Cos(z * 0.23f) + 6 * MathF.Sin((x + z) * 0.11f);
                float flat = Math.Min(Distance(x, z, middle, middle) / 6f, 1f);
                foreach (var (bx, bz) in s_baseCentres) flat = Math.Min(flat, Math.Clamp((Distance(x, z, bx, bz) - 6f) / 3f, 0f, 1f));
                map[x, z] = (byte)Math.Clamp(MathF.Round(24 + (hills - 24) * flat), 0, 255);
            }
        return map;
    }

    static float Distance(float x, float z, float x2, float z2) => MathF.Sqrt((x - x2) * (x - x2) + (z - z2) * (z - z2));
}
