using System;
using System.Collections.Generic;
using Hellmets.Core.ECS;
using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.MathTypes;
using UnityEngine;
using UnityEngine.Rendering;

namespace Hellmets.Game
{
	/// <summary>
	/// Draws the terrain mesh from the world's visual height map, keeps its splatmap and detail
	/// scatter in step, and applies a map theme. One grid unit per cell horizontally; a height step
	/// of 1 is 0.125 world units.
	/// </summary>
	public class MapRenderer : MonoBehaviour
	{
        [SerializeField] private MeshRenderer meshRenderer;
        [SerializeField] private MeshCollider meshCollider;
        [SerializeField] private MeshFilter   meshFilter;

        // Theme off while terrain work runs against the project's own terrain
        // shader: that way the material set in The inspector stays untouched
        // even when a backdrop scene brings a theme along.
        [Tooltip("Aus, waehrend am eigenen Terrain-Shader gearbeitet wird: " +
                 "das im Inspector gesetzte Material bleibt dann unangetastet," +
                 " auch wenn eine Kulissenszene ein Theme mitbringt. An, damit" +
                 " jede Karte ihr eigenes Terrain-Material bekommt (Standardverhalten).")]
        [SerializeField] private bool applyThemeMaterial = true;

        // ------------------------------------------------------------------
        // Splatmap
        //
        // Painted once and cached: terrain colour mix, the rings around the
        // bases and the debris on the slopes are all noise driven, so
        // repainting every frame would only burn time. ApplyTheme and
        // RegenerateSplatmap throw it away.
        // ------------------------------------------------------------------

        [Header("Splatmap")]

        [Tooltip("Erzeugt die Kontroll-Textur fuer Hellmets/TerrainSplat aus" +
                 " der Hoehenkarte. Abschalten, wenn stattdessen eine von Hand" +
                 " gemalte Textur im Material steckt.")]
        [SerializeField] private bool generateSplatmap = true;

        [Tooltip("Aufloesung der Splatmap in Pixeln pro Grid-Zelle. 4 reicht fuer" +
                 " weiche Uebergaenge; hoehere Werte kosten nur Speicher, keine Laufzeit.")]
        [Range(1, 16)]
        [SerializeField] private int pixelsPerCell = 4;

        [Tooltip("Standardwerte fuer alle Karten. Ein MapTheme kann sie pro" +
                 " Karte ueberschreiben.")]
        [SerializeField] private SplatmapSettings splatmap = new SplatmapSettings();

        [Tooltip("Optional. Streut Gras und Geroell anhand der fertigen Splatmap.")]
        [SerializeField] private TerrainDetailScatter detailScatter;

        private bool              _mapCreated;
        private Texture2D         _splatmap;
        private MaterialPropertyBlock _propertyBlock;
        private World             _lastWorld;

        // Splatmap settings of the current theme, null for the defaults.
        private SplatmapSettings  _themeSplatmap;

        // ------------------------------------------------------------------
        // Base positions set from outside (SetBaseSites). When set, they
        // replace the world's own bases for the splatmap.
        // ------------------------------------------------------------------
        private ShortVector2[]      _baseSites;
        /// <summary>
        /// The height map the current mesh was built from, compared by reference in DrawMap to skip
        /// unchanged frames.
        /// </summary>
        private byte[, ]            _builtHeightMap;

        /// <summary>
        /// Never null: ApplyCutouts swaps a null list for an empty array, so Count can be read
        /// without checks.
        /// </summary>
        private IReadOnlyList<Rect> _cutoutAreas = Array.Empty<Rect>();

        /// <summary>
        /// A theme's settings win over the inspector defaults; MapTheme.Splatmap is null unless the
        /// theme overrides them.
        /// </summary>
        private SplatmapSettings ActiveSplatmap => _themeSplatmap ?? splatmap;

        /// <summary>
        /// Only read while painting, so new sites take effect on the next repaint, after the cached
        /// splatmap is dropped. Passing null returns to the world's own bases.
        /// </summary>
        public void SetBaseSites(ShortVector2[] sites)
        {
            _baseSites = sites;
        }
        
        public void DrawMap(World world)
        {
	        _lastWorld = world;

	        // Must be at least 2 x 2 samples: the mesh and the samplers all work on cells, one
	        // fewer than samples per axis.
	        var heightMap = world._visualHeightMap;

	        // This gets called every frame; a changed height map comes as a
	        // new array, so "did it really change" comes down to the reference.
	        if (ReferenceEquals(heightMap, _builtHeightMap)) return;

	        _builtHeightMap = heightMap;

            // The first build creates the mesh and hands it to the collider as well. Later builds
            // only move vertices, so the grid size is taken to stay fixed for the life of this
            // renderer.
            if (!_mapCreated)
            {
	            var mesh = BuildMesh(heightMap);
	            meshFilter.mesh   = mesh;
                meshCollider.sharedMesh = mesh;
                _mapCreated = true;
            }
            else
            {
                // Only the filter's mesh is updated here; the collider keeps the mesh it was given
                // on the first build.
                UpdateMesh(meshFilter.mesh, heightMap);
            }

            // Repaint is skipped while a splatmap is cached, so this mostly re-pushes the property
            // block and rebuilds the detail scatter.
            if (generateSplatmap)
                ApplySplatmap(world);
        }

        /// <summary>
        /// Applies a map's theme to the terrain: its detail layers, its
        /// splatmap settings and its material. A material without the
        /// control property gets a warning instead of silence.
        /// </summary>
        public void ApplyTheme(MapTheme theme)
        {
            if (!theme) return;

            if (detailScatter)
                detailScatter.SetThemeLayers(theme.DetailLayers);

            // Null when the theme keeps the defaults, which falls back to the inspector settings.
            _themeSplatmap = theme.Splatmap;

            // The cached texture was painted with the old settings; drop it
            // so the next build repaints.
            if (_splatmap)
            {
                Destroy(_splatmap);
                _splatmap = null;
            }

            if (applyThemeMaterial && theme.TerrainMaterial)
                meshRenderer.sharedMaterial = theme.TerrainMaterial;

            // Returns before repainting: a material without _Control would not show the splatmap
            // anyway.
            if (generateSplatmap && !meshRenderer.sharedMaterial.HasProperty(ControlId))
            {
                Debug.LogWarning(
                    $"[MapRenderer] Material '{meshRenderer.sharedMaterial.name}' kennt kein _Control " +
                    "-- die Splatmap bleibt wirkungslos. Shader Hellmets/TerrainSplat verwenden.");
                return;
            }

            // No world drawn yet means the first DrawMap paints with the new settings instead.
            if (generateSplatmap && _lastWorld != null)
                ApplySplatmap(_lastWorld);
        }

        /// <summary>
        /// Rebuilds the mesh with triangles omitted over the given quads, so
        /// the head-on view into the burrows shows through. An empty or null
        /// list is stored but leaves the current mesh as it is.
        /// </summary>
        public void ApplyCutouts(IReadOnlyList<Rect> areas)
        {
	        _cutoutAreas = areas ?? Array.Empty<Rect>();

            // Cutouts given before the first DrawMap are stored and applied by the next
            // ApplyCutouts call; DrawMap itself never applies them.
            if (!_mapCreated || _builtHeightMap == null || _cutoutAreas.Count == 0) return;

            // Only the filter gets the cut mesh; the collider keeps the uncut surface. A mesh this
            // replaces is destroyed unless the collider still holds it.
            var replaced = meshFilter.sharedMesh;
            meshFilter.mesh = BuildMesh(_builtHeightMap, BuildCutoutMask(_builtHeightMap, _cutoutAreas));
            if (replaced != meshCollider.sharedMesh) Destroy(replaced);

            // The burrows cut through the dressing as well.
            if (generateSplatmap && detailScatter && _lastWorld != null)
                detailScatter.Build(_lastWorld, _splatmap, _cutoutAreas);
        }

        /// <summary>
        /// One flag per quad, true inside a burrow's shaft. Clamped to the
        /// terrain, so slightly oversized world rects cut exactly the wall.
        /// </summary>
        private static bool[, ] BuildCutoutMask(byte[, ] heightMap, IReadOnlyList<Rect> areas)
        {
            var cellsX = heightMap.GetLength(0) - 1;
            var cellsZ = heightMap.GetLength(1) - 1;
            var mask   = new bool[cellsX, cellsZ];

            foreach (var area in areas)
            {
                // The min is clamped to cellsX - 1 but the max to cellsX, so a rect overhanging an
                // edge still covers the last cell. Example: xMin 2.3, xMax 4.1 on a 10-cell row
                // marks cells 2, 3 and 4.
                var minX = Mathf.Clamp(Mathf.FloorToInt(area.xMin), 0, cellsX - 1);
                var maxX = Mathf.Clamp(Mathf.CeilToInt(area.xMax), 0, cellsX);
                var minZ = Mathf.Clamp(Mathf.FloorToInt(area.yMin), 0, cellsZ - 1);
                var maxZ = Mathf.Clamp(Mathf.CeilToInt(area.yMax), 0, cellsZ);

                // Exclusive upper bound, so a rect of zero width marks no cells.
                for (var z = minZ; z < maxZ; z++)
                for (var x = minX; x < maxX; x++)
                    mask[x, z] = true;
            }

            return mask;
        }

        private void OnDestroy()
        {
	        // Textures made at runtime are not collected with the component; this frees the cached
	        // splatmap.
	        if (_splatmap) Destroy(_splatmap);
        }

        /// <summary>
        /// Throws the cached splatmap away and paints a fresh one from the
        /// current settings. Play Mode only, once a map has been drawn.
        /// </summary>
        [ContextMenu("Splatmap neu erzeugen")]
        private void RegenerateSplatmap()
        {
            if (_lastWorld == null)
            {
                Debug.LogWarning("[MapRenderer] Noch keine Karte gezeichnet -- im Play Mode erneut versuchen.");
                return;
            }

            if (_splatmap)
            {
                Destroy(_splatmap);
                _splatmap = null;
            }

            ApplySplatmap(_lastWorld);
        }
        
        /// <summary>
        /// Updates vertex buffer only. Triangles and UVs stay untouched.
        /// </summary>
        /// <param name="mesh"></param>
        /// <param name="heightMap"></param>
        private void UpdateMesh(Mesh mesh, byte[, ] heightMap)
        {
	        var rx = heightMap.GetLength(0);
	        var rz = heightMap.GetLength(1);

	        // The vertex order must match BuildMesh, index z * rx + x, and the array is only the
	        // right size if the grid keeps its dimensions.
	        var vertices = mesh.vertices;
	        
	        for (var z = 0; z < rz; z++)
	        {
		        for (var x = 0; x < rx; x++)
		        {
			        var index = z * rx + x;
			        // Same scale as BuildMesh: height byte 16 becomes y = 2.
			        vertices[index].y = heightMap[x, z] * 0.125f;
		        }
	        }
	        
	        mesh.vertices = vertices;
	        mesh.RecalculateNormals();
	        mesh.RecalculateTangents();
        }

        /// <summary>
        /// Grid mesh with one vertex per height sample. Each quad is split
        /// along the diagonal whose corner heights differ less; quads flagged
        /// in the cutout mask are left out.
        /// </summary>
        public static Mesh BuildMesh(byte[, ] heightMap, bool[, ] cutout = null)
        {
	        // Array dimension 0 runs along x, dimension 1 along z, throughout this class.
	        var rx = heightMap.GetLength(0);
	        var rz = heightMap.GetLength(1);
	        
            var cx = rx - 1;
            var cz = rz - 1;

            // Vertices
            var vertices = new Vector3[rx * rz];
            var uvs      = new Vector2[vertices.Length];

            for (var z = 0; z < rz; z++)
            {
	            for (var x = 0; x < rx; x++)
	            {
		            var index = z * rx + x;
		            vertices[index] = new Vector3(x, heightMap[x, z] * 0.125f, z);
		            // UVs run 0 to 1 across the whole grid, matching the splatmap that covers the
		            // full map once.
		            uvs[index]      = new Vector2((float)x / (rx - 1), (float)z / (rz - 1));
	            }
            }

            // Triangles
            var triangles = new int[cx * cz * 6];
            var ti = 0;

            for (var z = 0; z < cz; z++)
            {
	            for (var x = 0; x < cx; x++)
	            {
		            // Skipped quads leave their vertices in place but unused, so UpdateMesh
		            // indexing still holds.
		            if (cutout != null && cutout[x, z]) continue;

		            var i00 = z * rx + x;
		            var i10 = i00 + 1;
		            var i01 = (z + 1) * rx + x;
		            var i11 = i01 + 1;

		            var h00 = vertices[i00].y;
		            var h10 = vertices[i10].y;
		            var h01 = vertices[i01].y;
		            var h11 = vertices[i11].y;

		            // Split along the diagonal whose corner heights differ
		            // less; ties take the i10-i01 diagonal.
		            if (SplitsAlongRisingDiagonal(h00, h10, h01, h11))
		            {
			            // Winding i00, i01, i10 makes the faces point upward toward +y in Unity's
			            // clockwise front face order.
			            triangles[ti++] = i00;
			            triangles[ti++] = i01;
			            triangles[ti++] = i10;

			            triangles[ti++] = i10;
			            triangles[ti++] = i01;
			            triangles[ti++] = i11;
		            }
		            else
		            {
			            triangles[ti++] = i00;
			            triangles[ti++] = i01;
			            triangles[ti++] = i11;

			            triangles[ti++] = i00;
			            triangles[ti++] = i11;
			            triangles[ti++] = i10;
		            }
	            }
            }
            
            // Resize if some cutouts are masked
            if (ti < triangles.Length) Array.Resize(ref triangles, ti);
            
            // Build mesh
            // 32-bit indices, as grids from 256 x 256 samples on have more vertices than 16 bits
            // can address.
            var mesh = new Mesh
            {
	            indexFormat = IndexFormat.UInt32,
	            vertices  = vertices,
	            triangles = triangles,
	            uv        = uvs
            };
            
            // Normals are recomputed from the final triangles, so edges along cutouts shade from
            // one side only.
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();

            return mesh;
        }

        /// <summary>
        /// True when the heights along the h10 - h01 diagonal differ no more
        /// than along h00 - h11; the quad's triangles then meet along
        /// h10 - h01. Equal differences are split that way as well.
        /// </summary>
        private static bool SplitsAlongRisingDiagonal(float h00, float h10, float h01, float h11)
        {
	        return Mathf.Abs(h10 - h01) <= Mathf.Abs(h00 - h11);
        }

        /// <summary>
        /// Height of the baked terrain mesh at a continuous grid position --
        /// the same piecewise-planar surface BuildMesh produces. Clamped to
        /// the grid, so off-map targets get the edge height instead of garbage.
        /// </summary>
        public static float SampleMeshHeight(byte[, ] heightMap, float gridX, float gridZ)
        {
	        var cellsX = heightMap.GetLength(0) - 1;
	        var cellsZ = heightMap.GetLength(1) - 1;

	        // Cast truncates toward zero, so negative coordinates land in cell 0 and the clamps
	        // below hold them to the edge.
	        var x = Mathf.Clamp((int)gridX, 0, cellsX - 1);
	        var z = Mathf.Clamp((int)gridZ, 0, cellsZ - 1);

	        // The fraction is clamped so positions past the far edge read the edge corner, not an
	        // extrapolated height.
	        var fx = Mathf.Clamp01(gridX - x);
	        var fz = Mathf.Clamp01(gridZ - z);

	        var h00 = heightMap[x,     z];
	        var h10 = heightMap[x + 1, z];
	        var h01 = heightMap[x,     z + 1];
	        var h11 = heightMap[x + 1, z + 1];

	        float height;

	        // Must choose the same diagonal as BuildMesh for the same corners, or sampled heights
	        // drift off the visible surface. Comparing bytes here and scaled floats there gives
	        // the same order, since both scale by the same factor.
	        if (SplitsAlongRisingDiagonal(h00, h10, h01, h11))
	        {
		        // Lower triangle ABC: a + (b - a) * fx + (c - a) * fz,
		        // upper triangle DCB: d + (c - d) * fx1 + (b - d) * fz1.
		        height = fx + fz <= 1f
			        ? h00 + (h10 - h00) * fx + (h01 - h00) * fz
			        : h11 + (h01 - h11) * (1f - fx) + (h10 - h11) * (1f - fz);
	        }
	        else if (fz >= fx)
	        {
		        // Falling split, triangle ACD.
		        height = h00 + (h11 - h01) * fx + (h01 - h00) * fz;
	        }
	        else
	        {
		        // Falling split, triangle ADB.
		        height = h00 + (h10 - h00) * fx + (h11 - h10) * fz;
	        }

	        // Interpolated in raw height units, scaled once at the end.
	        return height * 0.125f;
        }

        /// <summary>
        /// (Re)pushes the splat map to the shared terrain material through a
        /// property block -- no material instance per map; the texture is
        /// created on first use and cached for every following build. Also
        /// feeds the detail scatter, which reads the same splatmap.
        /// </summary>
        private void ApplySplatmap(World world)
        {
	        if (!_splatmap)
		        _splatmap = BuildSplatmap(world);

	        // GetPropertyBlock first keeps any other values already set on the renderer's block.
	        _propertyBlock ??= new MaterialPropertyBlock();
	        meshRenderer.GetPropertyBlock(_propertyBlock);
	        _propertyBlock.SetTexture(ControlId, _splatmap);
	        meshRenderer.SetPropertyBlock(_propertyBlock);

	        if (detailScatter)
		        detailScatter.Build(world, _splatmap, _cutoutAreas);
        }

        /// <summary>
        /// Paints the terrain dressing from the height Map: stone where the
        /// grid is flat, dirt on the relief edges, iron around the bases and
        /// earth tones around the map center. One weighted pass sets all four
        /// channels at once (base / dirt / iron / earth).
        /// </summary>
        private Texture2D BuildSplatmap(World world)
        {
	        var heightMap = world._visualHeightMap;
	        var settings  = ActiveSplatmap;
	        var cellsX    = heightMap.GetLength(0) - 1;
	        var cellsZ    = heightMap.GetLength(1) - 1;
	        // Clamped to 16 to 2048 per side. Example: 64 cells at 4 pixels per cell give 256
	        // pixels; 1000 cells at 4 would be capped at 2048.
	        var width     = Mathf.Clamp(cellsX * pixelsPerCell, 16, 2048);
	        var height    = Mathf.Clamp(cellsZ * pixelsPerCell, 16, 2048);

	        var relief = BuildReliefMap(heightMap, cellsX, cellsZ, settings.debrisSpread);
	        
	        var pixels  = new Color32[width * height];
	        
	        var centerX = cellsX * 0.5f;
	        var centerZ = cellsZ * 0.5f;

	        for (var y = 0; y < height; y++)
	        {
		        for (var x = 0; x < width; x++)
		        {
			        // Pixel centers mapped onto grid space: pixel i covers the
			        // grid coordinate i * (cells / res), and bilinear filtering
			        // stitches neighbouring pixels back together.
			        var gridX = (x + 0.5f) / width  * cellsX;
			        var gridZ = (y + 0.5f) / height * cellsZ;

			        // Two independent noise fields: one for the base rings,
			        // one for the debris and the center ring.
			        var noise  = Mathf.PerlinNoise(gridX / settings.noiseScale,       gridZ / settings.noiseScale) - 0.5f;
			        // The offsets shift the second field away from the first so both do not rise
			        // and fall together.
			        var noiseB = Mathf.PerlinNoise(gridX / settings.noiseScale + 71.3f, gridZ / settings.noiseScale + 19.7f) - 0.5f;

			        var weightBase  = 1f;
			        var reliefHere  = SampleRelief(relief, cellsX, cellsZ, gridX, gridZ);

			        // Debris gathers on relief edges; debrisSprinkle lets the
			        // noise scatter it onto flat ground as well.
			        var weightDirt    = Mathf.Clamp01(reliefHere) * settings.debrisAtEdges;
			        var sprinkleBias  = Mathf.Lerp(Mathf.Clamp01(reliefHere), 1f, settings.debrisSprinkle);
			        // Noise can push dirt below zero; Max keeps it non-negative so the channels
			        // stay valid.
			        weightDirt        = Mathf.Max(0f, weightDirt + noiseB * settings.noiseStrength * sprinkleBias);

			        var weightIron  = 0f;
			        
			        // Counted per pixel. A site array shorter than the world's bases simply means
			        // fewer rings.
			        var bases       = _baseSites != null ? _baseSites.Length : world._bases.Length;
			        
			        for (var b = 0; b < bases; b++)
			        {
				        // Every base, however many the map has.
				        var home      = _baseSites != null ? _baseSites[b] : world._bases[b]._constructionSurface;
				        var dirX      = gridX - home._x;
				        var dirZ      = gridZ - home._y;
				        var distance  = Mathf.Sqrt(dirX * dirX + dirZ * dirZ);
				        var falloff   = settings.baseRadius + noise * settings.noiseStrength * settings.baseFalloff;

				        // Full iron inside baseRadius, fading to none over baseFalloff. Example:
				        // radius 6, falloff 4, a distance of 8 gives 0.5. A baseFalloff of 0
				        // divides by zero.
				        weightIron = Mathf.Max(weightIron, 1f - Mathf.Clamp01((distance - falloff) / settings.baseFalloff));
			        }

			        // Earth tones around the map center; a center radius of 0
			        // switches the ring off.
			        var weightEarth = 0f;

			        if (settings.centerRadius > 0f)
			        {
				        var dirX     = gridX - centerX;
				        var dirZ     = gridZ - centerZ;
				        var distance = Mathf.Sqrt(dirX * dirX + dirZ * dirZ);
				        var falloff  = settings.centerRadius + noiseB * settings.noiseStrength * settings.centerFalloff;

				        // Same fade as the base rings; only the strongest base counts, while the
				        // centre ring is a single ring.
				        weightEarth = 1f - Mathf.Clamp01((distance - falloff) / settings.centerFalloff);
			        }

			        // Bases take their ring before the earth does, and there is
			        // only so much surface to go around.
			        weightEarth *= 1f - weightIron;

			        // Stone keeps the weight the overlays leave over.
			        var weightTotal = Mathf.Clamp01(weightIron + weightEarth);
			        weightBase     *= 1f - weightTotal;
			        // Nothing left at all: fall back to stone.

			        var total = weightBase + weightDirt + weightIron + weightEarth;
			        
			        // Guards the division below; with all weights near zero the pixel becomes pure
			        // stone.
			        if (total < 0.0001f)
			        {
				        weightBase = 1f;
				        total      = 1f;
			        }

			        // Normalises the four weights to sum to about 255. Example: base 0.5, dirt 0.5
			        // gives 127 each; byte truncation can leave the sum a little short.
			        var norm = 255f / total;
			        
			        // Channels: base, dirt, iron, earth.
			        pixels[y * width + x] = new Color32(
				        (byte)Mathf.Clamp(weightBase  * norm, 0f, 255f),
				        (byte)Mathf.Clamp(weightDirt  * norm, 0f, 255f),
				        (byte)Mathf.Clamp(weightIron  * norm, 0f, 255f),
				        (byte)Mathf.Clamp(weightEarth * norm, 0f, 255f));
		        }
	        }

	        // Linear data with mipmaps, clamped at the edges and filtered
	        // bilinearly, so the channels blend smoothly between pixels.
	        var controlMap = new Texture2D(width, height, TextureFormat.RGBA32, true, linear: true)
	        {
		        name       = "TerrainSplat (generiert)",
		        wrapMode   = TextureWrapMode.Clamp,
		        filterMode = FilterMode.Bilinear
	        };

	        controlMap.SetPixels32(pixels);
	        // Apply uploads the pixels and builds the mip chain; without it the GPU copy stays
	        // empty.
	        controlMap.Apply();
	        return controlMap;
        }

        // ------------------------------------------------------------------
        // Debris map
        //
        // Relief per grid cell: the height span of a cell's four corners,
        // spread to a neighbourhood of debrisSpread cells and fading with
        // distance.
        // ------------------------------------------------------------------

		private static float[] BuildReliefMap(byte[, ] heightMap, int cellsX, int cellsZ, float debrisSpread)
		{
			var relief = new float[cellsX * cellsZ];
			// At least one cell of reach, even when debrisSpread is 0.
			var reach  = Mathf.Max(1, Mathf.CeilToInt(debrisSpread));

			for (var z = 0; z < cellsZ; z++)
			for (var x = 0; x < cellsX; x++)
			{
				var best = 0f;

				for (var dz = -reach; dz <= reach; dz++)
				for (var dx = -reach; dx <= reach; dx++)
				{
					var nx = x + dx;
					var nz = z + dz;
					if (nx < 0 || nz < 0 || nx >= cellsX || nz >= cellsZ) continue;

					var cell = CellRelief(heightMap, nx, nz);
					if (cell <= 0f) continue;

					var distance = Mathf.Sqrt(dx * dx + dz * dz);
					// Strength falls linearly to zero at debrisSpread cells. Example: spread 3, a
					// neighbour 1.5 cells away passes half of its relief. The small floor avoids
					// dividing by zero.
					var strength = 1f - Mathf.Clamp01(distance / Mathf.Max(debrisSpread, 0.001f));
					best = Mathf.Max(best, cell * strength);
				}

				// The result is held to 0..1, so a span of 8 height units or more counts as full
				// relief.
				relief[z * cellsX + x] = Mathf.Clamp01(best);
			}

			return relief;
		}

		private static float CellRelief(byte[, ] heightMap, int cx, int cz)
		{
			var h0 = heightMap[cx,     cz];
			var h1 = heightMap[cx + 1, cz];
			var h2 = heightMap[cx,     cz + 1];
			var h3 = heightMap[cx + 1, cz + 1];

			var flattest = Mathf.Min(Mathf.Min(h0, h1), Mathf.Min(h2, h3));
			var steepest = Mathf.Max(Mathf.Max(h0, h1), Mathf.Max(h2, h3));

			// Relief is in world units. Example: corners 0, 8, 8, 16 give (16 - 0) * 0.125 = 2.
			return (steepest - flattest) * 0.125f;
		}

		// Bilinear over the cell lattice: cell i is centered at grid i + 0.5,
		// so the relief blends smoothly between cells.
		private static float SampleRelief(float[] relief, int cellsX, int cellsZ, float gridX, float gridZ)
		{
			// The upper clamp keeps x0 below cellsX - 1 so x1 stays a valid, distinct cell, except
			// on a one-cell map where both are 0.
			var fx = Mathf.Clamp(gridX - 0.5f, 0f, cellsX - 1.001f);
			var fz = Mathf.Clamp(gridZ - 0.5f, 0f, cellsZ - 1.001f);

			var x0 = (int)fx;
			var z0 = (int)fz;
			var x1 = Mathf.Min(x0 + 1, cellsX - 1);
			var z1 = Mathf.Min(z0 + 1, cellsZ - 1);

			var tx = fx - x0;
			var tz = fz - z0;

			var a = relief[z0 * cellsX + x0];
			var b = relief[z0 * cellsX + x1];
			var c = relief[z1 * cellsX + x0];
			var d = relief[z1 * cellsX + x1];

			return Mathf.Lerp(Mathf.Lerp(a, b, tx), Mathf.Lerp(c, d, tx), tz);
		}

		private static readonly int ControlId = Shader.PropertyToID("_Control");

	}
}
