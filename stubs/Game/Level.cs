// Stand-in for the game's level side: zones, areas, course nodes and portals, doors, terminals and
// other level objects, the map data the game's map is built from, and MapDetails, whose Extract and
// OnLevelCleanup the plug-in patches. The example host fills them from its level file.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace AIGraph
{
    public sealed class AIG_INode : Il2CppSystem.Object
    {
        public Vector3 Position;
    }

    public sealed class AIG_NodeCluster : Il2CppSystem.Object
    {
        public Il2CppSystem.Collections.Generic.List<AIG_INode> m_nodes = new();
    }

    public sealed class AIG_CoursePortal : Il2CppSystem.Object
    {
        public AIG_CourseNode m_nodeA, m_nodeB;
        public bool m_hasPosition;
        public Vector3 m_position;
        public Vector3 Position => m_hasPosition ? m_position : ((m_nodeA?.Position ?? Vector3.zero) + (m_nodeB?.Position ?? Vector3.zero)) * .5f;
    }

    public sealed class AIG_CourseNode : Il2CppSystem.Object
    {
        /// <summary>every course node of the level; null before a level is built.</summary>
        public static Il2CppSystem.Collections.Generic.List<AIG_CourseNode> s_allNodes;
        public LevelGeneration.LG_Area m_area;
        public LevelGeneration.LG_Zone m_zone;
        public AIG_NodeCluster m_nodeCluster = new();
        public Il2CppSystem.Collections.Generic.List<AIG_CoursePortal> m_portals = new();
        public Il2CppReferenceArray<LevelGeneration.LG_Ladder> m_laddersInNode = new(0);
        public Vector3 Position;
    }
}

namespace LevelGeneration
{
    public sealed class LG_NavInfo : Il2CppSystem.Object
    {
        public string PrefixLong = "ZONE";
        public int Number;
        public string Suffix = "";
    }

    public sealed class LG_Zone : MonoBehaviour
    {
        public LG_NavInfo NavInfo = new();
    }

    public sealed class LG_Area : MonoBehaviour
    {
        public LG_Zone m_zone;
        public LG_NavInfo m_navInfo = new();
    }

    public sealed class LG_Ladder : Il2CppSystem.Object
    {
        public bool m_enemyClimbingOnly;
        public Vector3 BaseCenterPos;
        public Vector3 m_ladderTop;
    }

    public enum eDoorStatus
    {
        None, Closed, Open, Opening, Closing, Destroyed, DestroyedOpen, NotDestroyed, ErrorLocked, PowerOffLocked, BulkheadLocked, BulkheadError
    }

    public sealed class LG_TerminalItem : MonoBehaviour
    {
        public string TerminalItemKey = "";
    }

    /// <summary>what keeps a door shut until it is met: its key, the generator powering it, its bulkhead
    /// controller, a lock with no key, the alarm opening it sets off and whether that alarm is loud.</summary>
    public sealed class LG_DoorLocks : Il2CppSystem.Object
    {
        public string m_keyItem, m_powerGenerator, m_bulkheadDC, m_alarm;
        public bool m_noKey, m_alarmLoud;
    }

    public sealed class LG_WeakDoor : MonoBehaviour
    {
        public eDoorStatus LastStatus;
        public LG_DoorLocks m_locks = new();
    }

    public sealed class LG_SecurityDoor : MonoBehaviour
    {
        public eDoorStatus LastStatus;
        public LG_DoorLocks m_locks = new();
        public LG_TerminalItem m_terminalItem;
    }

    public sealed class LG_ComputerTerminal : MonoBehaviour { public string PublicName = ""; }
    public sealed class LG_PowerGenerator_Core : MonoBehaviour { public string PublicName = ""; }
    public sealed class LG_DisinfectionStation : MonoBehaviour { public string m_itemKey = ""; }
    public sealed class LG_BulkheadDoorController_Core : MonoBehaviour { public LG_TerminalItem m_terminalItem; }
}

public sealed class MapDetails : MonoBehaviour
{
    /// <summary>the level's navmesh, made by Extract from what the level holds.</summary>
    public Mesh m_navmesh;
    /// <summary>what Extract makes the navmesh of; the host fills it.</summary>
    public Mesh Source;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Extract() => m_navmesh = Source;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnLevelCleanup() => m_navmesh = null;
}
