// Stand-in for the game's AIGraph namespace (and AIG_Voxelation): the level's navigation graph of course nodes, node clusters, nodes and portals.
using IL = Il2CppSystem.Collections.Generic;
using LevelGeneration;
using UnityEngine;

namespace AIGraph
{
    public enum AIG_SurfaceType { Ground = 0, Ladder = 1, Jump = 2 }

    /// <summary>One walkable point of the graph, linked to its neighbours.</summary>
    public partial class AIG_INode : Il2CppSystem.Object
    {
        public Vector3 Position;
        public int ClusterID;
        public bool BelongsToGate;
        public IL.List<AIG_INode> m_links = new();
        public IL.List<AIG_INode> Links => m_links;
    }

    /// <summary>A node placed by the voxel scan, standing in one pillar.</summary>
    public partial class AIG_VoxelNode : AIG_INode
    {
        public AIG_SurfaceType SurfaceType;
        public bool IsTraversable = true;
    }

    /// <summary>The voxel nodes stacked over one grid column of a voxel volume.</summary>
    public partial class AIG_VoxelNodePillar : Il2CppSystem.Object
    {
        public IL.List<AIG_VoxelNode> m_nodes = new();

        /// <summary>The node between minY and maxY nearest to the middle of that range.</summary>
        public bool TryGetVoxelNode(float minY, float maxY, out AIG_VoxelNode node)
        {
            node = null;
            float mid = (minY + maxY) * 0.5f, best = float.MaxValue;
            foreach (var n in m_nodes)
            {
                if (n == null || n.Position.y < minY || n.Position.y > maxY) continue;
                float d = Mathf.Abs(n.Position.y - mid);
                if (d < best) { best = d; node = n; }
            }
            return node != null;
        }
    }

    /// <summary>A grid of pillars (m_countX by m_countZ, m_voxelSize wide) from m_cornerOffset.</summary>
    public partial class AIG_VoxelNodeVolume : Il2CppSystem.Object
    {
        public int m_countX, m_countZ;
        public float m_voxelSize = 1f;
        public Vector3 m_volumeSize, m_cornerOffset, m_cornerOffsetRound;
        public float m_minY, m_maxY, m_edgeSens, m_slopeSens;
        /// <summary>The pillars by grid position [x, z]; null where nothing stands.</summary>
        public AIG_VoxelNodePillar[,] m_pillars;

        public void GetGridPosition(Vector3 pos, ref int x, ref int z)
        {
            x = Mathf.FloorToInt((pos.x - m_cornerOffset.x) / m_voxelSize);
            z = Mathf.FloorToInt((pos.z - m_cornerOffset.z) / m_voxelSize);
        }

        public Vector3 GetWorldPosition_Pillar(int x, int z)
            => new(m_cornerOffset.x + (x + 0.5f) * m_voxelSize, m_cornerOffset.y, m_cornerOffset.z + (z + 0.5f) * m_voxelSize);

        public bool TryGetPillar(Vector3 pos, out AIG_VoxelNodePillar pillar)
        {
            int x = 0, z = 0;
            GetGridPosition(pos, ref x, ref z);
            pillar = m_pillars != null && x >= 0 && z >= 0 && x < m_countX && z < m_countZ && x < m_pillars.GetLength(0) && z < m_pillars.GetLength(1) ? m_pillars[x, z] : null;
            return pillar != null;
        }
    }

    /// <summary>A volume of the level the graph is built in.</summary>
    public partial class AIG_NodeVolume : MonoBehaviour
    {
        public AIG_NodeVolume(IntPtr p) : base(p) { }
        public eDimensionIndex DimensionIndex;
        /// <summary>World-space box of the volume.</summary>
        public Bounds m_bounds;
        public Vector3 Position => m_bounds.center;
        public Vector3 Size => m_bounds.size;
        public IL.List<AIG_NodeCluster> m_nodeClusters = new();
    }

    /// <summary>The node volume of one geomorph (tile), holding its voxel grid.</summary>
    public partial class AIG_GeomorphNodeVolume : AIG_NodeVolume
    {
        public AIG_GeomorphNodeVolume(IntPtr p) : base(p) { }
        public float m_voxelSize = 1f;
        public Transform m_sizeOverrideTransform;
        public AIG_VoxelNodeVolume m_voxelNodeVolume;

        /// <summary>The volume of the tile covering pos: grid cell of the dimension, its tile, the tile's geomorph.</summary>
        public static bool TryGetGeomorphVolume(int floorID, eDimensionIndex dimensionIndex, Vector3 pos, ref AIG_GeomorphNodeVolume volume)
        {
            volume = null;
            var floor = Builder.CurrentFloor;
            if (floor == null || !floor.GetDimension(dimensionIndex, out var dim) || dim?.Grid == null) return false;
            var g = dim.Grid;
            var cell = g.GetCell(Mathf.FloorToInt((pos.x - g.m_gridPosition.x) / g.m_cellDim), Mathf.FloorToInt((pos.z - g.m_gridPosition.z) / g.m_cellDim));
            var geo = cell?.m_grouping?.m_geoRoot;
            volume = geo != null ? geo.m_nodeVolume : null;
            return volume != null;
        }

        /// <summary>The node of the pillar under position nearest to its height.</summary>
        public bool TryGetCloseNode(Vector3 position, ref AIG_INode node, bool onlyTraversable)
        {
            node = null;
            if (m_voxelNodeVolume == null || !m_voxelNodeVolume.TryGetPillar(position, out var pillar)) return false;
            float best = float.MaxValue;
            foreach (var n in pillar.m_nodes)
            {
                if (n == null || (onlyTraversable && !n.IsTraversable)) continue;
                float d = Mathf.Abs(n.Position.y - position.y);
                if (d < best) { best = d; node = n; }
            }
            return node != null;
        }
    }

    /// <summary>The nodes of one course node, registered by ID.</summary>
    public partial class AIG_NodeCluster : Il2CppSystem.Object
    {
        private static readonly System.Collections.Generic.List<AIG_NodeCluster> s_all = new();
        public static int MAX_PLACEMENT = 64;

        public AIG_NodeCluster() { ID = s_all.Count; s_all.Add(this); }

        public int ID;
        public Vector3 Position;
        public AIG_CourseNode m_courseNode;
        public AIG_CourseNode CourseNode => m_courseNode;
        public AIG_NodeVolume m_nodeVolume;
        public IL.List<AIG_INode> m_nodes = new();
        public IL.List<AIG_INode> m_reachableNodes = new();

        public static bool TryGetNodeCluster(int id, out AIG_NodeCluster cluster)
        {
            cluster = id >= 0 && id < s_all.Count ? s_all[id] : null;
            return cluster != null;
        }
        public static int GetAllNodeClustersCount() => s_all.Count;
    }

    /// <summary>Settings of the node cluster build.</summary>
    public partial class LG_BuildNodeCluster : Il2CppSystem.Object
    {
        public static int MIN_ITERATION = 3;
        public static int MaxPillarNodeCount = 8;
        public static int MaxLinkCount = 8;
        public static float LinkTolerance = 0.5f;
        public static float VoxelSize = 1f;
    }

    /// <summary>A room-sized piece of the level graph (one per area), linked to others by portals.</summary>
    public partial class AIG_CourseNode : Il2CppSystem.Object
    {
        private static int s_nextID;

        public AIG_CourseNode() { NodeID = s_nextID++; m_playerCoverage = new AIG_PlayerCoverageData { m_owner = this }; }

        public int NodeID;
        public Vector3 Position;
        public LG_Area m_area;
        public LG_Zone m_zone;
        public Dimension m_dimension;
        /// <summary>The layer (main, secondary, third) of the node's zone.</summary>
        public LG_LayerType LayerType => m_zone != null && m_zone.Layer != null ? m_zone.Layer.m_type : LG_LayerType.MainLayer;
        public AIG_NodeCluster m_nodeCluster;
        /// <summary>The culling system's node for this course node.</summary>
        public CullingSystem.C_Node m_cullNode;
        public IL.List<AIG_CoursePortal> m_portals = new();
        public AIG_PlayerCoverageData m_playerCoverage;
        /// <summary>The enemies standing in this course node (kept by EnemyAgent.CourseNode).</summary>
        public IL.List<Enemies.EnemyAgent> m_enemiesInNode = new();

        /// <summary>The game's lookup chain: geomorph volume at pos, its voxel pillar, a voxel node within
        /// searchDistance of pos's height, that node's cluster and the cluster's course node.</summary>
        public static bool TryGetCourseNode(eDimensionIndex dimensionIndex, Vector3 pos, float searchDistance, out AIG_CourseNode courseNode)
        {
            courseNode = null;
            AIG_GeomorphNodeVolume vol = null;
            if (!AIG_GeomorphNodeVolume.TryGetGeomorphVolume(0, dimensionIndex, pos, ref vol) || vol?.m_voxelNodeVolume == null) return false;
            if (!vol.m_voxelNodeVolume.TryGetPillar(pos, out var pillar)) return false;
            if (!pillar.TryGetVoxelNode(pos.y - searchDistance, pos.y + searchDistance, out var node)) return false;
            if (!AIG_NodeCluster.TryGetNodeCluster(node.ClusterID, out var cluster)) return false;
            courseNode = cluster.CourseNode;
            return courseNode != null;
        }
    }

    /// <summary>The link between two course nodes (an opening, maybe with a gate and door).</summary>
    public partial class AIG_CoursePortal : Il2CppSystem.Object
    {
        public AIG_CourseNode m_nodeA, m_nodeB;
        public bool m_hasPosition;
        public Vector3 m_position;
        public Vector3 Position => m_position;
        public LG_Gate m_gate;
        public bool m_hasGate => m_gate != null;
        /// <summary>The door spawned in the portal's gate, if any.</summary>
        public iLG_Door_Core m_door => m_gate != null ? m_gate.SpawnedDoor : null;
        /// <summary>Graph nodes found on the A and B side of the opening.</summary>
        public bool checkedForNodes, hasNodes;
        public IL.List<AIG_INode> aNodes = new(), bNodes = new();
        /// <summary>Passable unless its gate holds a closed door.</summary>
        public bool IsTraversable => m_gate == null || m_gate.IsTraversable;
        /// <summary>Whether the portal joins two different zones.</summary>
        public bool IsZonePortal => m_nodeA != null && m_nodeB != null && m_nodeA.m_zone != m_nodeB.m_zone;

        public AIG_CourseNode GetOppositeNode(AIG_CourseNode node) => node == m_nodeA ? m_nodeB : node == m_nodeB ? m_nodeA : null;
    }

    /// <summary>How far the players are from one course node, in course nodes.</summary>
    public partial class AIG_PlayerCoverageData : Il2CppSystem.Object
    {
        public AIG_CourseNode m_owner;

        /// <summary>Portal steps from the owner node to the nearest node holding a living player; -1 when none is reachable.</summary>
        public int GetNodeDistanceToPlayer()
        {
            var withPlayer = new HashSet<AIG_CourseNode>();
            foreach (var p in Player.PlayerManager.PlayerAgentsInLevel) if (p != null && p.Alive && p.CourseNode != null) withPlayer.Add(p.CourseNode);
            if (m_owner == null || withPlayer.Count == 0) return -1;
            var dist = new Dictionary<AIG_CourseNode, int> { [m_owner] = 0 };
            var queue = new Queue<AIG_CourseNode>();
            queue.Enqueue(m_owner);
            while (queue.Count > 0)
            {
                var n = queue.Dequeue();
                if (withPlayer.Contains(n)) return dist[n];
                foreach (var portal in n.m_portals)
                {
                    var o = portal?.GetOppositeNode(n);
                    if (o != null && !dist.ContainsKey(o)) { dist[o] = dist[n] + 1; queue.Enqueue(o); }
                }
            }
            return -1;
        }
    }
}

namespace AIG_Voxelation
{
    /// <summary>The voxel scan of one node volume, run a few columns per frame.</summary>
    public partial class AIG_VoxelVolume : Il2CppSystem.Object
    {
        public static int m_iterationCount = 64;
        public static float m_preferredTimeMeasure = 0.005f;
        public static float yStep = 0.5f;

        public Vector3 m_position, m_cornerPosition, m_size, m_halfExtents, m_diamondExtents;
        public int m_countX, m_countZ, m_currentX, m_currentZ, it, currentIt, totalCount;
        public float m_voxelSize, m_minY, m_maxY, m_groundOffset, m_slopeSens, m_edgeSens, m_edgePadding, m_timeMeasure, m_oneItMeasure;
        public int m_blockingLayer, m_moverHelperLayer;

        /// <summary>Takes the volume's box and voxel size and starts at the first column.</summary>
        public void Setup(AIGraph.AIG_GeomorphNodeVolume volume)
        {
            m_position = volume.Position;
            m_size = volume.Size;
            m_voxelSize = volume.m_voxelSize;
            m_halfExtents = m_size * 0.5f;
            m_cornerPosition = volume.m_bounds.min;
            m_minY = volume.m_bounds.min.y;
            m_maxY = volume.m_bounds.max.y;
            m_countX = Mathf.CeilToInt(m_size.x / m_voxelSize);
            m_countZ = Mathf.CeilToInt(m_size.z / m_voxelSize);
            m_currentX = m_currentZ = currentIt = totalCount = 0;
        }

        /// <summary>Steps over up to m_iterationCount columns; true once every column is done.</summary>
        public bool GatherVoxelsUpdate()
        {
            for (it = 0; it < m_iterationCount && m_currentZ < m_countZ; it++)
            {
                currentIt++; totalCount++;
                if (++m_currentX >= m_countX) { m_currentX = 0; m_currentZ++; }
            }
            return m_currentZ >= m_countZ;
        }
    }
}
