/*
 * Turns the navmesh the game extracts for its map into one Unity mesh of floor and wall pieces,
 * split into a part per exploration state. A Harmony postfix on the map's extraction copies the
 * navmesh. Each frame, Update then collects the area grid in slices of about 4 ms, gives a Job the
 * copied arrays plus the doors, ladders and links, and waits for it to finish on another thread.
 * The finished corners, colours and per-area index lists are set on a new mesh one piece per
 * frame. After that, Fill and Send regroup areas into parts whenever their exploration state
 * changes, and Drop, called on cleanup or on any error, stops the job and clears every static
 * shared with the other map classes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using AIGraph;
using HarmonyLib;
using LevelGeneration;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;

namespace Map3D;

/// <summary>
/// The level as one mesh made from the game's navmesh: its floors cut along the area grid's cells, a wall at every
/// open edge of the navmesh (or a thin seam where the floor goes on behind it), each piece coloured by the zone it
/// is in. Cut on a thread of its own, then handed to the renderer a few parts at a time.
/// </summary>
internal static class LevelMesh
{
    /// <summary>
    /// The mesh's submeshes in this order: the four floor parts come first, so Fill reads an index
    /// below 4 as floor, and Count is the number of submeshes.
    /// </summary>
    public enum Sub { FloorExplored, FloorNext, FloorRest, FloorNone, WallExplored, WallNext, WallRest, WallNone, Count }

    /// <summary>
    /// How far, in metres, a wall quad rises above its edge.
    /// </summary>
    public const float WallHeight = 0.6f;

    /// <summary>
    /// The finished mesh, set only at the last upload step and destroyed by Drop.
    /// </summary>
    public static Mesh Mesh { get; private set; }
    /// <summary>
    /// Done is reached only after the upload has finished, so a mesh still being filled reads as
    /// not ready, and WasCollected rules out a wrapper whose native object is gone.
    /// </summary>
    public static bool Ready =>
        Mesh != null && !Mesh.WasCollected && _step == Step.Done;

    /// <summary>The areas the level has, in the order they were given an index.</summary>
    public static readonly List<LG_Area> Areas = new();

    /// <summary>
    /// Keyed by the area's native pointer, so lookups go by the game object rather than by a
    /// managed wrapper instance.
    /// </summary>
    private static readonly Dictionary<nint, int> AreaIndex = new();

    /// <summary>The lowest and highest points of the navmesh.</summary>
    public static float MinY;
    public static float MaxY;

    // --- The mesh's coming to be.

    private enum Step { Idle, Nodes, Cutting, Upload, Done }
    /// <summary>
    /// Idle until a navmesh is taken. Nodes collects the area grid, Cutting waits on the job,
    /// Upload sets the mesh piece by piece, and Done keeps sending any regrouped index lists.
    /// </summary>
    private static Step _step = Step.Idle;

    // The navmesh the game's map is made from, copied on the game's thread when it is made.
    private static Vector3[] _v;
    /// <summary>
    /// Three indices into _v per triangle. Both arrays go to the job and are set to null here once
    /// it has them.
    /// </summary>
    private static int[] _t;
    /// <summary>
    /// The running or finished cutting. Drop sets its Stop flag before forgetting it.
    /// </summary>
    private static Job _job;
    /// <summary>
    /// The mesh being filled during Upload. It becomes Mesh only after its last index list is sent.
    /// </summary>
    private static Mesh _making;
    /// <summary>
    /// Which upload step comes next: 0 the vertices, 1 the uvs, 2 the colours and lists, 3 and on
    /// the index lists.
    /// </summary>
    private static int _piece;
    /// <summary>
    /// One index array per area, with a last slot for pieces in no area. Fill joins them into the
    /// submesh lists.
    /// </summary>
    private static int[][] _floorIdx;
    private static int[][] _wallIdx;
    /// <summary>
    /// Running sums of floor-piece centres per area, divided by _midN in Middle.
    /// </summary>
    private static float[] _midX, _midY, _midZ;
    private static int[] _midN;
    /// <summary>
    /// The upper-cased zone name and area suffix per area, returned by Middle.
    /// </summary>
    private static string[] _names;
    /// <summary>
    /// A frame's budget of indices given to SetIndices, counted across all the parts Send hands
    /// over.
    /// </summary>
    private const int SendPerFrame = 600_000;

    /// <summary>
    /// Real time when the navmesh was taken, for the total time in the log.
    /// </summary>
    private static float _startedAt;
    /// <summary>
    /// Errors are logged only while this is below five; later errors still drop the level,
    /// silently.
    /// </summary>
    private static int _errors;

    // What the finished mesh was made of, for the log and the on-screen text.
    private static string _made = "";

    /// <summary>
    /// Copies the navmesh into plain arrays and starts the steps over. Drop first clears any
    /// earlier level, so a second extraction replaces the first.
    /// </summary>
    private static void Take(Mesh nav)
    {
        Drop("a new level");
        // With no navmesh the step stays Idle, so Update does nothing until the next extraction.
        if (nav == null || nav.WasCollected)
        {
            Plugin.L.LogWarning("level mesh: the game's map made no navmesh");
            return;
        }

        var navV = nav.vertices;
        var navT = nav.triangles;
        // Copied element by element into .NET arrays, so the job thread reads only managed memory.
        _v = new Vector3[navV.Length];
        for (int i = 0; i < navV.Length; i++) _v[i] = navV[i];
        _t = new int[navT.Length];
        for (int i = 0; i < navT.Length; i++) _t[i] = navT[i];
        // The bounds start inverted so the first vertex sets both; with no vertices they keep
        // these extremes.
        MinY = float.MaxValue;
        MaxY = float.MinValue;
        foreach (var p in _v)
        {
            MinY = Math.Min(MinY, p.y);
            MaxY = Math.Max(MaxY, p.y);
        }

        // Spent is reset here so its total covers only this level's work on the game's thread.
        _startedAt = Time.realtimeSinceStartup;
        Spent.Reset();
        _step = Step.Nodes;
        Plugin.L.LogInfo($"level mesh: the game's navmesh taken: {_v.Length} vertices, {_t.Length / 3} triangles, heights {MinY:0.#} to {MaxY:0.#}");
    }

    // The time spent on the game's thread: this frame's, and all of it for the level.
    private static readonly Stopwatch Clock = new();
    private static readonly Stopwatch Spent = new();

    /// <summary>
    /// True while the game state lies between InLevel and AfterLevel, which depends on the enum's
    /// declared order.
    /// </summary>
    private static bool Built()
    {
        var s = GameStateManager.CurrentStateName;
        return s is >= eGameStateName.InLevel and <= eGameStateName.AfterLevel;
    }

    /// <summary>
    /// Called each frame; it advances the current step within a small slice of the game's thread.
    /// </summary>
    public static void Update()
    {
        if (_step == Step.Idle) return;
        // The building steps wait until the level is built; once Done, sending and the standing
        // check go on in any state.
        if (_step != Step.Done && !Built()) return;
        try
        {
            // Clock times this frame's slice for the Nodes budget, while Spent adds up across
            // frames.
            Clock.Restart();
            Spent.Start();
            switch (_step)
            {
                case Step.Nodes:
                    // Collect(1000) is called again and again for about 4 ms of this frame; once
                    // it returns true, the job starts and the slice ends.
                    while (Clock.Elapsed.TotalMilliseconds < 4)
                    {
                        if (AreaGrid.Current.Collect(1000)) { StartJob(); break; }
                    }
                    break;
                case Step.Cutting:
                    // If no thread has taken the job by now, it is cut here on the game's thread.
                    if (!_job.Taken && Time.realtimeSinceStartup - _cutSince > PoolWait)
                    {
                        // Once PoolWait seconds pass with the job not taken, Inline runs it here,
                        // and Run's Interlocked guard makes a late thread's call return at once.
                        Plugin.L.LogWarning($"level mesh: not begun after {PoolWait:0} s");
                        Inline(_job);
                    }
                    // Run sets Finished in its finally block, so a job that threw also reaches
                    // JobDone, which sees its Error.
                    if (_job.Finished) JobDone();
                    break;
                case Step.Upload:
                    Upload();
                    break;
                case Step.Done:
                    // Hands over the index lists that Refresh regrouped, within the frame budget.
                    Send();
                    Standing();
                    break;
            }
            Spent.Stop();
        }
        catch (Exception e)
        {
            // Any error stops the clock, is logged at most five times in all, and drops the level
            // back to Idle.
            Spent.Stop();
            if (_errors++ < 5) Plugin.L.LogError($"level mesh: {e}");
            Drop("an error");
        }
    }

    // Once a second, at most ten times a level: a player standing on floor the map has left out.
    private static float _standAt;
    /// <summary>
    /// Warnings given so far; Standing stops after ten.
    /// </summary>
    private static int _standSaid;
    /// <summary>
    /// Seconds the job may wait untaken before it is cut on the game's thread.
    /// </summary>
    private const float PoolWait = 5f;

    /// <summary>When the cutting was handed to a thread.</summary>
    private static float _cutSince;

    /// <summary>
    /// Logs living players who stand on floor that Floors reports as left out. Comparing that
    /// piece's area with IslandArea tells which of the two reasons left it out.
    /// </summary>
    private static void Standing()
    {
        // Rate limit: at most one pass per second of unscaled time, and none after ten warnings.
        if (_standSaid >= 10 || UnityEngine.Time.unscaledTime < _standAt) return;
        _standAt = UnityEngine.Time.unscaledTime + 1;
        var agents = Player.PlayerManager.PlayerAgentsInLevel;
        for (int i = 0; agents != null && i < agents.Count; i++)
        {
            var a = agents[i];
            if (a == null || !a.Alive) continue;
            var pos = a.Position;
            if (Floors.LeftOutUnder(pos, out float area))
            {
                Plugin.L.LogWarning($"level mesh: {Scene.NameOf(a)} stands on floor the map leaves out as nobody's to reach, at {pos.x:0.0},{pos.y:0.0},{pos.z:0.0}: " +
                    $"a piece of {area:0.#} m² ({(area < Job.IslandArea ? "too small" : "nothing leads there")})");
                if (++_standSaid >= 10) return;
            }
        }
    }

    /// <summary>
    /// Reads names and zone numbers per area on the game's thread, so the job gets plain values
    /// instead of reading game objects.
    /// </summary>
    private static void StartJob()
    {
        int n = Areas.Count;
        // One more than the number of areas, to match the job's slot for pieces in no area; that
        // last name stays null.
        _names = new string[n + 1];
        var zones = new int[n];
        for (int i = 0; i < n; i++)
        {
            var area = Areas[i];
            var zone = area.m_zone;
            string zoneName = zone != null && zone.NavInfo != null ? $"{zone.NavInfo.PrefixLong} {zone.NavInfo.Number}".Trim() : "";
            string suffix = area.m_navInfo != null ? area.m_navInfo.Suffix : "";
            _names[i] = (zoneName + suffix).ToUpperInvariant();
            // An area with no zone info uses its own index as its zone number, which only changes
            // its hue.
            zones[i] = zone != null && zone.NavInfo != null ? zone.NavInfo.Number : i;
        }
        // Runs these types' static constructors now, on the game's thread, before the job thread
        // first uses them.
        RuntimeHelpers.RunClassConstructor(typeof(Vector3).TypeHandle);
        RuntimeHelpers.RunClassConstructor(typeof(Vector2).TypeHandle);
        RuntimeHelpers.RunClassConstructor(typeof(Color32).TypeHandle);
        _job = new Job(_v, _t, AreaGrid.Current, n, zones);
        // Ways must fill Doors, From and To before Begin, because FindIslands reads them on the
        // job's thread.
        Ways(_job);
        // Only the job keeps the navmesh arrays from here on.
        _v = null;
        _t = null;
        _step = Step.Cutting;
        // Starts the PoolWait timer that Update checks while Cutting.
        _cutSince = Time.realtimeSinceStartup;
        Begin(_job);
    }

    /// <summary>Runs the job on a thread of its own, else on .NET's pool, else here.</summary>
    private static void Begin(Job job)
    {
        try
        {
            // A background thread does not keep the process alive, and below-normal priority keeps
            // it behind the game's threads.
            new Thread(job.Run) { IsBackground = true, Name = "3DMap level mesh", Priority = System.Threading.ThreadPriority.BelowNormal }.Start();
            return;
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning($"level mesh: its own thread refused ({Why(e)}): on .NET's pool instead");
        }
        try
        {
            // A false return means the item was not queued; the job then falls through to Inline.
            if (ThreadPool.UnsafeQueueUserWorkItem(_ => job.Run(), null)) return;
            Plugin.L.LogWarning("level mesh: .NET's pool refused it too");
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning($"level mesh: .NET's pool refused it too ({Why(e)})");
        }
        Inline(job);
    }

    /// <summary>
    /// Runs the job to the end on the calling thread. If another thread has already taken it, Run
    /// returns at once and only the log line is left.
    /// </summary>
    private static void Inline(Job job)
    {
        var sw = Stopwatch.StartNew();
        job.Run();
        Plugin.L.LogWarning($"level mesh: cut on the game's thread instead ({sw.ElapsedMilliseconds} ms of it)");
    }

    /// <summary>
    /// The exception's type and message, then each inner one's, joined by arrows, for example "A: x
    /// &lt;- B: y".
    /// </summary>
    private static string Why(Exception e)
    {
        string s = e.GetType().Name + ": " + e.Message;
        for (var inner = e.InnerException; inner != null; inner = inner.InnerException)
            s = s + " <- " + inner.GetType().Name + ": " + inner.Message;
        return s;
    }

    /// <summary>The doors, ladders and off-mesh links, read on the game's thread for the job to join floors by.</summary>
    private static void Ways(Job job)
    {
        // doors holds one point per portal; from and to stay parallel, with one pair per ladder or
        // link.
        var doors = new List<Vector3>();
        var from = new List<Vector3>();
        var to = new List<Vector3>();
        int ladders = 0;
        int links = 0;
        try
        {
            var nodes = AIG_CourseNode.s_allNodes;
            for (int i = 0; nodes != null && i < nodes.Count; i++)
            {
                var node = nodes[i];
                if (node == null) continue;
                var portals = node.m_portals;
                for (int k = 0; portals != null && k < portals.Count; k++)
                {
                    var portal = portals[k];
                    // Uses the portal's stored position when it has one, else its Position
                    // property.
                    if (portal != null) doors.Add(portal.m_hasPosition ? portal.m_position : portal.Position);
                }
                var nodeLadders = node.m_laddersInNode;
                for (int k = 0; nodeLadders != null && k < nodeLadders.Length; k++)
                {
                    var ladder = nodeLadders[k];
                    // Ladders marked as climbed only by enemies are skipped, so they join no
                    // floors.
                    if (ladder == null || ladder.m_enemyClimbingOnly) continue;
                    from.Add(ladder.BaseCenterPos);
                    to.Add(ladder.m_ladderTop);
                    ladders++;
                }
            }
            // Every active OffMeshLink in the loaded scenes; links missing either end transform
            // are skipped.
            foreach (var link in UnityEngine.Object.FindObjectsOfType<OffMeshLink>())
            {
                if (link == null) continue;
                var start = link.startTransform;
                var end = link.endTransform;
                if (start == null || end == null) continue;
                from.Add(start.position);
                to.Add(end.position);
                links++;
            }
        }
        catch (Exception e)
        {
            // After an error, whatever was gathered before it still goes to the job.
            Plugin.L.LogError($"level mesh: the doors, ladders and links: {e.Message}");
        }
        job.Doors = doors.ToArray();
        job.From = from.ToArray();
        job.To = to.ToArray();
        // Text that FindIslands puts into its summary.
        job.WaysSaid = $"{doors.Count} door sides, {ladders} ladders, {links} links";
    }

    /// <summary>
    /// A failed job drops the level; a good one moves to Upload, starting at its first piece.
    /// </summary>
    private static void JobDone()
    {
        var job = _job;
        if (job.Error != null)
        {
            Plugin.L.LogError($"level mesh: {job.Error}");
            Drop("an error");
            return;
        }
        _piece = 0;
        _step = Step.Upload;
    }

    /// <summary>One piece of the handing over per frame: the corners, the uvs, the colours, then the index lists.</summary>
    private static void Upload()
    {
        // Each case returns after one heavy Unity call, which spreads the copying over several
        // frames.
        var job = _job;
        switch (_piece++)
        {
            case 0:
                _making = new Mesh { name = "3DMap level", hideFlags = HideFlags.HideAndDontSave };
                // 32-bit indices let the mesh have more than 65535 vertices.
                _making.indexFormat = IndexFormat.UInt32;
                _making.vertices = job.Vertices;
                return;
            case 1:
                _making.uv = job.Uvs;
                return;
            case 2:
                _making.colors32 = job.Colours;
                _making.subMeshCount = (int)Sub.Count;
                // A fixed box 100 km across around the origin, so SetIndices need not recompute
                // bounds and the mesh stays inside them.
                _making.bounds = new Bounds(Vector3.zero, Vector3.one * 100000f);
                _floorIdx = job.FloorIdx;
                _wallIdx = job.WallIdx;
                _midX = job.MidX;
                _midY = job.MidY;
                _midZ = job.MidZ;
                _midN = job.MidN;
                // Floors gets the navmesh, its 4 m cell lists, and each triangle's left-out flag
                // and piece area, which Standing asks about.
                Floors.Set(job.NavV, job.NavT, job.Cells, job.Island, job.PieceArea);
                // all: true builds every part's list whatever Shown holds.
                Fill(all: true);
                return;
            default:
                // This case repeats on later frames until Send has nothing left; only then does
                // the mesh become Mesh and the step Done.
                if (Send()) return;
                Mesh = _making;
                _making = null;
                _step = Step.Done;
                _job = null;
                _made = $"{job.Counts()}, {Areas.Count} areas, heights {MinY:0.#} to {MaxY:0.#}";
                Plugin.L.LogInfo($"level mesh: made in {Time.realtimeSinceStartup - _startedAt:0.00} s ({Spent.Elapsed.TotalMilliseconds:0} ms of the game's thread, {job.Ms:0} ms of the mod's own): {_made}; {AreaGrid.Current.Describe()}, {job.Vertices.Length} vertices, {job.Triangles} triangles");
                return;
        }
    }

    /// <summary>
    /// Rebuilds only the parts whose areas changed; the Done step's Send hands them over.
    /// </summary>
    public static void Refresh()
    {
        if (!Ready) return;
        Fill(all: false);
    }

    /// <summary>Index lists still to be handed to the mesh, by part.</summary>
    private static readonly int[][] Pending = new int[(int)Sub.Count][];
    /// <summary>
    /// Shown is the areas each handed-over list holds, in order; Want is what each part should hold
    /// now.
    /// </summary>
    private static readonly List<int>[] Shown = NewLists();
    private static readonly List<int>[] Want = NewLists();

    /// <summary>The parts explored areas are in go first.</summary>
    private static readonly Sub[] SendOrder =
    {
        Sub.FloorExplored, Sub.WallExplored, Sub.FloorNext, Sub.WallNext,
        Sub.FloorRest, Sub.WallRest, Sub.FloorNone, Sub.WallNone,
    };

    /// <summary>The areas each part must show, by how far they are explored. Compared with what is shown, so a part
    /// is rebuilt only when its areas change.</summary>
    private static void Fill(bool all)
    {
        // Each area goes into exactly one floor part and one wall part by its state. Slot n, for
        // pieces in no area, always goes into the None parts.
        int n = Areas.Count;
        foreach (var w in Want) w.Clear();
        for (int a = 0; a <= n; a++)
        {
            if (a == n) { Want[(int)Sub.FloorNone].Add(a); Want[(int)Sub.WallNone].Add(a); continue; }
            var f = Explored.StateOf(a) == Explored.State.Explored ? Sub.FloorExplored
                  : Explored.StateOf(a) == Explored.State.Next ? Sub.FloorNext : Sub.FloorRest;
            Want[(int)f].Add(a);
            var w = Explored.StateOf(a) == Explored.State.Explored ? Sub.WallExplored
                  : Explored.StateOf(a) == Explored.State.Next ? Sub.WallNext : Sub.WallRest;
            Want[(int)w].Add(a);
        }
        for (int i = 0; i < (int)Sub.Count; i++)
        {
            // A part is skipped when its area list matches in count and order; areas are added in
            // rising index, so the same set gives the same order.
            if (!all && Same(Want[i], Shown[i])) continue;
            // The first four Sub values are the floor parts.
            var from = i < 4 ? _floorIdx : _wallIdx;
            int total = 0;
            foreach (var a in Want[i]) total += from[a].Length;
            var idx = new int[total];
            int at = 0;
            // Joins the areas' index arrays in area order; for example, areas 2 and 5 with 30 and
            // 12 indices give one array of 42.
            foreach (var a in Want[i]) { Array.Copy(from[a], 0, idx, at, from[a].Length); at += from[a].Length; }
            Pending[i] = idx;
            // Shown is updated at once, although a later Send hands the list over.
            Shown[i].Clear(); Shown[i].AddRange(Want[i]);
        }
    }

    /// <summary>
    /// Order-sensitive comparison of two lists.
    /// </summary>
    private static bool Same(List<int> a, List<int> b)
    {
        if (a.Count != b.Count) return false;
        for (int i = 0; i < a.Count; i++) if (a[i] != b[i]) return false;
        return true;
    }

    private static List<int>[] NewLists()
    {
        var l = new List<int>[(int)Sub.Count];
        for (int i = 0; i < l.Length; i++) l[i] = new();
        return l;
    }

    /// <summary>Hands pending index lists to the mesh, no more than <see cref="SendPerFrame"/> indices a frame
    /// (any one list goes whole). True while some are left.</summary>
    private static bool Send()
    {
        // Fills the mesh under construction during Upload, else the finished one.
        var mesh = _making ?? Mesh;
        if (mesh == null) return false;
        int sent = 0;
        bool more = false;
        foreach (var sub in SendOrder)
        {
            int i = (int)sub;
            var idx = Pending[i];
            if (idx == null) continue;
            // The frame's first list always goes whole. For example, with lists of 500,000 and
            // 200,000 the first is sent, 700,000 would pass 600,000, and the second waits a frame.
            if (sent > 0 && sent + idx.Length > SendPerFrame)
            {
                more = true;
                continue;
            }
            // The submesh number equals the Sub value; false keeps the bounds set in Upload.
            mesh.SetIndices(idx, MeshTopology.Triangles, i, false);
            Pending[i] = null;
            // An empty list still counts as one index, so only a frame's first list can go over
            // the budget.
            sent += Math.Max(1, idx.Length);
        }
        return more;
    }

    /// <summary>The area's index in <see cref="Areas"/>, or -1.</summary>
    public static int IndexOf(LG_Area area)
    {
        // -1 for a null area or one never given an index.
        return area != null && AreaIndex.TryGetValue(area.Pointer, out int i) ? i : -1;
    }

    /// <summary>This area's index, giving it one if it has none yet.</summary>
    public static int IndexFor(LG_Area area)
    {
        // Indices are handed out in the order areas are first asked for, and they stay until Drop
        // clears both collections.
        if (AreaIndex.TryGetValue(area.Pointer, out int i)) return i;
        i = Areas.Count;
        Areas.Add(area);
        AreaIndex[area.Pointer] = i;
        return i;
    }

    /// <summary>Where the mesh is at, for the on-screen text.</summary>
    public static string Describe() =>
        _step != Step.Done ? $"{_step}{(_step == Step.Cutting && _job != null ? " " + _job.Progress : "")}{(_step == Step.Upload ? $" piece {_piece}" : "")}" : $"{_made}; {AreaGrid.Current.Describe()}";

    /// <summary>Forgets the level, and with it everything drawn from it.</summary>
    public static void Drop(string why)
    {
        // Logs only if something was under way, so repeated drops stay quiet.
        if (_step != Step.Idle) Plugin.L.LogInfo($"level mesh: dropped ({why})");
        _step = Step.Idle;
        // The job's thread sees Stop at its next check, every 1024 triangles or edges, and
        // returns. Its results are not read, because _job is set to null here.
        if (_job != null) _job.Stop = true;
        _job = null;
        _v = null;
        _t = null;
        Areas.Clear();
        AreaIndex.Clear();
        _wallIdx = _floorIdx = null;
        _midN = null; _names = null;
        for (int i = 0; i < Pending.Length; i++) { Pending[i] = null; Shown[i].Clear(); }
        AreaGrid.Clear();
        Floors.Clear();
        foreach (var m in new[] { Mesh, _making })
        {
            // Errors from Destroy are swallowed so the rest of Drop still runs.
            try { if (m != null && !m.WasCollected) UnityEngine.Object.Destroy(m); } catch { }
        }
        Mesh = null;
        _making = null;
        // The other map classes built from this level are cleared along with it.
        Explored.Clear();
        Things.Clear();
        Drawing.Clear();
        BigMap.Clear();
    }

    /// <summary>The middle of an area's floor pieces, half a metre up, with the area's name.</summary>
    public static bool Middle(int area, out Vector3 at, out string name)
    {
        // False when nothing is cut yet, the index is out of range, or no floor piece landed in
        // the area; for example, three pieces whose x values sum to 30 give an x of 10.
        at = default;
        name = "";
        if (_midN == null || area < 0 || area >= Areas.Count || _midN[area] == 0) return false;
        float n = _midN[area];
        at = new Vector3(_midX[area] / n, _midY[area] / n + 0.5f, _midZ[area] / n);
        name = _names[area] ?? "";
        return true;
    }

    /// <summary>
    /// HSV to RGB with the hue in [0,1] over six sectors. For example, h 0.7246, s 0.42, v 0.58
    /// give f 4.3476, sector 4, a fraction of 0.3476, and (t, p, v) = (0.421, 0.336, 0.58).
    /// </summary>
    private static (float, float, float) Hsv(float h, float s, float v)
    {
        float f = h * 6;
        // The % 6 maps h = 1 back to sector 0, and the switch's default case covers sector 5.
        int sector = (int)f % 6;
        f -= MathF.Floor(f);
        float p = v * (1 - s);
        float q = v * (1 - s * f);
        float t = v * (1 - s * (1 - f));
        return sector switch
        {
            0 => (v, t, p),
            1 => (q, v, p),
            2 => (p, v, t),
            3 => (p, q, v),
            4 => (t, p, v),
            _ => (v, p, q),
        };
    }

    /// <summary>
    /// Each colour channel is converted from sRGB to linear before it goes into a byte; alpha is
    /// not converted.
    /// </summary>
    private static Color32 Linear((float, float, float) c, float alpha) =>
        new Color32(Byte(ToLinear(c.Item1)), Byte(ToLinear(c.Item2)), Byte(ToLinear(c.Item3)), Byte(alpha));

    /// <summary>
    /// The inverse of the sRGB curve: linear below 0.04045 and a 2.4 power above, so 0.5 gives
    /// about 0.214.
    /// </summary>
    private static float ToLinear(float s) =>
        s <= 0.04045f ? s / 12.92f : MathF.Pow((s + 0.055f) / 1.055f, 2.4f);

    /// <summary>
    /// Rounds to the nearest value and clamps to 0 to 255; for example, alpha 0.74 gives 189.2,
    /// which becomes 189.
    /// </summary>
    private static byte Byte(float x) => (byte)Math.Clamp((int)(x * 255 + 0.5f), 0, 255);

    /// <summary>
    /// Runs after the game's level cleanup, so nothing from the old level outlives it.
    /// </summary>
    [HarmonyPatch(typeof(MapDetails), "OnLevelCleanup")]
    private static class Cleanup
    {
        private static void Postfix()
        {
            Drop("the level was cleaned up");
        }
    }

    /// <summary>
    /// Reads the navmesh the map holds once Extract has run. Errors are caught here so none escape
    /// from the patched method.
    /// </summary>
    [HarmonyPatch(typeof(MapDetails), "Extract")]
    private static class Taken
    {
        private static void Postfix(MapDetails __instance)
        {
            try
            {
                Take(__instance != null ? __instance.m_navmesh : null);
            }
            catch (Exception e)
            {
                if (_errors++ < 5) Plugin.L.LogError($"level mesh: {e}");
                Drop("an error");
            }
        }
    }

    /// <summary>The cutting, done off the game's thread: the floors cut along the area grid's cells, the walls
    /// and seams along the navmesh's open edges, the pieces nobody reaches found, and the mesh's corners, colours
    /// and index lists made.</summary>
    private sealed class Job
    {
        /// <summary>
        /// Both flags cross threads, so they are volatile: Drop writes Stop and Run's finally block
        /// writes Finished.
        /// </summary>
        public volatile bool Stop;
        public volatile bool Finished;
        /// <summary>
        /// Stays 0 until a thread takes the job in Run; Interlocked lets only the first caller take
        /// it.
        /// </summary>
        private int _taken;
        public bool Taken => Volatile.Read(ref _taken) != 0;
        /// <summary>
        /// _at is read from the game's thread without locking, so the number shown may lag.
        /// </summary>
        public string Progress => $"{_stage} {_at}";
        private volatile string _stage = "floors";
        /// <summary>
        /// Run sets this on any exception, and JobDone reads it once Finished is set.
        /// </summary>
        public Exception Error;
        public double Ms;
        public Vector3[] Vertices;
        public Color32[] Colours;
        public Vector2[] Uvs;
        public int[][] FloorIdx, WallIdx;
        /// <summary>
        /// Sums of floor-piece centres per area slot, with the last slot for no area; Middle
        /// divides them by MidN.
        /// </summary>
        public readonly float[] MidX, MidY, MidZ;
        public readonly int[] MidN;
        public int Triangles;
        /// <summary>
        /// Per navmesh triangle: true if its joined piece is left out. PieceArea holds that piece's
        /// total area.
        /// </summary>
        public bool[] Island;
        public float[] PieceArea;
        public Vector3[] Doors;
        public Vector3[] From;
        public Vector3[] To;
        public string WaysSaid = "nothing read";

        /// <summary>
        /// The navmesh exactly as the job was given it; the job only reads these arrays.
        /// </summary>
        private readonly Vector3[] _v;
        private readonly int[] _t;
        private readonly AreaGrid _grid;
        private readonly int _areas;
        private readonly int[] _zones;
        /// <summary>
        /// The vertices being built, the area of each (-1 for none), and the triangle indices; Make
        /// frees all three.
        /// </summary>
        private List<Vector3> _pos = new();
        private List<int> _posArea = new();
        private List<int> _tris = new();

        /// <summary>
        /// Counts for the summary line in Counts.
        /// </summary>
        private int _pieces, _piecesNone, _wallPieces, _wallsNone, _wallsOpen;

        private string _islandsSaid = "";
        /// <summary>
        /// _tri3 holds the triangle, and _tmp, _col and _piece hold clip results of at most seven
        /// corners, so twelve leaves room.
        /// </summary>
        private readonly Vector3[] _tri3 = new Vector3[3];
        private readonly Vector3[] _col = new Vector3[12];
        private readonly Vector3[] _piece = new Vector3[12];
        private readonly Vector3[] _tmp = new Vector3[12];
        private readonly List<float> _cross = new();
        /// <summary>
        /// Per area slot, the start position in _tris of each of its floor triangles and wall
        /// quads.
        /// </summary>
        private readonly List<int>[] _floorsOf, _wallsOf;

        public Job(Vector3[] v, int[] t, AreaGrid grid, int areas, int[] zones)
        {
            _v = v; _t = t; _grid = grid; _areas = areas; _zones = zones;
            int n = areas + 1; // the last one collects what is in no area
            _floorsOf = new List<int>[n]; _wallsOf = new List<int>[n];
            for (int i = 0; i < n; i++) { _floorsOf[i] = new List<int>(); _wallsOf[i] = new List<int>(); }
            MidX = new float[n]; MidY = new float[n]; MidZ = new float[n]; MidN = new int[n];
        }

        /// <summary>Joined pieces of floor smaller than this, in square metres, are left out.</summary>
        public const float IslandArea = 12f;

        /// <summary>How wide the strip of floor is that is laid instead of a wall where the floor goes on behind an edge.</summary>
        private const float SeamWidth = 0.12f;

        public string Counts() => $"{_pieces} floor pieces ({_piecesNone} in no area), {_wallPieces} wall pieces ({_wallsNone} in no area; {_wallsOpen} more left out, the floor going on behind them: its seam closed); {_islandsSaid}";

        public void Run()
        {
            // Only the first caller runs the job; a second caller, from Inline or a late thread,
            // returns without touching it, and the first one sets Finished.
            if (Interlocked.Exchange(ref _taken, 1) != 0) return;
            var sw = Stopwatch.StartNew();
            try
            {
                // The edges and cells come first because FindIslands and FloorTri need them, and
                // the islands come before the floors because Floor reads Island.
                int count = _t.Length / 3;
                _stage = "edges";
                FindEdges();
                // A stopped job returns early, but the finally block still sets Finished; by then
                // Drop has already let go of the job.
                if (Stop) return;
                _stage = "islands";
                FindIslands();
                _stage = "floors";
                for (_at = 0; _at < count; _at++)
                {
                    // Checking Stop only every 1024 items keeps the loop cheap.
                    if ((_at & 1023) == 0 && Stop) return;
                    // Floor and AddPiece read this triangle's flag through _inIsland.
                    _inIsland = Island[_at];
                    Floor(_at);
                }
                _stage = "walls";
                for (_at = 0; _at < _edges.Count; _at++)
                {
                    if ((_at & 1023) == 0 && Stop) return;
                    WallPiece(_at);
                }
                _stage = "make";
                Make();
                Ms = sw.Elapsed.TotalMilliseconds;
            }
            catch (Exception e)
            {
                Error = e;
            }
            finally
            {
                Finished = true;
            }
        }

        private int _at;

        /// <summary>Whether the triangle being cut is in a piece that is left out: its floor then gets no area.</summary>
        private bool _inIsland;

        /// <summary>One triangle's floor, cut along the one-metre grid lines so every piece lies in one cell.</summary>
        private void Floor(int at)
        {
            // For each one-metre x column the triangle overlaps, two Cut calls keep the part
            // between gx and gx+1, and z rows then split that column the same way. For example, x
            // from 0.3 to 2.6 gives columns 0, 1 and 2.
            int o = at * 3;
            _tri3[0] = _v[_t[o]]; _tri3[1] = _v[_t[o + 1]]; _tri3[2] = _v[_t[o + 2]];
            float lo = MathF.Min(_tri3[0].x, MathF.Min(_tri3[1].x, _tri3[2].x));
            float hi = MathF.Max(_tri3[0].x, MathF.Max(_tri3[1].x, _tri3[2].x));
            for (int gx = (int)MathF.Floor(lo), x1 = (int)MathF.Floor(hi); gx <= x1; gx++)
            {
                int n = Cut(_tri3, 3, _tmp, onX: true, gx, 1);
                n = Cut(_tmp, n, _col, onX: true, gx + 1, -1);
                // A column the triangle only touches keeps fewer than three corners and is
                // skipped.
                if (n < 3) continue;
                float lo2 = float.MaxValue, hi2 = float.MinValue;
                for (int i = 0; i < n; i++) { lo2 = MathF.Min(lo2, _col[i].z); hi2 = MathF.Max(hi2, _col[i].z); }
                for (int gz = (int)MathF.Floor(lo2), z1 = (int)MathF.Floor(hi2); gz <= z1; gz++)
                {
                    int m = Cut(_col, n, _tmp, onX: false, gz, 1);
                    m = Cut(_tmp, m, _piece, onX: false, gz + 1, -1);
                    if (m >= 3) AddPiece(_piece, m);
                }
            }
        }

        /// <summary>Cuts a polygon along a line of the x axis (<paramref name="onX"/>) or the z axis: <paramref name="sign"/>
        /// +1 keeps what is above (and on) the line, -1 what is below.</summary>
        private static int Cut(Vector3[] src, int n, Vector3[] dst, bool onX, float at, float sign)
        {
            // One clipping pass against a line. Each corner on the kept side is copied, and each
            // edge that crosses the line adds the crossing point, so a convex polygon gains at
            // most one corner. For example, corners at x 0.3 and 1.4 cut at 1 with sign -1 give da
            // 0.7, db -0.4 and f 0.636, which adds a corner at x 1.0.
            int m = 0;
            for (int i = 0; i < n; i++)
            {
                var a = src[i]; var b = src[i + 1 < n ? i + 1 : 0];
                float da = sign * ((onX ? a.x : a.z) - at), db = sign * ((onX ? b.x : b.z) - at);
                if (da >= 0) dst[m++] = a;
                // da - db is never zero here, since exactly one of the two is negative.
                if ((da >= 0) != (db >= 0))
                {
                    float f = da / (da - db);
                    dst[m++] = new Vector3(a.x + (b.x - a.x) * f, a.y + (b.y - a.y) * f, a.z + (b.z - a.z) * f);
                }
            }
            return m;
        }

        /// <summary>One cut piece of floor: a fan from its first corner, given the area its middle is in.</summary>
        private void AddPiece(Vector3[] poly, int n)
        {
            // Sums the fan triangles' areas as half their cross products' lengths, in 3D so that
            // slopes count.
            float area = 0, sx = 0, sy = 0, sz = 0;
            var p0 = poly[0];
            for (int i = 1; i + 1 < n; i++)
            {
                var e1 = poly[i]; var e2 = poly[i + 1];
                float x1 = e1.x - p0.x, y1 = e1.y - p0.y, z1 = e1.z - p0.z;
                float x2 = e2.x - p0.x, y2 = e2.y - p0.y, z2 = e2.z - p0.z;
                float cx = y1 * z2 - z1 * y2, cy = z1 * x2 - x1 * z2, cz = x1 * y2 - y1 * x2;
                area += MathF.Sqrt(cx * cx + cy * cy + cz * cz) * 0.5f;
            }
            // Slivers under 0.0005 m², left by cuts near a grid line, are dropped.
            if (area < 0.0005f) return;
            for (int i = 0; i < n; i++) { sx += poly[i].x; sy += poly[i].y; sz += poly[i].z; }
            // The area is looked up at the average of the corners; pieces of left-out floor get
            // none.
            int at = _inIsland ? -1 : _grid.AreaAt(sx / n, sy / n, sz / n, count: true, reach: AreaGrid.Reach);
            // Not found close by: asked again, further out.
            if (at < 0 && !_inIsland) at = _grid.AreaAt(sx / n, sy / n, sz / n, count: false, reach: AreaGrid.Far);
            _pieces++;
            if (at < 0) _piecesNone++;
            else { MidX[at] += sx / n; MidY[at] += sy / n; MidZ[at] += sz / n; MidN[at]++; }
            // Each piece gets corners of its own, not shared with neighbours, so corner colours
            // can differ by area.
            int s0 = _pos.Count;
            for (int i = 0; i < n; i++) { _pos.Add(poly[i]); _posArea.Add(at); }
            // Pieces in no area are filed under the extra last slot.
            var flo = _floorsOf[at < 0 ? _areas : at];
            // Each entry stored is the start of a triangle in _tris, and Make reads three indices
            // from there.
            for (int i = 1; i + 1 < n; i++) { flo.Add(_tris.Count); _tris.Add(s0); _tris.Add(s0 + i); _tris.Add(s0 + i + 1); }
        }

        /// <summary>Welds corners closer than two centimetres, finds the edges only one triangle has, and files
        /// every triangle under the 4 m cells it covers.</summary>
        private void FindEdges()
        {
            // Corners are keyed by their position rounded to 2 cm steps (times 50), and every
            // corner with the same key maps to the first one seen.
            var first = new Dictionary<(int, int, int), int>(_v.Length);
            var weld = new int[_v.Length];
            for (int i = 0; i < _v.Length; i++)
            {
                var p = _v[i];
                var key = ((int)MathF.Round(p.x * 50), (int)MathF.Round(p.y * 50), (int)MathF.Round(p.z * 50));
                if (!first.TryGetValue(key, out int w))
                {
                    w = i;
                    first[key] = i;
                }
                weld[i] = w;
            }
            _weld = weld;

            // Each undirected edge is keyed with its smaller welded index in the high 32 bits and
            // the larger in the low, so corners 7 and 3 give (3 << 32) | 7. The first triangle
            // seen is kept as the edge's owner.
            var seen = new Dictionary<long, (int count, int a, int b, int tri)>(_t.Length);
            for (int tri = 0; tri < _t.Length / 3; tri++)
            {
                for (int k = 0; k < 3; k++)
                {
                    int a = weld[_t[tri * 3 + k]];
                    int b = weld[_t[tri * 3 + (k + 1) % 3]];
                    // An edge whose two corners welded together is degenerate and is skipped.
                    if (a == b) continue;
                    long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                    seen[key] = seen.TryGetValue(key, out var e) ? (e.count + 1, e.a, e.b, e.tri) : (1, a, b, tri);
                }
            }
            // Only edges used by exactly one triangle count as open; edges shared by two or more
            // are inside the mesh.
            _edges = new List<(int a, int b, int tri)>();
            foreach (var e in seen.Values)
                if (e.count == 1) _edges.Add((e.a, e.b, e.tri));

            // Each triangle goes into every 4 m cell its bounding box overlaps, so one cell lookup
            // finds all triangles over a point.
            _triCells = new Dictionary<long, List<int>>();
            for (int tri = 0; tri < _t.Length / 3; tri++)
            {
                var a = _v[_t[tri * 3]]; var b = _v[_t[tri * 3 + 1]]; var c = _v[_t[tri * 3 + 2]];
                int x0 = (int)MathF.Floor(MathF.Min(a.x, MathF.Min(b.x, c.x)) / TriCell);
                int x1 = (int)MathF.Floor(MathF.Max(a.x, MathF.Max(b.x, c.x)) / TriCell);
                int z0 = (int)MathF.Floor(MathF.Min(a.z, MathF.Min(b.z, c.z)) / TriCell);
                int z1 = (int)MathF.Floor(MathF.Max(a.z, MathF.Max(b.z, c.z)) / TriCell);
                for (int x = x0; x <= x1; x++)
                    for (int z = z0; z <= z1; z++)
                    {
                        // x in the high 32 bits, z's bits in the low.
                        long key = ((long)x << 32) ^ (uint)z;
                        if (!_triCells.TryGetValue(key, out var list)) _triCells[key] = list = new List<int>(8);
                        list.Add(tri);
                    }
            }
        }

        private bool FloorAt(float x, float y, float z, float reach) => FloorTri(x, y, z, reach) >= 0;

        /// <summary>The navmesh triangle right under or over the point within <paramref name="reach"/> of its
        /// height, the closest in height if several; -1 if none.</summary>
        private int FloorTri(float x, float y, float z, float reach)
        {
            // Only the point's own 4 m cell is searched, which is enough because triangles are
            // filed in every cell they overlap.
            long key = ((long)(int)MathF.Floor(x / TriCell) << 32) ^ (uint)(int)MathF.Floor(z / TriCell);
            if (!_triCells.TryGetValue(key, out var list)) return -1;
            int best = -1;
            float bestDy = reach;
            foreach (int tri in list)
            {
                var a = _v[_t[tri * 3]]; var b = _v[_t[tri * 3 + 1]]; var c = _v[_t[tri * 3 + 2]];
                // Barycentric weights in the xz plane; a det near zero means a triangle seen
                // edge-on from above, which is skipped.
                float det = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
                if (MathF.Abs(det) < 1e-9f) continue;
                float l1 = ((b.z - c.z) * (x - c.x) + (c.x - b.x) * (z - c.z)) / det;
                float l2 = ((c.z - a.z) * (x - c.x) + (a.x - c.x) * (z - c.z)) / det;
                float l3 = 1 - l1 - l2;
                // A negative weight puts the point outside the triangle's outline.
                if (l1 < 0 || l2 < 0 || l3 < 0) continue;
                // The height gap to the triangle's plane at the point; for example, floor at 2.1
                // under a point at 2.4 gives 0.3, which is within a reach of 0.5.
                float dy = MathF.Abs(l1 * a.y + l2 * b.y + l3 * c.y - y);
                // With <=, a later triangle at an equal gap wins.
                if (dy <= bestDy)
                {
                    bestDy = dy;
                    best = tri;
                }
            }
            return best;
        }

        /// <summary>Joins the navmesh's triangles into pieces (shared corners, floor just past an open edge, ladders
        /// and links), then leaves out the pieces that are too small and those no area's nodes or doors are on.</summary>
        private void FindIslands()
        {
            // Union-find over triangles: find halves the path as it walks, and link joins two
            // roots.
            int count = _t.Length / 3;
            var up = new int[count];
            for (int i = 0; i < count; i++) up[i] = i;
            int find(int i)
            {
                while (up[i] != i) { up[i] = up[up[i]]; i = up[i]; }
                return i;
            }
            void link(int a, int b) { a = find(a); b = find(b); if (a != b) up[a] = b; }

            var corner = new int[_v.Length];
            Array.Fill(corner, -1);
            // Triangles that share a welded corner are joined.
            for (int at = 0; at < count; at++)
                for (int k = 0; k < 3; k++)
                {
                    int c = _weld[_t[at * 3 + k]];
                    if (corner[c] < 0) corner[c] = at; else link(at, corner[c]);
                }
            foreach (var (a, b, owner) in _edges)
            {
                // Edges with no flat length give no normal and are skipped.
                if (!Outward(a, b, owner, out float outX, out float outZ)) continue;
                var p = _v[a]; var q = _v[b];
                // A few centimetres past the edge: floor there joins the two.
                int stepped = FloorTri((p.x + q.x) * 0.5f + outX * 0.06f, (p.y + q.y) * 0.5f, (p.z + q.z) * 0.5f + outZ * 0.06f, 0.5f);
                if (stepped >= 0) link(owner, stepped);
            }
            // Ladders and off-mesh links join the floors at their two ends.
            int links = 0;
            // From and To are walked in step, and a pair joins floors only if floor is found near
            // both ends.
            for (int i = 0; From != null && To != null && i < From.Length && i < To.Length; i++)
            {
                int a = NearTri(From[i]), b = NearTri(To[i]);
                if (a >= 0 && b >= 0) { link(a, b); links++; }
            }
            var tri = new float[count];
            // Each joined piece's total area is added up at its root.
            for (int i = 0; i < count; i++) tri[find(i)] += TriArea(i);
            // Each area's main piece is the one most of its nodes stand on.
            var doorHave = new bool[count];
            var on = new Dictionary<long, int>();
            int doorLinks = 0;
            // Counts, per area and piece, the grid's nodes of that area that lie within 0.5 m in
            // height of the piece.
            _grid.EachNode((x, y, z, area) =>
            {
                if (area < 0) return;
                int at = FloorTri(x, y, z, 0.5f);
                if (at < 0) return;
                // Area in the high 32 bits, the piece's root in the low.
                long k = ((long)area << 32) | (uint)find(at);
                on[k] = on.TryGetValue(k, out int c) ? c + 1 : 1;
            });
            var best = new Dictionary<int, (int root, int count)>();
            foreach (var (k, c) in on)
            {
                int a = (int)(k >> 32), root = (int)(uint)k;
                // On a tie, the piece counted first stays.
                if (!best.TryGetValue(a, out var b) || c > b.count) best[a] = (root, c);
            }
            foreach (var (root, _) in best.Values) doorHave[root] = true;
            // The pieces a door stands on are kept too.
            for (int i = 0; Doors != null && i < Doors.Length; i++)
            {
                int at = NearTri(Doors[i]);
                if (at >= 0) { doorHave[find(at)] = true; doorLinks++; }
            }
            // If no area's main piece and no door was found, nothing is left out as sealed, and
            // only small pieces are left out.
            bool anyMarked = best.Count > 0 || doorLinks > 0;
            Island = new bool[count];
            PieceArea = new float[count];
            var small = new List<float>(); var sealed_ = new List<float>(); var kept = new List<float>();
            for (int i = 0; i < count; i++)
            {
                int root = find(i);
                bool isSmall = tri[root] < IslandArea;
                bool isSealed = anyMarked && !doorHave[root];
                // Each piece's area is listed once, at its root triangle, under small if it
                // applies, else sealed, else kept.
                if (root == i) (isSmall ? small : isSealed ? sealed_ : kept).Add(tri[root]);
                PieceArea[i] = tri[root];
                if (isSmall || isSealed) Island[i] = true;
            }
            small.Sort(); sealed_.Sort(); kept.Sort();
            // Have joins up to count sorted areas starting at from, with from clipped at zero;
            // from = Count - 5 gives the five largest.
            static string Have(List<float> a, int from, int count) => string.Join(", ", a.GetRange(Math.Max(0, from), Math.Min(count, a.Count - Math.Max(0, from))).ConvertAll(v => v.ToString("0.#")));
            float inSmall = 0; foreach (var a in small) inSmall += a;
            _islandsSaid = $"{small.Count} islands left out ({inSmall:0} m², the largest {Have(small, small.Count - 5, 5)} m²), {sealed_.Count} pieces nothing leads to left out (the largest {Have(sealed_, sealed_.Count - 5, 5)} m²; {WaysSaid}: {links} joined, {doorLinks} door sides found, {best.Count} areas' main pieces), {kept.Count} pieces of floor kept (the smallest {Have(kept, 0, 5)} m², the largest {Have(kept, kept.Count - 3, 3)} m²)";
        }

        /// <summary>
        /// These give Floors the cell lists and navmesh arrays once the job is done.
        /// </summary>
        public Dictionary<long, List<int>> Cells => _triCells;
        public Vector3[] NavV => _v;
        public int[] NavT => _t;
        /// <summary>
        /// Ring radii in metres for NearTri.
        /// </summary>
        readonly static float[] Rings = { 0.5f, 1f, 1.5f };

        /// <summary>The floor under a point within a metre and a half of its height, else the first found on rings
        /// around it; -1 if none.</summary>
        private int NearTri(Vector3 p)
        {
            // First looks within 1.5 m in height right at the point, then in eight directions 45°
            // apart on rings of 0.5, 1 and 1.5 m.
            int at = FloorTri(p.x, p.y, p.z, 1.5f);
            if (at >= 0) return at;
            foreach (float d in Rings)
                for (int k = 0; k < 8; k++)
                {
                    // k times a quarter turn of pi radians, so 0 to 7 steps of 45°.
                    float a = k * 0.785398f;
                    at = FloorTri(p.x + MathF.Cos(a) * d, p.y, p.z + MathF.Sin(a) * d, 1.5f);
                    if (at >= 0) return at;
                }
            return -1;
        }

        /// <summary>
        /// The 3D area of a navmesh triangle, as half its cross product's length.
        /// </summary>
        private float TriArea(int tri)
        {
            var a = _v[_t[tri * 3]]; var b = _v[_t[tri * 3 + 1]]; var c = _v[_t[tri * 3 + 2]];
            float x1 = b.x - a.x, y1 = b.y - a.y, z1 = b.z - a.z, x2 = c.x - a.x, y2 = c.y - a.y, z2 = c.z - a.z;
            float cx = y1 * z2 - z1 * y2, cy = z1 * x2 - x1 * z2, cz = x1 * y2 - y1 * x2;
            return MathF.Sqrt(cx * cx + cy * cy + cz * cz) * 0.5f;
        }

        /// <summary>The edge's flat normal, turned to point away from the triangle it is an edge of.</summary>
        private bool Outward(int ia, int ib, int tri, out float outX, out float outZ)
        {
            // The edge's normal in the flat xz plane, (-dz, dx), normalised and flipped if it
            // points towards the triangle's centre. For example, an edge from (0,0) to (1,0) with
            // the centre at z 0.3 gives (0,1), which points at the centre and so becomes (0,-1).
            var a = _v[ia]; var b = _v[ib];
            int o = tri * 3;
            var p = _v[_t[o]]; var q = _v[_t[o + 1]]; var r = _v[_t[o + 2]];
            float ocx = (p.x + q.x + r.x) / 3, ocz = (p.z + q.z + r.z) / 3;
            outX = -(b.z - a.z); outZ = b.x - a.x;
            float len = MathF.Sqrt(outX * outX + outZ * outZ);
            // An edge with a near-zero flat length stands vertically and has no flat normal.
            if (len <= 1e-5f) return false;
            outX /= len; outZ /= len;
            if (outX * (ocx - (a.x + b.x) * 0.5f) + outZ * (ocz - (a.z + b.z) * 0.5f) > 0) { outX = -outX; outZ = -outZ; }
            return true;
        }

        // --- walls: an open edge of the navmesh gets a wall, cut along the grid lines, unless the floor goes on
        // just past it: then a thin seam of floor.

        private const float TriCell = 4f;

        /// <summary>
        /// Open edges as pairs of welded corners, each with the triangle that owns it.
        /// </summary>
        private List<(int a, int b, int tri)> _edges;

        // Each corner's welded corner: the first corner within two centimetres of it.
        private int[] _weld;

        /// <summary>
        /// Maps a 4 m cell key to the triangles over that cell.
        /// </summary>
        private Dictionary<long, List<int>> _triCells;

        /// <summary>
        /// Uses the same outward normal as Outward, but an edge with no flat length still gets a
        /// wall, only never a seam.
        /// </summary>
        private void WallPiece(int at)
        {
            var (ia, ib, tri) = _edges[at];
            var a = _v[ia]; var b = _v[ib];
            int o = tri * 3;
            var p = _v[_t[o]]; var q = _v[_t[o + 1]]; var r = _v[_t[o + 2]];
            float cx = (p.x + q.x + r.x) / 3, cz = (p.z + q.z + r.z) / 3;
            float outX = -(b.z - a.z), outZ = b.x - a.x;
            float len = MathF.Sqrt(outX * outX + outZ * outZ);
            if (len > 1e-5f)
            {
                outX /= len; outZ /= len;
                if (outX * (cx - (a.x + b.x) * 0.5f) + outZ * (cz - (a.z + b.z) * 0.5f) > 0) { outX = -outX; outZ = -outZ; }
            }
            _cross.Clear();
            _cross.Add(0);
            // Split fractions at every whole-metre x and z line the edge crosses, plus its two
            // ends; for example, x from 0.5 to 2.5 adds 0.25 and 0.75.
            AddCrossings(a.x, b.x, 1);
            AddCrossings(a.z, b.z, 1);
            _cross.Add(1);
            _cross.Sort();
            for (int i = 0; i + 1 < _cross.Count; i++)
            {
                float f0 = _cross[i], f1 = _cross[i + 1];
                // Crossings at almost the same fraction, as at a cell corner, leave slivers that
                // are skipped.
                if (f1 - f0 < 0.0001f) continue;
                var s = Lerp(a, b, f0);
                var e = Lerp(a, b, f1);
                float mx = (s.x + e.x) * 0.5f, my = (s.y + e.y) * 0.5f, mz = (s.z + e.z) * 0.5f;
                // Floor 6 cm outside the segment's middle, within half a metre in height, makes
                // the edge open.
                bool open = len > 1e-5f && FloorAt(mx + outX * 0.06f, my, mz + outZ * 0.06f, 0.5f);
                // The area is asked for a little inside, towards the triangle's middle.
                float dx = cx - mx, dz = cz - mz;
                float d = MathF.Sqrt(dx * dx + dz * dz);
                // Moved 35 cm towards the triangle's centre so the lookup lands on this side of
                // the edge.
                if (d > 0.0001f) { mx += dx / d * 0.35f; mz += dz / d * 0.35f; }
                bool island = Island[tri];
                int area = island ? -1 : _grid.AreaAt(mx, my, mz, true, AreaGrid.Reach);
                // The same two-step lookup as for floor pieces: near with lit cells first, then
                // wider without.
                if (area < 0 && !island) area = _grid.AreaAt(mx, my, mz, false, AreaGrid.Far);
                if (open)
                {
                    Seam(s, e, outX, outZ, area);
                    continue;
                }
                _wallPieces++;
                if (area < 0) _wallsNone++;
                int s0 = _pos.Count;
                _pos.Add(s);
                _pos.Add(e);
                // The corners are s, e, raised e and raised s, and triangles (0,1,2) and (0,2,3)
                // make the quad.
                _pos.Add(new Vector3(e.x, e.y + WallHeight, e.z));
                _pos.Add(new Vector3(s.x, s.y + WallHeight, s.z));
                for (int k = 0; k < 4; k++) _posArea.Add(area);
                // Each wall is filed by the start of its six indices, and Make copies all six.
                _wallsOf[area < 0 ? _areas : area].Add(_tris.Count);
                _tris.Add(s0); _tris.Add(s0 + 1); _tris.Add(s0 + 2);
                _tris.Add(s0); _tris.Add(s0 + 2); _tris.Add(s0 + 3);
            }
        }

        /// <summary>A thin strip of floor past an edge the floor goes on behind, in place of a wall.</summary>
        private void Seam(Vector3 s, Vector3 e, float outX, float outZ, int where)
        {
            // Counted among the left-out walls, but filed and coloured as floor of the same area.
            _wallsOpen++;
            int s0 = _pos.Count;
            _pos.Add(s);
            _pos.Add(e);
            _pos.Add(new Vector3(e.x + outX * SeamWidth, e.y, e.z + outZ * SeamWidth));
            _pos.Add(new Vector3(s.x + outX * SeamWidth, s.y, s.z + outZ * SeamWidth));
            for (int k = 0; k < 4; k++) _posArea.Add(where);
            var flo = _floorsOf[where < 0 ? _areas : where];
            flo.Add(_tris.Count);
            _tris.Add(s0); _tris.Add(s0 + 1); _tris.Add(s0 + 2);
            flo.Add(_tris.Count);
            _tris.Add(s0); _tris.Add(s0 + 2); _tris.Add(s0 + 3);
        }

        /// <summary>Where, as a fraction of the way from <paramref name="u"/> to <paramref name="w"/>, the line
        /// crosses a multiple of <paramref name="step"/>.</summary>
        private void AddCrossings(float u, float w, float step)
        {
            // An edge flat along this axis crosses no lines on it.
            if (MathF.Abs(w - u) < 1e-6f) return;
            float lo = MathF.Min(u, w), hi = MathF.Max(u, w);
            // Takes multiples of step from lo up to, but not including, hi; the strict bounds on f
            // keep the ends from being added twice.
            for (float x = MathF.Ceiling(lo / step) * step; x < hi; x += step)
            {
                float f = (x - u) / (w - u);
                if (f > 0 && f < 1) _cross.Add(f);
            }
        }

        private static Vector3 Lerp(Vector3 a, Vector3 b, float t) =>
            new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);

        /// <summary>The mesh's corners, colours, uvs and index lists by area.</summary>
        private void Make()
        {
            int n = _areas;
            int count = _pos.Count;
            // Two colours per area slot from the same hue: a darker, translucent floor and a
            // paler, nearly opaque wall, or grey for the slot with no area.
            var floorColour = new Color32[n + 1];
            var wallColour = new Color32[n + 1];
            for (int i = 0; i <= n; i++)
            {
                var (hue, grey) = Hue(i);
                floorColour[i] = Linear(grey ? (0.36f, 0.38f, 0.41f) : Hsv(hue, 0.42f, 0.58f), 0.74f);
                wallColour[i] = Linear(grey ? (0.7f, 0.73f, 0.76f) : Hsv(hue, 0.16f, 1f), 0.96f);
            }
            var colours = new Color32[count];
            var isWall = new bool[count];
            // Vertices used by any wall quad are marked so they take the wall colour, while floors
            // and seams keep the floor colour.
            for (int i = 0; i <= n; i++)
                foreach (int w in _wallsOf[i])
                    for (int k = 0; k < 6; k++) isWall[_tris[w + k]] = true;
            for (int i = 0; i < count; i++)
            {
                // -1 means no area and takes the last slot's colour.
                int a = _posArea[i] < 0 ? n : _posArea[i];
                colours[i] = isWall[i] ? wallColour[a] : floorColour[a];
            }
            FloorIdx = new int[n + 1][];
            WallIdx = new int[n + 1][];
            for (int i = 0; i <= n; i++)
            {
                var floors = _floorsOf[i];
                var fi = FloorIdx[i] = new int[floors.Count * 3];
                for (int k = 0; k < floors.Count; k++)
                {
                    int s = floors[k];
                    fi[k * 3] = _tris[s];
                    fi[k * 3 + 1] = _tris[s + 1];
                    fi[k * 3 + 2] = _tris[s + 2];
                }
                var walls = _wallsOf[i];
                var wi = WallIdx[i] = new int[walls.Count * 6];
                for (int k = 0; k < walls.Count; k++)
                    for (int j = 0; j < 6; j++) wi[k * 6 + j] = _tris[walls[k] + j];
            }
            Vertices = _pos.ToArray();
            Colours = colours;
            Uvs = new Vector2[count];
            for (int i = 0; i < count; i++)
            {
                var p = Vertices[i];
                // The uvs run along the two diagonals of the xz plane, so a texture lies at 45° to
                // the world axes at a fixed scale.
                Uvs[i] = new Vector2((p.x + p.z) * 0.5050763f, (p.x - p.z) * 0.5050763f);
            }
            // Counts floor triangles, seam triangles and both triangles of each wall quad.
            Triangles = _tris.Count / 3;
            // The working lists are freed; the arrays above are what the game's thread reads.
            _pos = null;
            _posArea = null;
            _tris = null;
            _edges = null;
        }

        /// <summary>The area's hue from its zone's number; grey for what is in no area.</summary>
        private (float hue, bool grey) Hue(int area)
        {
            // Slot n, pieces in no area, is grey.
            if (area < 0 || area >= _areas) return (0f, true);
            // Zone numbers step the hue by a fixed fraction wrapped to [0,1), then scaled into 0.4
            // to 0.78. For example, zone 3 gives 3 × 0.6180339 = 1.854, wrapped to 0.854, times
            // 0.38 is 0.325, plus 0.4 gives 0.725.
            return (0.4f + _zones[area] * 0.6180339f % 1f * 0.38f, false);
        }
    }
}
