// The host's level: read from a plain-text file (see sample.level), it fills the stand-in game
// objects the plug-in reads: zones, areas and their course nodes, the navmesh the game's map
// extracts, doors, terminals and the other things of the game's map data, the players, their HUD,
// the map page and the settings page.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using AIGraph;
using CellMenu;
using LevelGeneration;
using Player;
using SNetwork;
using UnityEngine;

namespace Host;

public sealed class Level
{
    /// <summary>One floor rectangle of an area, at a height.</summary>
    public sealed record Floor(LG_Area Area, AIG_CourseNode Node, float Y, float X0, float Z0, float X1, float Z1)
    {
        public bool Holds(float x, float z) => x >= X0 && x <= X1 && z >= Z0 && z <= Z1;
    }

    public readonly List<Floor> Floors = new();
    public readonly Dictionary<string, PlayerAgent> Players = new();
    public readonly List<(int Frame, string[] Words)> Script = new();
    public readonly List<GameObject> Made = new();
    public readonly Dictionary<string, GameObject> Items = new();
    public int Frames = 120;
    public float Pings = 10;
    public int Dots = 500;
    public MapDetails Map;

    private readonly Dictionary<int, LG_Zone> _zones = new();
    private readonly Dictionary<string, (LG_Area Area, AIG_CourseNode Node)> _areas = new();
    private readonly Dictionary<LG_Area, CM_MapAreaData> _data = new();
    private uint _ids = 100;

    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>The level in the file, built as the game builds one; the map's navmesh not yet extracted.</summary>
    public static Level Read(string path)
    {
        var level = new Level();
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.Split('#')[0].Trim();
            if (line.Length == 0) continue;
            var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w[0] == "at") level.Script.Add((int.Parse(w[1]), w[2..]));
            else level.Add(w);
        }
        level.Finish();
        return level;
    }

    GameObject Make(string name, Vector3 at = default)
    {
        var go = new GameObject(name);
        go.transform.position = at;
        Made.Add(go);
        return go;
    }

    void Add(string[] w)
    {
        switch (w[0])
        {
            case "frames": Frames = int.Parse(w[1]); break;
            case "plugin": break; // loaded by Program before the level
            case "zone":
            {
                var zone = Make("zone " + w[1]).AddComponent<LG_Zone>();
                zone.NavInfo = new LG_NavInfo { Number = int.Parse(w[1]), PrefixLong = w.Length > 2 ? string.Join(' ', w[2..]) : "ZONE" };
                _zones[zone.NavInfo.Number] = zone;
                break;
            }
            case "area": // area <zone> <letter> <height> <x0> <z0> <x1> <z1>
            {
                var key = w[1] + w[2];
                if (!_areas.TryGetValue(key, out var a))
                {
                    var zone = _zones[int.Parse(w[1])];
                    var area = Make("area " + key).AddComponent<LG_Area>();
                    area.m_zone = zone;
                    area.m_navInfo = new LG_NavInfo { Number = zone.NavInfo.Number, Suffix = w[2] };
                    a = (area, new AIG_CourseNode { m_area = area, m_zone = zone });
                    _areas[key] = a;
                    _data[area] = new CM_MapAreaData();
                }
                Floors.Add(new Floor(a.Area, a.Node, F(w[3]), F(w[4]), F(w[5]), F(w[6]), F(w[7])));
                break;
            }
            case "door": // door <weak|security> <closed|open|locked> <x> <y> <z> <fx> <fz> [key|generator|bulkhead NAME | alarm NAME [loud] | nokey]
            {
                var at = new Vector3(F(w[3]), F(w[4]), F(w[5]));
                var go = Make("door", at);
                var need = w.Length > 8 ? w[8] : "";
                var status = w[2] switch { "open" => eDoorStatus.Open, "locked" => need == "generator" ? eDoorStatus.PowerOffLocked : need == "bulkhead" ? eDoorStatus.BulkheadLocked : eDoorStatus.ErrorLocked, _ => eDoorStatus.Closed };
                var locks = new LG_DoorLocks { m_noKey = need == "nokey", m_alarmLoud = w.Length > 10 && w[10] == "loud" };
                var name = w.Length > 9 ? w[9] : null;
                switch (need) { case "key": locks.m_keyItem = name; break; case "generator": locks.m_powerGenerator = name; break; case "bulkhead": locks.m_bulkheadDC = name; break; case "alarm": locks.m_alarm = name; break; }
                if (w[1] == "security")
                {
                    var door = go.AddComponent<LG_SecurityDoor>();
                    (door.LastStatus, door.m_locks) = (status, locks);
                    door.m_terminalItem = go.AddComponent<LG_TerminalItem>();
                    door.m_terminalItem.TerminalItemKey = "SEC_DOOR_" + _ids;
                }
                else
                {
                    var door = go.AddComponent<LG_WeakDoor>();
                    (door.LastStatus, door.m_locks) = (status, locks);
                }
                var gui = w[2] switch { "open" => eCM_GuiObjectStatus.DoorOpen, "locked" => eCM_GuiObjectStatus.DoorClosedAndLocked, _ => eCM_GuiObjectStatus.DoorClosed };
                var fwd = new Vector3(F(w[6]), 0, F(w[7]));
                Thing("door", at, fwd, go, gui, "");
                // The two areas the door joins, a metre and a half either side, open to each other.
                var (a, b) = (At(at - fwd.normalized * 1.5f), At(at + fwd.normalized * 1.5f));
                if (a != null && b != null)
                {
                    var portal = new AIG_CoursePortal { m_nodeA = a.Node, m_nodeB = b.Node, m_hasPosition = true, m_position = at };
                    a.Node.m_portals.Add(portal);
                    b.Node.m_portals.Add(portal);
                }
                break;
            }
            case "terminal": // terminal <name> <x> <y> <z> [log PLAYER]: a log there that player still needs, as LogTracker knows
            {
                var go = Make(w[1], Pos(w, 2));
                go.AddComponent<LG_ComputerTerminal>().PublicName = w[1];
                Thing("terminal", Pos(w, 2), Vector3.forward, go, eCM_GuiObjectStatus.None, "");
                if (w.Length > 6 && w[5] == "log") LogTracker.Api.Needed[_ids] = w[6];
                break;
            }
            case "item": // item <name> <x> <y> <z>: an item lying in the level, to be picked up
            {
                var go = Make(w[1], Pos(w, 2));
                go.AddComponent<ItemInLevel>().PublicName = w[1];
                go.AddComponent<Collider>();
                go.AddComponent<LG_PickupItem_Sync>();
                Items[w[1]] = go;
                break;
            }
            case "pings": Pings = F(w[1]); break; // how long the game shows a ping, in seconds
            case "dots": Dots = int.Parse(w[1]); break; // how many dots a line on the game's map holds
            case "locker": case "box": case "sign": // <kind> <x> <y> <z> [the status the game's map reports, e.g. Inactive once emptied]
                Thing(w[0], Pos(w, 1), Vector3.forward, Make(w[0], Pos(w, 1)), w.Length > 4 ? Enum.Parse<eCM_GuiObjectStatus>(w[4]) : eCM_GuiObjectStatus.None, "");
                break;
            case "generator": case "disinfection": case "bulkhead": // <kind> <name> <x> <y> <z>
            {
                var go = Make(w[1], Pos(w, 2));
                if (w[0] == "generator") go.AddComponent<LG_PowerGenerator_Core>().PublicName = w[1];
                else if (w[0] == "disinfection") go.AddComponent<LG_DisinfectionStation>().m_itemKey = w[1];
                else (go.AddComponent<LG_BulkheadDoorController_Core>().m_terminalItem = go.AddComponent<LG_TerminalItem>()).TerminalItemKey = w[1];
                Thing(w[0], Pos(w, 2), Vector3.forward, go, eCM_GuiObjectStatus.None, "");
                break;
            }
            case "ladder": // ladder <x> <y> <z> <top>
            {
                var at = Pos(w, 1);
                var ladder = new LG_Ladder { BaseCenterPos = at, m_ladderTop = at + Vector3.up * F(w[4]) };
                Thing("ladder", at, Vector3.forward, null, eCM_GuiObjectStatus.None, "");
                var floor = At(at);
                if (floor != null) floor.Node.m_laddersInNode = floor.Node.m_laddersInNode.Append(ladder).ToArray();
                break;
            }
            case "player": // player <name> <local|bot|remote> <r> <g> <b> <x> <y> <z>
            {
                var go = Make(w[1], Pos(w, 6));
                var agent = go.AddComponent<PlayerAgent>();
                agent.Owner = new SNet_Player { NickName = w[1], IsLocal = w[2] == "local", IsBot = w[2] == "bot", PlayerColor = new Color(F(w[3]), F(w[4]), F(w[5])), Slot = Players.Count, PlayerAgent = agent };
                Players[w[1]] = agent;
                break;
            }
            default: throw new InvalidDataException($"level file: '{w[0]}' is not a line the host knows");
        }
    }

    static Vector3 Pos(string[] w, int i) => new(F(w[i]), F(w[i + 1]), F(w[i + 2]));

    /// <summary>The floor under a point: the rectangle holding it whose height is nearest.</summary>
    public Floor At(Vector3 p) =>
        Floors.Where(f => f.Holds(p.x, p.z) && Math.Abs(f.Y - p.y) < 3f).OrderBy(f => Math.Abs(f.Y - p.y)).FirstOrDefault();

    void Thing(string kind, Vector3 at, Vector3 fwd, GameObject revealer, eCM_GuiObjectStatus status, string name)
    {
        var floor = At(at) ?? Floors.First();
        var data = _data[floor.Area];
        var obj = new CM_MapDataObj { name = name, worldPos = at, worldFwd = fwd, StoredGUIObjID = ++_ids, RevealerBase = revealer };
        ref var list = ref data.m_ladderDatas;
        switch (kind)
        {
            case "door": list = ref data.m_doorDatas; break;
            case "locker": list = ref data.m_resourceLockerDatas; break;
            case "box": list = ref data.m_resourceBoxDatas; break;
            case "terminal": list = ref data.m_computerTerminalDatas; break;
            case "sign": list = ref data.m_signDatas; break;
            case "disinfection": list = ref data.m_disinfectionDatas; break;
            case "generator": list = ref data.m_powerGeneratorDatas; break;
            case "bulkhead": list = ref data.m_bulkheadDoorControllerDatas; break;
        }
        list = list.Append(obj).ToArray();
        if (status != eCM_GuiObjectStatus.None)
            Synced[obj.StoredGUIObjID] = new CM_SyncedGUIObject { Status = status, WorldPos = at };
    }

    private readonly Dictionary<uint, CM_SyncedGUIObject> Synced = new();

    /// <summary>The course nodes with a node every 2 m over their floors, the navmesh of those floors in 2 m
    /// squares, the map data by zone, and the players in the level.</summary>
    void Finish()
    {
        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        foreach (var f in Floors)
        {
            int nx = Math.Max(1, (int)MathF.Round((f.X1 - f.X0) / 2)), nz = Math.Max(1, (int)MathF.Round((f.Z1 - f.Z0) / 2));
            int first = vertices.Count;
            for (int i = 0; i <= nx; i++)
                for (int j = 0; j <= nz; j++)
                {
                    var p = new Vector3(f.X0 + (f.X1 - f.X0) * i / nx, f.Y, f.Z0 + (f.Z1 - f.Z0) * j / nz);
                    vertices.Add(p);
                    if (i < nx && j < nz)
                        f.Node.m_nodeCluster.m_nodes.Add(new AIG_INode { Position = p + new Vector3((f.X1 - f.X0) / nx / 2, 0, (f.Z1 - f.Z0) / nz / 2) });
                }
            for (int i = 0; i < nx; i++)
                for (int j = 0; j < nz; j++)
                {
                    int a = first + i * (nz + 1) + j, b = a + nz + 1;
                    triangles.AddRange(new[] { a, a + 1, b, b, a + 1, b + 1 });
                }
            f.Node.Position = new Vector3((f.X0 + f.X1) / 2, f.Y, (f.Z0 + f.Z1) / 2);
        }
        AIG_CourseNode.s_allNodes = new();
        foreach (var (_, node) in _areas.Values) AIG_CourseNode.s_allNodes.Add(node);

        var md = new MapDataManager();
        foreach (var zone in _zones.Values)
            md.m_mapZoneDatas.Add(new CM_MapZoneData { m_areaDatas = _areas.Values.Where(a => a.Area.m_zone == zone).Select(a => _data[a.Area]).ToArray() });
        foreach (var (id, obj) in Synced) md.m_syncedGUIObjects[id] = obj;
        MapDataManager.Current = md;

        Map = Make("map details").AddComponent<MapDetails>();
        Map.Source = new Mesh { name = "navmesh", vertices = vertices.ToArray(), triangles = triangles.ToArray() };

        PlayerManager.PlayerAgentsInLevel.Clear();
        foreach (var agent in Players.Values)
        {
            PlayerManager.PlayerAgentsInLevel.Add(agent);
            agent.CourseNode = At(agent.Position)?.Node;
        }
        var local = Players.Values.FirstOrDefault(a => a.Owner.IsLocal);
        PlayerManager.Local = local;
        SNet.LocalPlayer = local?.Owner;
    }

    /// <summary>The game's course node of each player follows where it stands.</summary>
    public void Place(PlayerAgent agent, Vector3 to)
    {
        agent.transform.position = to;
        agent.CourseNode = At(to)?.Node ?? agent.CourseNode;
    }

    /// <summary>The level's objects gone, as the game unloads a level.</summary>
    public void Drop()
    {
        foreach (var go in Made) UnityEngine.Object.Destroy(go);
        AIG_CourseNode.s_allNodes = null;
        MapDataManager.Current = null;
        PlayerManager.PlayerAgentsInLevel.Clear();
        PlayerManager.Local = null;
        SNet.LocalPlayer = null;
    }
}
