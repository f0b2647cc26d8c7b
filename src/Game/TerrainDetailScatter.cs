using System;
using System.Collections.Generic;
using Hellmets.Core.ECS.Entities;
using UnityEngine;

namespace Hellmets.Game
{
    /// <summary>
    /// Scatters detail props (grass, rubble) over the terrain where a splatmap channel is strong,
    /// at the mesh height and never inside a cutout. Deterministic: the same map gives the same
    /// placement.
    /// </summary>
    public class TerrainDetailScatter : MonoBehaviour
    {
        /// <summary>
        /// One kind of prop and where it grows.
        /// </summary>
        [Serializable]
        public class DetailLayer
        {
            public GameObject prefab;

            [Tooltip("Splatmap-Kanal: 0 = r (Stein), 1 = g (Geroell), 2 = b (Eisen), 3 = a (Erde).")]
            [Range(0, 3)]
            public int channel;

            [Tooltip("Nur wo der Kanal diesen Anteil (0..1) uebersteigt.")]
            [Range(0f, 1f)]
            public float threshold = 0.5f;

            [Tooltip("Mittlere Anzahl Exemplare pro Zelle.")]
            public float density = 0.3f;

            [Tooltip("Zufaellige Skalierung zwischen x und y.")]
            public Vector2 scaleRange = new Vector2(0.8f, 1.2f);
        }

        [SerializeField] private DetailLayer[] layers = new DetailLayer[0];
        [SerializeField] private int seed = 1337;

        private DetailLayer[] _themeLayers;
        private readonly List<GameObject> _instances = new List<GameObject>();

        /// <summary>
        /// Null falls back to the own layers; an empty array scatters nothing.
        /// </summary>
        public void SetThemeLayers(DetailLayer[] themeLayers)
        {
            _themeLayers = themeLayers;
        }

        public void Build(World world, Texture2D splatmap, IReadOnlyList<Rect> cutouts)
        {
            foreach (GameObject instance in _instances)
            {
                if (instance)
                {
                    Destroy(instance);
                }
            }

            _instances.Clear();

            DetailLayer[] active = _themeLayers ?? layers;
            if (!splatmap || active == null)
            {
                return;
            }

            byte[,] heightMap = world._visualHeightMap;
            int cellsX = heightMap.GetLength(0) - 1;
            int cellsZ = heightMap.GetLength(1) - 1;
            var random = new System.Random(seed);

            foreach (DetailLayer layer in active)
            {
                if (layer == null || !layer.prefab)
                {
                    continue;
                }

                for (int z = 0; z < cellsZ; z++)
                for (int x = 0; x < cellsX; x++)
                {
                    // Whole instances per cell plus one more with the fractional chance, e.g.
                    // density 1.3 gives 1 and, three times in ten, 2.
                    int count = (int)layer.density + (random.NextDouble() < layer.density % 1f ? 1 : 0);
                    for (int i = 0; i < count; i++)
                    {
                        float gridX = x + (float)random.NextDouble();
                        float gridZ = z + (float)random.NextDouble();
                        float yaw = (float)random.NextDouble() * 360f;
                        float scale = Mathf.Lerp(layer.scaleRange.x, layer.scaleRange.y, (float)random.NextDouble());

                        if (InCutout(cutouts, gridX, gridZ) ||
                            Channel(splatmap, gridX / cellsX, gridZ / cellsZ, layer.channel) <= layer.threshold)
                        {
                            continue;
                        }

                        var position = new Vector3(gridX, MapRenderer.SampleMeshHeight(heightMap, gridX, gridZ), gridZ);
                        GameObject instance = Instantiate(layer.prefab, position, Quaternion.Euler(0f, yaw, 0f));
                        instance.transform.SetParent(transform, true);
                        instance.transform.localScale = layer.prefab.transform.localScale * scale;
                        instance.SetActive(true);
                        _instances.Add(instance);
                    }
                }
            }
        }

        /// <summary>
        /// Widened to whole cells, as MapRenderer cuts whole quads.
        /// </summary>
        private static bool InCutout(IReadOnlyList<Rect> cutouts, float gridX, float gridZ)
        {
            if (cutouts == null)
            {
                return false;
            }

            foreach (Rect area in cutouts)
            {
                if (gridX >= Mathf.FloorToInt(area.xMin) && gridX < Mathf.CeilToInt(area.xMax) &&
                    gridZ >= Mathf.FloorToInt(area.yMin) && gridZ < Mathf.CeilToInt(area.yMax))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Channel value 0..1 of the pixel under the normalised map position.
        /// </summary>
        private static float Channel(Texture2D splatmap, float u, float v, int channel)
        {
            Color pixel = splatmap.GetPixel(
                Mathf.Clamp((int)(u * splatmap.width), 0, splatmap.width - 1),
                Mathf.Clamp((int)(v * splatmap.height), 0, splatmap.height - 1));
            switch (channel)
            {
                case 0: return pixel.r;
                case 1: return pixel.g;
                case 2: return pixel.b;
                default: return pixel.a;
            }
        }
    }
}
