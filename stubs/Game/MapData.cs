// Stand-in for the game's map data: the things its own map knows per zone and area, the icons it
// keeps in sync, the players' ping slots, and the items lying in the level.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

public enum eCM_GuiObjectStatus
{
    None, Active, Inactive, Complete, DoorClosed, DoorOpening, DoorOpen, DoorClosedAndLocked, DoorClosedAndLocked_PowerOff,
    DoorClosedAndLocked_CommunicationError, DoorAtError, DoorDestroyed
}

public enum eNavMarkerStatus { Hidden, Visible }

public enum eNavMarkerStyle
{
    None, Enemy_Marker_Ping, Enemy_Boss_Ping, Enemy_Mega_Ping, Enemy_Nemesis_Ping, Enemy_Spitter_Ping, Enemy_BirdBoss_Ping, Enemy_Alarm_Ping, Enemy_Shadow_Ping,
    Exit, Exit_MAIN, Exit_ELEVATOR, Exit_BULKHEAD, Disinfection, Generator, PowerCell, Resource_locker, Resource_box, Terminal, LogFile, KeyItem_terminal,
    Resource_ammo, Resource_health, KeyItem, KeyItem_Cylinder, KeyItem_Plant, Disease_pack, KeyItem_Artefact, KeyItem_Datasphere, KeyItem_Powercell, Misc,
    Notification, Resource, Scan, PlayerPingLookat
}

public enum ePickupItemStatus { PlacedInLevel, PickedUp }

public struct pPickupItemState { public ePickupItemStatus status; }

public sealed class LG_PickupItem_Sync : MonoBehaviour
{
    public pPickupItemState State;
    public pPickupItemState GetCurrentState() => State;
}

public class ItemInLevel : MonoBehaviour
{
    public string PublicName = "";
    public LG_PickupItem_Sync GetSyncComponent() => GetComponent<LG_PickupItem_Sync>();
}

public struct pNavMarkerState
{
    public Vector3 worldPos;
    public eNavMarkerStatus status;
    public eNavMarkerStyle style;
}

public sealed class NavMarkerStateReplicator : Il2CppSystem.Object { public pNavMarkerState State; }

public sealed class SyncedNavMarkerWrapper : Il2CppSystem.Object { public NavMarkerStateReplicator m_stateReplicator = new(); }

namespace CellMenu
{
    public sealed class CM_MapDataObj : Il2CppSystem.Object
    {
        public string name = "";
        public Vector3 worldPos;
        public Vector3 worldFwd = Vector3.forward;
        public uint StoredGUIObjID;
        /// <summary>the level object the map reveals it by.</summary>
        public GameObject RevealerBase;
    }

    public sealed class CM_MapAreaData : Il2CppSystem.Object
    {
        public Il2CppReferenceArray<CM_MapDataObj> m_doorDatas = new(0), m_resourceLockerDatas = new(0), m_resourceBoxDatas = new(0),
            m_computerTerminalDatas = new(0), m_ladderDatas = new(0), m_signDatas = new(0), m_disinfectionDatas = new(0),
            m_powerGeneratorDatas = new(0), m_bulkheadDoorControllerDatas = new(0);
    }

    public sealed class CM_MapZoneData : Il2CppSystem.Object
    {
        public Il2CppReferenceArray<CM_MapAreaData> m_areaDatas = new(0);
    }

    public class CM_SyncedGUIObject : Il2CppSystem.Object
    {
        public eCM_GuiObjectStatus Status;
        public Vector3 WorldPos;
    }

    public sealed class CM_MapItemData : Il2CppSystem.Object
    {
        public string name = "";
        public bool HasLocatorID;
        public string LocatorKey = "";
    }

    public class CM_SyncedGUIItem : CM_SyncedGUIObject { public CM_MapItemData m_data; }
    public sealed class CM_MapPlayerGUIItem : CM_SyncedGUIItem { }

    public sealed class MapDataManager
    {
        public static MapDataManager Current { get; set; }
        public Il2CppSystem.Collections.Generic.List<CM_MapZoneData> m_mapZoneDatas = new();
        public Il2CppSystem.Collections.Generic.Dictionary<uint, CM_SyncedGUIObject> m_syncedGUIObjects = new();
    }
}
