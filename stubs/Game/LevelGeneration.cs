// Stand-in for the game's LevelGeneration namespace: the built level as an object graph (floor, dimensions, layers, zones, areas, tiles, grid).
using AIGraph;
using UnityEngine;

namespace LevelGeneration
{
    using Il2CppSystem.Collections.Generic;

    public enum LG_LayerType : byte { MainLayer, SecondaryLayer, ThirdLayer }

    /// <summary>The level builder; its CurrentFloor is the level being played (set by the host or a test).</summary>
    public partial class Builder : MonoBehaviour
    {
        public Builder(IntPtr p) : base(p) { }
        public static LG_Floor CurrentFloor;
    }

    /// <summary>The whole level: its dimensions and every zone of every layer.</summary>
    public partial class LG_Floor : MonoBehaviour
    {
        public LG_Floor(IntPtr p) : base(p) { }
        public List<Dimension> m_dimensions = new();
        public List<LG_Zone> allZones = new();

        public Dimension MainDimension { get { GetDimension(eDimensionIndex.Reality, out var d); return d; } }

        public bool GetDimension(eDimensionIndex dimensionIndex, out Dimension dimension)
        {
            foreach (var d in m_dimensions) if (d != null && d.DimensionIndex == dimensionIndex) { dimension = d; return true; }
            dimension = null;
            return false;
        }
    }

    /// <summary>One dimension of the floor: its cell grid, tiles and navmesh.</summary>
    public partial class Dimension : Il2CppSystem.Object
    {
        /// <summary>Side of one grid cell in metres.</summary>
        public static float DIMENSION_CELL_SIZE = 64f;
        /// <summary>Height above the Reality dimension's origin that belongs to it.</summary>
        public static float DIMENSION_REALITY_VERTICAL_EXTENTS_UP = 500f;

        public eDimensionIndex DimensionIndex;
        public Vector3 Position;
        public LG_Grid Grid;
        public List<LG_Tile> Tiles = new();
        public float BoundsYUp, BoundsYDown;
        public UnityEngine.AI.NavMeshData NavmeshData;
        public AsyncOperation NavmeshOperation;
    }

    /// <summary>The cells of a dimension, m_sizeX by m_sizeZ, each m_cellDim wide, starting at m_gridPosition.</summary>
    public partial class LG_Grid : Il2CppSystem.Object
    {
        private readonly LG_Cell[,] m_cells;
        public Vector3 m_gridPosition;
        public float m_cellDim, m_cellDimHalf;
        public int m_sizeX, m_sizeZ;

        public LG_Grid(int sizeX, int sizeZ, float cellDim, Vector3 gridPosition)
        {
            m_sizeX = sizeX; m_sizeZ = sizeZ; m_cellDim = cellDim; m_cellDimHalf = cellDim / 2f; m_gridPosition = gridPosition;
            m_cells = new LG_Cell[sizeX, sizeZ];
            for (int x = 0; x < sizeX; x++) for (int z = 0; z < sizeZ; z++) m_cells[x, z] = new LG_Cell();
        }

        public LG_Cell GetCell(int x, int z) => x >= 0 && z >= 0 && x < m_sizeX && z < m_sizeZ ? m_cells[x, z] : null;
    }

    /// <summary>One grid cell; m_grouping is the tile that covers it.</summary>
    public partial class LG_Cell : Il2CppSystem.Object
    {
        public LG_Tile m_grouping;
    }

    /// <summary>A placed tile; m_geoRoot is its geomorph.</summary>
    public partial class LG_Tile : Il2CppSystem.Object
    {
        public LG_Geomorph m_geoRoot;
    }

    /// <summary>A layer (main, secondary, third) of the level.</summary>
    public partial class LG_Layer : Il2CppSystem.Object
    {
        public LG_LayerType m_type;
    }

    /// <summary>A zone: its areas, course nodes, terminals and item distribution.</summary>
    public partial class LG_Zone : MonoBehaviour
    {
        public LG_Zone(IntPtr p) : base(p) { }
        public int Alias;
        public string AliasName => "ZONE_" + Alias;
        public eLocalZoneIndex LocalIndex;
        public eDimensionIndex DimensionIndex;
        public LG_Layer m_layer;
        public LG_Layer Layer => m_layer;
        public List<LG_Area> m_areas = new();
        public List<AIG_CourseNode> m_courseNodes = new();
        public List<LG_ComputerTerminal> TerminalsSpawnedInZone = new();
        /// <summary>The gate the zone is entered through (null for the first zone).</summary>
        public LG_Gate m_sourceGate;
        public LG_ZoneDistribution DistributionData, DistributionDataFallback;

        /// <summary>Mean position of the zone's areas (the zone's own position when it has none).</summary>
        public Vector3 CenterPosition
        {
            get
            {
                Vector3 sum = Vector3.zero; int n = 0;
                foreach (var a in m_areas) if (a != null) { sum += a.transform.position; n++; }
                return n > 0 ? sum / n : transform.position;
            }
        }
    }

    /// <summary>The navigation label of an area (e.g. the suffix letter shown on signs).</summary>
    public partial class LG_NavInfo : Il2CppSystem.Object
    {
        public string Suffix;
    }

    public enum LG_AreaSize { Small, Medium, Large, Huge }

    /// <summary>An area (room) of a zone inside a geomorph.</summary>
    public partial class LG_Area : MonoBehaviour
    {
        public LG_Area(IntPtr p) : base(p) { }
        public LG_AreaSize m_size;
        public Vector3 Position;
        /// <summary>World bounds of the area's renderers.</summary>
        public Bounds m_bounds;
        public float m_voxelCoverage;
        public LG_AreaAIGraphSource m_groupSource;
        public LG_Zone m_zone;
        public LG_Geomorph m_geomorph;
        public AIG_CourseNode m_courseNode;
        public LG_NavInfo m_navInfo;
        public List<LG_MarkerSpawnerGroup> m_markerSpawnerGroups = new();

        /// <summary>Build step of the area: links its geomorph and AI graph source, takes its position and renderer bounds.</summary>
        public void Setup()
        {
            m_geomorph = GetComponentInParent<LG_Geomorph>();
            m_groupSource = GetComponentInChildren<LG_AreaAIGraphSource>(true);
            Position = transform.position;
            bool any = false;
            m_bounds = new Bounds(Position, Vector3.zero);
            foreach (var r in GetComponentsInChildren<Renderer>(true))
            {
                if (!any) { m_bounds = r.bounds; any = true; } else m_bounds.Encapsulate(r.bounds);
            }
        }

        /// <summary>Floor area covered by the area's bounds (x by z).</summary>
        public float GetCoverage() => m_bounds.size.x * m_bounds.size.z;

        /// <summary>Writes the nav label onto the area's signs; signs are not drawn here, so nothing is kept.</summary>
        public void PopulateWithSigns() { }

        /// <summary>Takes a marker spawner out of every group of this area.</summary>
        public void RemoveMarkerSpawner(LG_MarkerSpawner spawner)
        {
            foreach (var g in m_markerSpawnerGroups) g?.m_spawners.Remove(spawner);
        }
    }

    /// <summary>A geomorph (tile prefab instance) holding areas.</summary>
    public partial class LG_Geomorph : MonoBehaviour
    {
        public LG_Geomorph(IntPtr p) : base(p) { }
        public List<LG_Area> m_areas = new();
        public AIG_GeomorphNodeVolume m_nodeVolume;

        /// <summary>Collects the LG_Area components below the geomorph and points them back at it.</summary>
        public void ScanChildrenAreas()
        {
            m_areas.Clear();
            foreach (var a in GetComponentsInChildren<LG_Area>(true)) { m_areas.Add(a); a.m_geomorph = this; }
        }
    }
}
