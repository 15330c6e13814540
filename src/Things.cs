using System;
using System.Collections.Generic;
using System.Text;
using CellMenu;
using LevelGeneration;
using UnityEngine;

namespace Map3D;

// Things the game's own map already knows: every door, locker, box, terminal, ladder, sign,
// disinfection station, generator and bulkhead door controller, read from its map data once the
// level is loaded. A thing shows once the game reports a status for it, its area is reached, the
// whole level is revealed, a player pinged it, or it holds a log LogTracker still needs.
// What the players ping is read from GuiManager's ping slots and marked as a thing of its own.
internal static class Things
{
    public enum Kind
    {
        Door, Locker, Box, Terminal, Ladder, Sign, Disinfection, Generator, BulkheadDc, Ping, Item, Spot, Vent
    }

    /// <summary>
    /// Must equal the number of Kind values, because Sampled and Describe's counts are indexed by
    /// (int)Kind.
    /// </summary>
    private const int Kinds = 13;

    public sealed class Thing
    {
        public Kind Kind;
        public Vector3 Pos;
        public Vector3 Fwd;
        public float Floor;
        public string Name;
        public uint Id;
        public LG_WeakDoor Weak;
        public LG_SecurityDoor Secure;
        public eCM_GuiObjectStatus Status;
        public bool Shown;
        // Found: pinged by a player, so shown whatever its setting; Fake: kept but never drawn
        public bool Open, Dim, Locked, Big, Gone, Found, Fake;
        // what a door needs: its key, the generator powering it, its bulkhead controller, a lock
        // with no key, its alarm and whether that is loud
        public string KeyName, PowerName, DcName, AlarmName;
        public bool NoKey, AlarmLoud;
        public string Needs => Scene.NeedsLine(this);
        // a terminal holding a log LogTracker still needs
        public bool Log;
        public Color LogColour;
        public eNavMarkerStyle Style;
        public ItemInLevel Item;
        public float Until;
        public int AreaA = -1, AreaB = -1;
    }

    /// <summary>
    /// Holds the map-data things, the icons found later, and the pinged marks. Clear empties it,
    /// and Refresh drops timed-out or picked-up marks from it.
    /// </summary>
    public static readonly List<Thing> All = new List<Thing>();
    /// <summary>
    /// Only things with a nonzero id are indexed. A later thing with the same id replaces the
    /// earlier one here, but both stay in All.
    /// </summary>
    private static readonly Dictionary<uint, Thing> ById = new Dictionary<uint, Thing>();
    private static readonly int[] Sampled = new int[Kinds];
    private static bool _built;
    private static float _lookAt;
    private static float _tryAt;
    private static float _pingAt;
    private static int _errors;
    private static int _tries;
    private static bool _primed;
    private static bool _noState;

    // the last state seen of each player's ping slot
    private struct Seen
    {
        public bool On;
        public eNavMarkerStyle Style;
        public float X, Y, Z;
    }

    /// <summary>
    /// One entry per player ping slot. Slots past the eighth are never read (see Pings).
    /// </summary>
    private static readonly Seen[] Last = new Seen[8];
    private static readonly Thing[] Spots = new Thing[8];
    private static bool _noPings;
    private static int _saidPing;
    private static int _saidGone;
    private static int _saidLog;

    public static void Clear()
    {
        All.Clear();
        ById.Clear();
        _built = false;
        _tries = 0;
        // With _primed false, the next Pings pass only records each slot, so pings already
        // standing when a level loads are not taken as new.
        _primed = false;
        _saidLog = 0;
        // Spot marks lived in All, which was just emptied.
        Array.Clear(Spots, 0, Spots.Length);
    }

    public static string Describe()
    {
        if (!_built)
            return "the game's map list not read yet";

        var count = new int[Kinds];
        var shown = 0;
        var logs = 0;
        foreach (var t in All)
        {
            count[(int)t.Kind]++;
            if (t.Shown)
                shown++;
            if (t.Log)
                logs++;
        }

        var parts = new List<string>();
        for (var k = 0; k < count.Length; k++)
            if (count[k] > 0)
                parts.Add($"{count[k]} {(Kind)k}");

        return $"{All.Count} things ({string.Join(", ", parts)}), {shown} shown{(logs > 0 ? $", {logs} log terminal(s) of LogTracker's" : "")}";
    }

    public static void Update()
    {
        if (!LevelMesh.Ready)
            return;

        var t = Time.unscaledTime;
        try
        {
            if (!_built)
            {
                // Until the map list can be read, it is tried again once a second.
                if (t < _tryAt)
                    return;
                _tryAt = t + 1f;
                Build();
                if (!_built)
                    return;
            }

            // what a player pings, five times a second
            if (t >= _pingAt && !_noPings)
            {
                // Pings run before the half-second Refresh check. A failure there stops only the
                // pings and leaves the rest running.
                _pingAt = t + 0.2f;
                try { Pings(t); }
                catch (Exception ex)
                {
                    _noPings = true;
                    Plugin.L.LogWarning($"things: the players' pings can't be read, none of them marked: {ex}");
                }
            }

            if (t < _lookAt)
                return;

            _lookAt = t + 0.5f;
            Refresh(t);
        }
        catch (Exception ex)
        {
            // Only the first five errors are logged. The count is shared with Keep's failures.
            if (_errors++ < 5)
                Plugin.L.LogError($"things: {ex}");
        }
    }

    private static void Build()
    {
        var md = MapDataManager.Current;
        var zones = md != null ? md.m_mapZoneDatas : null;
        if (zones == null || zones.Count == 0)
        {
            // Reading too soon gives no list, read again a second later rather than give the map up.
            if (_tries++ == 10)
                Plugin.L.LogWarning("things: the game's map has no zone list yet");
            return;
        }

        var samples = new List<string>();
        for (var z = 0; z < zones.Count; z++)
        {
            var zone = zones[z];
            if (zone == null)
                continue;
            var areas = zone.m_areaDatas;
            for (var i = 0; areas != null && i < areas.Length; i++)
            {
                var a = areas[i];
                if (a == null)
                    continue;
                Add(a.m_doorDatas, Kind.Door, samples);
                Add(a.m_resourceLockerDatas, Kind.Locker, samples);
                Add(a.m_resourceBoxDatas, Kind.Box, samples);
                Add(a.m_computerTerminalDatas, Kind.Terminal, samples);
                Add(a.m_ladderDatas, Kind.Ladder, samples);
                Add(a.m_signDatas, Kind.Sign, samples);
                Add(a.m_disinfectionDatas, Kind.Disinfection, samples);
                Add(a.m_powerGeneratorDatas, Kind.Generator, samples);
                Add(a.m_bulkheadDoorControllerDatas, Kind.BulkheadDc, samples);
            }
        }

        // Set even if no area held any data, so a level whose list is present but empty is not
        // read again.
        _built = true;
        Plugin.L.LogInfo($"things: {Describe()}; e.g. {string.Join(", ", samples)}");
    }

    private static void Add(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<CM_MapDataObj> list, Kind kind, List<string> samples)
    {
        // The per-kind sample counts start from zero at each build, while nothing has been sampled
        // yet. That allows two samples per kind (see below).
        if (samples.Count == 0)
            Array.Clear(Sampled, 0, Sampled.Length);
        for (var i = 0; list != null && i < list.Length; i++)
        {
            var o = list[i];
            if (o == null)
                continue;

            var t = new Thing
            {
                Kind = kind,
                Pos = o.worldPos,
                Fwd = o.worldFwd,
                Name = Clean(o.name),
                Id = o.StoredGUIObjID
            };
            var b = o.RevealerBase; // the object the map reveals it by

            // A door lies between two areas: the one a meter and a half ahead along the door's
            // direction, and the one the same distance behind it.
            var f = o.worldFwd;
            // The direction is flattened to the ground. If it is near vertical or zero (horizontal
            // length under about 0.03), world forward stands in.
            f.y = 0;
            f = f.sqrMagnitude > 0.001f ? f.normalized : Vector3.forward;
            t.Fwd = f;
            if (kind == Kind.Door)
            {
                // AreaB is the area ahead of the door, and AreaA the one behind it. Either is -1
                // where no area is found.
                t.AreaB = AreaGrid.AreaNear(t.Pos + f * 1.5f);
                t.AreaA = AreaGrid.AreaNear(t.Pos - f * 1.5f);
                if (t.AreaA < 0 && t.AreaB >= 0)
                {
                    // the floor read from the side that has an area
                    AreaGrid.AreaNear(t.Pos + f * 1.5f);
                }

                if (b != null)
                {
                    // A weak door is looked for first. The security door is looked for only when
                    // there is none, so at most one of the two is set.
                    t.Weak = b.GetComponentInParent<LG_WeakDoor>();
                    if (t.Weak == null)
                        t.Secure = b.GetComponentInParent<LG_SecurityDoor>();
                }

                t.Big = t.Secure != null;
                if (t.Name.Length == 0 && t.Secure != null)
                    t.Name = Clean(t.Secure.m_terminalItem?.TerminalItemKey);
            }
            else
            {
                t.AreaA = AreaGrid.AreaNear(t.Pos);
                if (t.Name.Length == 0 && b != null)
                    t.Name = kind switch
                    {
                        Kind.Terminal => Clean(b.GetComponentInParent<LG_ComputerTerminal>()?.PublicName),
                        Kind.Generator => Clean(b.GetComponentInParent<LG_PowerGenerator_Core>()?.PublicName),
                        Kind.Disinfection => Clean(b.GetComponentInParent<LG_DisinfectionStation>()?.m_itemKey),
                        Kind.BulkheadDc => Clean(b.GetComponentInParent<LG_BulkheadDoorController_Core>()?.m_terminalItem?.TerminalItemKey),
                        _ => ""
                    };
            }

            // The floor of the area it was found in, rather than the map data's height, which is a
            // little off the floor sometimes; its own height where no area was found or that floor
            // is more than 3.5 m away.
            t.Floor = t.AreaA >= 0 || t.AreaB >= 0 ? AreaGrid.Found : t.Pos.y;
            // For example, a floor found at 0 with a map height of 0.4 gives 0. A floor found at 4
            // with a height of 0 keeps 0.
            if (Math.Abs(t.Floor - t.Pos.y) > 3.5f)
                t.Floor = t.Pos.y;
            All.Add(t);
            // Id 0 is never indexed, so such a thing never gets a status from the game.
            if (t.Id != 0)
                ById[t.Id] = t;
            if (Sampled[(int)kind]++ < 2)
                samples.Add($"{kind} '{t.Name}' id {t.Id} at {t.Pos.x:0},{t.Pos.y:0.0},{t.Pos.z:0} areas {t.AreaA}/{t.AreaB}{(kind == Kind.Door ? " " + (t.Weak != null ? "weak" : t.Secure != null ? "security" : "no door found") : "")}");
        }
    }

    // What a shut door needs, read from its locks: its key, the generator powering it, its bulkhead
    // controller, a lock with no key, its alarm and whether that is loud. An open door needs nothing.
    private static void Needs(Thing t)
    {
        var l = t.Weak != null ? t.Weak.m_locks : t.Secure != null ? t.Secure.m_locks : null;
        var shut = l != null && !t.Open && !t.Gone;
        static string Named(string s) => string.IsNullOrEmpty(s) ? null : Clean(s);
        t.KeyName = shut ? Named(l.m_keyItem) : null;
        t.PowerName = shut ? Named(l.m_powerGenerator) : null;
        t.DcName = shut ? Named(l.m_bulkheadDC) : null;
        t.AlarmName = shut ? Named(l.m_alarm) : null;
        t.NoKey = shut && l.m_noKey;
        t.AlarmLoud = shut && l.m_alarmLoud;
    }

    // "The <b>Bulkhead</b> keys" to "The Bulkhead keys": rich text tags taken out.
    public static string Clean(string s)
    {
        if (string.IsNullOrEmpty(s))
            return "";
        // Text with no '<' only needs trimming.
        if (s.IndexOf('<') < 0)
            return s.Trim();

        var sb = new StringBuilder(s.Length);
        var intag = false;
        // Everything from a '<' to the next '>' is dropped, and so is any '>' on its own. A '<'
        // that is never closed drops the rest of the text: "a < b" gives "a".
        foreach (var c in s)
        {
            if (c == '<')
                intag = true;
            else if (c == '>')
                intag = false;
            else if (!intag)
                sb.Append(c);
        }

        return sb.ToString().Trim();
    }

    private static void Refresh(float now)
    {
        var md = MapDataManager.Current;
        var synced = md != null ? md.m_syncedGUIObjects : null;
        if (synced != null)
            foreach (var kv in synced)
            {
                var obj = kv.Value;
                if (obj == null)
                    continue;
                // A thing the game already reports by an id the scan took keeps its status up to date.
                if (ById.TryGetValue(kv.Key, out var known))
                {
                    known.Status = obj.Status;
                    continue;
                }

                // An icon the game reports by an id the map data didn't have, not a player's: a thing of its own kind.
                var gui = obj.TryCast<CM_SyncedGUIItem>();
                // Player icons are skipped on every refresh, since they are never put in ById.
                if (gui == null || gui.TryCast<CM_MapPlayerGUIItem>() != null)
                    continue;
                var data = gui.m_data;
                var icon = new Thing
                {
                    Kind = Kind.Ping,
                    Pos = obj.WorldPos,
                    Fwd = Vector3.forward,
                    Id = kv.Key,
                    Status = obj.Status,
                    Name = Clean(data != null ? (data.HasLocatorID ? data.LocatorKey : data.name) : "")
                };
                icon.AreaA = AreaGrid.AreaNear(icon.Pos);
                icon.Floor = icon.AreaA >= 0 && Math.Abs(AreaGrid.Found - icon.Pos.y) < 3.5f ? AreaGrid.Found : icon.Pos.y;
                All.Add(icon);
                ById[kv.Key] = icon;
                Plugin.L.LogInfo($"things: a new icon on the game's map: '{icon.Name}' ({icon.Status}) at {icon.Pos.x:0},{icon.Pos.y:0.0},{icon.Pos.z:0}");
            }

        var whole = Settings.Reveal == Reveal.Whole;
        var linked = LogTerminals.Linked;
        // Expired marks are removed first. Spots may still point at a removed spot; All.Remove
        // then finds nothing.
        var gone = All.RemoveAll(t => (t.Kind == Kind.Item || t.Kind == Kind.Spot) && Over(t, now));
        if (gone > 0 && _saidGone++ < 20)
            Plugin.L.LogInfo($"things: {gone} pinged mark(s) taken off (picked up, or their time over)");
        foreach (var t in All)
        {
            if (t.Kind == Kind.Item || t.Kind == Kind.Spot)
            {
                t.Shown = true; // the time over or the item picked up is what takes it off
                continue;
            }

            var st = t.Status;
            var don = st != eCM_GuiObjectStatus.None;

            var explored = Explored.StateOf(t.AreaA) == Explored.State.Explored
                           || (t.AreaB >= 0 && Explored.StateOf(t.AreaB) == Explored.State.Explored);

            // A terminal holding a log LogTracker still needs, while LogTracker is linked: shown from then on.
            if (t.Kind == Kind.Terminal)
            {
                var hasLog = linked && LogTerminals.OnMap(t.Id, out t.LogColour);
                // Logged only when the state changes, and at most forty times.
                if (hasLog != t.Log)
                {
                    if (_saidLog++ < 40)
                        Plugin.L.LogInfo($"things: {t.Name} {(hasLog ? "holds a log LogTracker still needs: marked, shown from now on" : "no longer holds a log LogTracker needs: its mark taken off")}");
                }
                t.Log = hasLog;
            }

            // An icon the game added shows only while it has a status. Other things also show once
            // their area qualifies, the whole level is revealed, a player pinged them, or they
            // hold a needed log.
            t.Shown = t.Kind == Kind.Ping ? don : don || explored || whole || t.Found || t.Log;
            t.Dim = st == eCM_GuiObjectStatus.Inactive || st == eCM_GuiObjectStatus.Complete || st == eCM_GuiObjectStatus.DoorDestroyed;
            if (t.Kind == Kind.Door)
            {
                // This range check relies on the status enum's order: every value from DoorOpening
                // to DoorAtError counts as big.
                t.Big = t.Secure != null || (st >= eCM_GuiObjectStatus.DoorOpening && st <= eCM_GuiObjectStatus.DoorAtError);
                t.Open = st == eCM_GuiObjectStatus.DoorOpening || st == eCM_GuiObjectStatus.DoorOpen || st == eCM_GuiObjectStatus.DoorAtError;
                t.Gone = st == eCM_GuiObjectStatus.DoorDestroyed;
                t.Locked = st == eCM_GuiObjectStatus.DoorClosedAndLocked || st == eCM_GuiObjectStatus.DoorClosedAndLocked_PowerOff
                           || st == eCM_GuiObjectStatus.DoorClosedAndLocked_CommunicationError;

                // The door's own state, where it can be read, over the map's status.
                var own = Own(t);
                // NotDestroyed is what Own returns when no door can be read. A door that itself
                // reports NotDestroyed therefore keeps the flags taken from the map's status.
                if (own != eDoorStatus.NotDestroyed)
                {
                    t.Open = own == eDoorStatus.Open || own == eDoorStatus.Opening;
                    t.Gone = own == eDoorStatus.DestroyedOpen;
                    t.Locked = own == eDoorStatus.ErrorLocked || own == eDoorStatus.PowerOffLocked
                               || own == eDoorStatus.BulkheadLocked || own == eDoorStatus.BulkheadError;
                }
                Needs(t);
            }
        }
    }

    // The players' ping slots: a ping that is new, moved or restyled is marked. A spot mark lasts as long as
    // the game's own ping does (10 seconds where the game's delay reads outside 1 to 120 seconds).
    private static void Pings(float now)
    {
        var gui = GuiManager.Current;
        var pings = gui != null ? gui.m_playerPings : null;
        if (pings == null)
            return;
        var lasts = gui.m_playerPingAutoHideDelay;
        // For example, a delay of 0 or 300 seconds is taken as 10.
        if (lasts < 1f || lasts > 120f)
            lasts = 10f;

        for (var i = 0; i < pings.Length && i < Last.Length; i++)
        {
            var wrapper = pings[i];
            var state = wrapper != null ? wrapper.m_stateReplicator : null;
            if (state == null)
                continue;

            var s = state.State;
            var p = s.worldPos;
            ref var last = ref Last[i];
            var on = s.status == eNavMarkerStatus.Visible;
            var style = s.style;
            var moved = new Seen { On = on, Style = style, X = p.x, Y = p.y, Z = p.z };
            // The first pass after a Clear only records the slots; nothing is marked.
            if (_primed)
            {
                float dx = moved.X - last.X, dy = moved.Y - last.Y, dz = moved.Z - last.Z;
                // A move counts from 2 cm on; the squared distance is compared against 0.0004.
                if (moved.On != last.On || moved.Style != last.Style || dx * dx + dy * dy + dz * dz >= 0.02f * 0.02f)
                {
                    // Same slot another ping: the earlier spot mark goes before the new one is thought of.
                    if (Spots[i] != null)
                    {
                        All.Remove(Spots[i]);
                        Spots[i] = null;
                    }

                    // A ping that went off only loses its spot mark. Nothing new is marked for it.
                    if (on)
                        Pinged(i, s.style, p, now, lasts);
                }
            }

            // Recorded whether or not anything was marked, so the same ping is not marked again on
            // the next pass.
            last = moved;
        }

        _primed = true;
    }

    private static void Pinged(int slot, eNavMarkerStyle style, Vector3 at, float now, float lasts)
    {
        string desc;
        switch (style)
        {
            case eNavMarkerStyle.Enemy_Marker_Ping:
            case eNavMarkerStyle.Enemy_Boss_Ping:
            case eNavMarkerStyle.Enemy_Mega_Ping:
            case eNavMarkerStyle.Enemy_Nemesis_Ping:
            case eNavMarkerStyle.Enemy_Spitter_Ping:
            case eNavMarkerStyle.Enemy_BirdBoss_Ping:
            case eNavMarkerStyle.Enemy_Alarm_Ping:
            case eNavMarkerStyle.Enemy_Shadow_Ping:
                desc = Keep(style, at, now);
                break;
            case eNavMarkerStyle.Exit:
            case eNavMarkerStyle.Exit_MAIN:
            case eNavMarkerStyle.Exit_ELEVATOR:
                // The reach differs by kind, from 5 m for exits down to 3 m for lockers, boxes and
                // terminals.
                desc = ShowNearest(Kind.Door, at, 5f);
                break;
            case eNavMarkerStyle.Exit_BULKHEAD:
                desc = ShowNearest(Kind.BulkheadDc, at, 4f);
                break;
            case eNavMarkerStyle.Disinfection:
                desc = ShowNearest(Kind.Disinfection, at, 4f);
                break;
            case eNavMarkerStyle.Generator:
            case eNavMarkerStyle.PowerCell:
                desc = ShowNearest(Kind.Generator, at, 4f);
                break;
            case eNavMarkerStyle.Resource_locker:
                desc = ShowNearest(Kind.Locker, at, 3f);
                break;
            case eNavMarkerStyle.Resource_box:
                desc = ShowNearest(Kind.Box, at, 3f);
                break;
            case eNavMarkerStyle.Terminal:
            case eNavMarkerStyle.LogFile:
            case eNavMarkerStyle.KeyItem_terminal:
                desc = ShowNearest(Kind.Terminal, at, 3f);
                break;
            case eNavMarkerStyle.Resource_ammo:
            case eNavMarkerStyle.Resource_health:
            case eNavMarkerStyle.KeyItem:
            case eNavMarkerStyle.KeyItem_Cylinder:
            case eNavMarkerStyle.KeyItem_Plant:
            case eNavMarkerStyle.Disease_pack:
            case eNavMarkerStyle.KeyItem_Artefact:
            case eNavMarkerStyle.KeyItem_Datasphere:
            case eNavMarkerStyle.KeyItem_Powercell:
            case eNavMarkerStyle.Misc:
                desc = Keep(style, at, now);
                break;
            case eNavMarkerStyle.Notification:
            case eNavMarkerStyle.Resource:
            case eNavMarkerStyle.Scan:
            {
                // A mark where the ping stands, for as long as the game shows the ping.
                var s = new Thing
                {
                    Kind = Kind.Spot,
                    Pos = at,
                    Fwd = Vector3.forward,
                    Floor = at.y, // the mark is at the ping's own height
                    Name = "",
                    Style = style,
                    Shown = true,
                    Until = now + lasts
                };
                All.Add(s);
                Spots[slot] = s;
                desc = "a mark while it shows";
                break;
            }
            default:
                desc = "nothing for the map";
                break;
        }

        if (_saidPing++ < 40)
            Plugin.L.LogInfo($"things: slot {slot}'s ping ({style}) at {at.x:0},{at.y:0.0},{at.z:0}: {desc}");
    }

    // The nearest thing of the kind within reach of the ping, shown from now on.
    // The same thing again was shown already.
    private static string ShowNearest(Kind kind, Vector3 at, float reach)
    {
        Thing best = null;
        // Starting at reach squared keeps anything farther than reach from being chosen. With
        // reach 3, only distances below 9 squared meters count. On a tie, the first thing found
        // wins.
        var bestD = reach * reach;
        foreach (var t in All)
        {
            if (t.Kind != kind)
                continue;
            float dx = t.Pos.x - at.x, dy = t.Pos.y - at.y, dz = t.Pos.z - at.z;
            var d = dx * dx + dy * dy + dz * dz;
            if (d < bestD)
            {
                bestD = d;
                best = t;
            }
        }

        if (best == null)
            return $"no {kind} of the game's map within {reach:0} m";
        var was = best.Shown;
        best.Found = true;
        // A destroyed thing is not shown by a ping, though it is still marked as pinged.
        best.Shown = !best.Gone;
        return was
            ? $"{kind} '{best.Name}' was shown already"
            : $"{kind} '{best.Name}' shown from now on";
    }

    // The item nearest the ping within 0.8 m is marked until it is picked up; where none is found,
    // the spot is marked for three minutes. An item marked already isn't marked again, and a timed
    // mark's three minutes start over.
    private static string Keep(eNavMarkerStyle style, Vector3 at, float now)
    {
        ItemInLevel found = null;
        var best = float.MaxValue;
        try
        {
            // Several colliders of one item may be hit. Items are compared by their own position,
            // not by the collider's.
            var cols = Physics.OverlapSphere(at, 0.8f);
            for (var i = 0; cols != null && i < cols.Length; i++)
            {
                var c = cols[i];
                var iil = c != null ? c.GetComponentInParent<ItemInLevel>() : null;
                if (iil == null)
                    continue;
                var q = iil.transform.position;
                float dx = q.x - at.x, dy = q.y - at.y, dz = q.z - at.z;
                var d = dx * dx + dy * dy + dz * dz;
                if (d < best)
                {
                    best = d;
                    found = iil;
                }
            }
        }
        catch (Exception ex)
        {
            if (_errors++ < 5)
                Plugin.L.LogWarning($"things: looking for the pinged item: {ex.Message}");
        }

        var where = found != null ? found.transform.position : at;

        foreach (var t in All)
        {
            if (t.Kind != Kind.Item)
                continue;
            float dx = t.Pos.x - where.x, dy = t.Pos.y - where.y, dz = t.Pos.z - where.z;
            // A found item matches only an existing mark on the same game object. Otherwise, any
            // item mark within 1 m of the ping matches.
            if ((found != null && t.Item != null) ? t.Item.Pointer == found.Pointer : dx * dx + dy * dy + dz * dz < 1f)
            {
                // Only timed marks are extended. A mark bound to an item (Until 0) waits for the
                // pickup.
                if (t.Until > 0)
                    t.Until = now + 180f;
                return $"'{t.Name}' is marked already";
            }
        }

        var name = found != null ? Clean(found.PublicName).ToUpperInvariant() : "";
        // Used when no item was found or it has no name, chosen by the ping's style.
        if (name.Length == 0)
            name = style == eNavMarkerStyle.Resource_ammo ? "AMMO"
                : style == eNavMarkerStyle.Resource_health ? "MEDI"
                : style == eNavMarkerStyle.KeyItem_Plant ? "TOOL"
                : style == eNavMarkerStyle.Disease_pack ? "HSU"
                : "ITEM";
        var shown = new Thing
        {
            Kind = Kind.Item,
            Pos = where,
            Fwd = Vector3.forward,
            Name = name,
            Style = style,
            Item = found,
            Shown = true,
            Until = found != null ? 0 : now + 180f
        };
        shown.AreaA = AreaGrid.AreaNear(where);
        shown.Floor = shown.AreaA >= 0 && Math.Abs(AreaGrid.Found - where.y) < 3.5f ? AreaGrid.Found : where.y;
        All.Add(shown);
        return $"'{name}' marked{(found != null ? " until it is picked up" : " for three minutes (no item found there)")}";
    }

    // A mark is over once its time is, or once its item is picked up; where the item's state
    // can't be read, its mark stays three minutes.
    private static bool Over(Thing t, float now)
    {
        // Until 0 never runs out here.
        if (t.Until > 0 && now > t.Until)
            return true;
        if (t.Kind != Kind.Item || t.Item == null)
            return false;
        try
        {
            if (t.Item.WasCollected || t.Item == null)
                return true;
            // Once item states have failed to read, every item mark gets a three-minute limit
            // instead of a state check.
            if (_noState)
            {
                if (t.Until <= 0)
                    t.Until = now + 180f;
                return false;
            }

            var sync = t.Item.GetSyncComponent();
            // An item whose sync component is missing is not taken as picked up.
            return sync != null && sync.GetCurrentState().status == ePickupItemStatus.PickedUp;
        }
        catch (Exception ex)
        {
            // Everything else still works, and the marks run out on their own.
            if (!_noState)
                Plugin.L.LogWarning($"things: a pinged item's state can't be read ({ex.Message}): its mark stays three minutes");
            // This is set after the warning, so the warning is given once.
            _noState = true;
            t.Until = now + 180f;
            return false;
        }
    }

    // The door's own state, a weak door's or a security door's.
    private static eDoorStatus Own(Thing t)
    {
        try
        {
            if (t.Weak != null && !t.Weak.WasCollected)
                return t.Weak.LastStatus;
            if (t.Secure != null && !t.Secure.WasCollected)
                return t.Secure.LastStatus;
        }
        catch
        {
        }

        // Also returned when neither door is set, is collected, or its state throws.
        return eDoorStatus.NotDestroyed;
    }
}
