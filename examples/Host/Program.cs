// The example host: does BepInEx's part and the game's, no more. It points the config folder at
// the folder it is given (default: config beside it), loads the plug-in as the chainloader would,
// builds the game's menus and, given a level file, that level; then it steps frames as Unity does
// (Update, then LateUpdate, on every component AddComponent made, then the game's own calls) as
// the file's script says, and prints what the plug-in logs and what the game side holds.
//
//     Host [config folder] [level file]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using CellMenu;
using Player;
using TMPro;
using UnityEngine;

namespace Host;

public static class Program
{
    public static Level Level;
    static string _levelPath;
    static CM_PageMap _page;
    static CM_PageSettings _settings;
    static UI_Core _ui;
    static bool _open;
    static readonly Dictionary<PlayerAgent, Vector3> Walks = new();
    static readonly Dictionary<string, (Vector2 Pos, bool Draw)> Teammates = new();
    static readonly List<string> Parts = new();
    static int _sentPrinted;
    static readonly Dictionary<int, Vector3> Movers = new();
    static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();

    public static int Main(string[] args)
    {
        Paths.ConfigPath = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "config"));
        Directory.CreateDirectory(Paths.ConfigPath);
        Play(args.Length > 1 ? args[1] : null);
        return 0;
    }

    /// <summary>The plug-in loaded, the game's menus built, and the level (if any) played to its last frame.</summary>
    public static void Play(string levelFile)
    {
        // The other plug-ins the level file names (PadAssist too where it has more than one local player) load first.
        var lines = levelFile == null ? new() : File.ReadLines(levelFile).Select(l => l.Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries)).Where(w => w.Length > 0).ToList();
        if (lines.Count(w => w[0] == "player" && w[2] == "local") > 1) Load(typeof(PadAssist.Plugin));
        foreach (var w in lines.Where(w => w[0] == "plugin"))
            Load(w[1] switch { "CouchCoop" => typeof(CouchCoop.Plugin), "LogTracker" => typeof(LogTracker.Plugin), _ => throw new InvalidDataException($"level file: no plug-in {w[1]} the host can load") });
        Load(typeof(Map3D.Plugin));
        Game();
        if (levelFile == null) { for (int i = 0; i < 60; i++) Frame(); return; }
        Start(levelFile);
        // The first level's script and length run the whole play, through any level it loads.
        var (script, last) = (Level.Script, Level.Frames);
        while (Time.frameCount < last)
        {
            var now = Time.frameCount + 1;
            foreach (var (_, words) in script.Where(s => s.Frame == now).ToArray()) Do(words);
            Frame();
        }
        Print("the end");
        Console.WriteLine($"--- {Path.Combine(Paths.ConfigPath, "3DMap.cfg")}");
        Console.WriteLine(File.ReadAllText(Path.Combine(Paths.ConfigPath, "3DMap.cfg")));
    }

    /// <summary>A plug-in made and loaded as the chainloader does, and listed among the loaded ones.</summary>
    static void Load(Type type)
    {
        var plugin = (BasePlugin)Activator.CreateInstance(type);
        var meta = type.GetCustomAttribute<BepInPlugin>();
        IL2CPPChainloader.Instance.Plugins[meta.GUID] = new PluginInfo { Metadata = meta, Instance = plugin, Location = type.Assembly.Location };
        plugin.Load();
    }

    static T Child<T>(string name, Transform parent) where T : Component
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go.AddComponent<T>();
    }

    /// <summary>The game's side before a level: its GUI layers, HUD, map page and settings page.</summary>
    static void Game()
    {
        GuiManager.Current = new GuiManager { m_playerPings = Enumerable.Range(0, 4).Select(_ => new SyncedNavMarkerWrapper()).ToArray() };
        var hud = new GameObject("PlayerLayer");
        hud.AddComponent<RectTransform>().sizeDelta = new Vector2(1920, 1080);
        GuiManager.PlayerLayer = hud.AddComponent<PlayerGuiLayer>();
        Child<TextMeshPro>("hud text", hud.transform).text = "HEALTH";

        var menu = new GameObject("MainMenuLayer").AddComponent<MainMenuGuiLayer>();
        GuiManager.MainMenuLayer = menu;
        menu.GuiLayerBase = Child<GuiLayerBase>("layer base", menu.transform);
        menu.GuiLayerBase.m_cellUICanvas = Child<UI_CellUICanvas>("canvas", menu.transform);
        var camera = Child<Camera>("ui camera", menu.transform);
        camera.transform.position = new Vector3(0, 0, -1000);
        menu.GuiLayerBase.m_cellUICanvas.m_UICamera = camera;

        _page = Child<CM_PageMap>("CM_PageMap", menu.transform);
        _page.m_mapHolder = Child<Transform>("holder", _page.transform).gameObject;
        _page.m_mapMover = Child<Transform>("mover", _page.m_mapHolder.transform).gameObject;
        CM_PageMap.m_mapMoverElementsRoot = Child<Transform>("elements", _page.m_mapMover.transform);
        _page.m_mapLegend = Child<Transform>("legend", _page.transform).gameObject;
        _page.m_cursor = Child<CM_Cursor>("cursor", _page.transform);
        var button = Child<CM_Item>("map button", _page.transform);
        Child<TextMeshPro>("text", button.transform);
        button.SetText("Map <b>[TAB]</b>");
        CM_PageMap.WorldRef = new GameObject("world").transform;
        _page.gameObject.SetActive(false);
        menu.PageMap = _page;

        _settings = Child<CM_PageSettings>("CM_PageSettings", menu.transform);
        menu.PageSettings = _settings;
        _settings.CreateKeyMappingSubMenu(eSettingsSubMenuId.KEY_MAPPING);
        _settings.CreateKeyMappingSubMenu(eSettingsSubMenuId.GAMEPAD_MAPPING);
        Localization.Text.UpdateAllTexts();
        _ui = new GameObject("UI_Core").AddComponent<UI_Core>();
        FocusStateManager.CurrentState = eFocusState.FPS;
    }

    /// <summary>A level built from its file, the plug-ins it names registered, and the game's map extracted.</summary>
    static void Start(string path)
    {
        _levelPath = path;
        GameStateManager.CurrentStateName = eGameStateName.Generating;
        Level = Level.Read(path);
        GuiManager.Current.m_playerPingAutoHideDelay = Level.Pings;
        _page.m_drawPixelBufferSize = Level.Dots;
        Level.Map.Extract();
        GameStateManager.CurrentStateName = eGameStateName.InLevel;
        FocusStateManager.CurrentState = eFocusState.FPS;
        Console.WriteLine($"--- level {Path.GetFileName(path)}: {Level.Floors.Count} floors, {Level.Players.Count} players");
    }

    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>One line of the script, at the frame it names.</summary>
    static void Do(string[] w)
    {
        var frame = Time.frameCount + 1;
        switch (w[0])
        {
            case "walk": Walks[Level.Players[w[1]]] = new Vector3(F(w[2]), F(w[3]), F(w[4])); break;
            case "down": Level.Players[w[1]].Alive = false; break;
            case "key": Input.Down.Add(Enum.Parse<KeyCode>(w[1])); break;
            case "chat": PlayerChatManager.InChatMode = w[1] == "on"; break;
            case "map":
                _open = w[1] == "open";
                _page.gameObject.SetActive(_open);
                FocusStateManager.CurrentState = _open ? eFocusState.Map : eFocusState.FPS;
                break;
            case "cursor":
                _page.m_cursor.transform.localPosition = new Vector3(F(w[1]), F(w[2]), 0);
                _page.m_interactionState = w.Length > 3 && w[3] == "draw" ? CM_PageMap.InteractionState.DrawPixels : CM_PageMap.InteractionState.None;
                break;
            case "teammate": Teammates[w[1]] = (new Vector2(F(w[2]), F(w[3])), w.Length > 4 && w[4] == "draw"); break;
            case "row": // the row pressed: the game sets its value and redraws it
            {
                var id = (eCellSettingID)int.Parse(w[1]);
                var row = _settings.GetComponentsInChildren<CM_SettingsToggleButton>(true).First(b => b.m_settingId == id);
                row.m_value = _settings.ToggleValue(id);
                row.OnValueUpdate();
                break;
            }
            case "texts": Localization.Text.UpdateAllTexts(); break;
            case "pickup": Level.Items[w[1]].GetComponent<LG_PickupItem_Sync>().State.status = ePickupItemStatus.PickedUp; break;
            case "ping":
                var state = GuiManager.Current.m_playerPings[int.Parse(w[1])].m_stateReplicator;
                state.State = w[2] == "off" ? state.State with { status = eNavMarkerStatus.Hidden }
                    : new pNavMarkerState { style = Enum.Parse<eNavMarkerStyle>(w[2]), worldPos = new Vector3(F(w[3]), F(w[4]), F(w[5])), status = eNavMarkerStatus.Visible };
                break;
            case "edit": // edit <key> = <value>: the line of that key in the settings file, as a player edits it
            {
                var file = Path.Combine(Paths.ConfigPath, "3DMap.cfg");
                var line = string.Join(' ', w[1..]);
                var key = line[..line.IndexOf('=')].Trim();
                var lines = File.ReadAllLines(file).Select(l => l.StartsWith(key + " =") ? line : l).ToArray();
                File.WriteAllLines(file, lines);
                File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddSeconds(frame));
                break;
            }
            case "end": End(); break;
            case "load":
                if (Level != null) End();
                Start(Path.Combine(Path.GetDirectoryName(_levelPath) ?? "", w[1]));
                break;
            case "print": Print(string.Join(' ', w[1..])); break;
            default: throw new InvalidDataException($"script: '{w[0]}' is not a line the host knows");
        }
    }

    /// <summary>The level ended: the game's cleanup, and its objects gone.</summary>
    static void End()
    {
        if (Level == null) return;
        Level.Map.OnLevelCleanup();
        GameStateManager.CurrentStateName = eGameStateName.AfterLevel;
        Level.Drop();
        Walks.Clear();
        Console.WriteLine("--- level ended");
        Level = null;
    }

    /// <summary>One frame at 60 a second: Update, then LateUpdate, on the active components, then the game's interface
    /// render, and the map page's calls while it is open.</summary>
    public static void Frame()
    {
        // Paced as the game's frames are, so the plug-in's own thread gets the time a frame gives it.
        var due = TimeSpan.FromSeconds(Time.frameCount / 60.0) - Clock.Elapsed;
        if (due > TimeSpan.Zero) System.Threading.Thread.Sleep(due);
        Graphics.Executed.Clear();
        Time.frameCount++;
        Time.unscaledDeltaTime = 1f / 60;
        Time.unscaledTime += Time.unscaledDeltaTime;
        Time.realtimeSinceStartup = Time.unscaledTime;
        foreach (var (agent, to) in Walks.ToArray())
        {
            var at = agent.Position;
            var step = to - at;
            // 6 m a second.
            Level.Place(agent, step.magnitude <= 0.1f ? to : at + step.normalized * 0.1f);
            if (step.sqrMagnitude > 1e-6f) agent.TargetLookDir = new Vector3(step.x, 0, step.z).normalized;
            if (agent.Position == to) Walks.Remove(agent);
        }
        foreach (var step in new[] { "Update", "LateUpdate" })
            foreach (var c in UnityEngine.Scene.Live.ToArray().Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<MonoBehaviour>()))
                if (c.enabled) c.GetType().GetMethod(step, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(c, null);
        // CouchCoop draws the page in a part for each local player, that player the game's local one meanwhile.
        Parts.Clear();
        if (_open && Level != null && IL2CPPChainloader.Instance.Plugins.ContainsKey("melravel.CouchCoop"))
        {
            var me = PlayerManager.Local;
            var locals = Level.Players.Values.Where(a => a.Owner.IsLocal).ToList();
            for (int n = 1; n <= locals.Count; n++)
            {
                // Each part has its own place on the map.
                var mover = _page.m_mapMover.transform;
                mover.localPosition = Movers.GetValueOrDefault(n, mover.localPosition);
                PlayerManager.Local = locals[n - 1];
                _page.Update();
                CouchCoop.MapPart.BeforeDraw(n);
                Movers[n] = mover.localPosition;
                var texts = UnityEngine.Object.FindObjectsOfType<TMP_Text>().Where(t => t.transform.parent?.parent?.name == "3DMap map" && t.text.Length > 0);
                Parts.Add($"map part {n} ({locals[n - 1].Owner.NickName}): {string.Join(", ", texts.Select(t => $"'{t.text}' at {t.transform.localPosition}"))}");
            }
            PlayerManager.Local = me;
        }
        _ui?.RenderUI();
        if (_open && _page != null)
        {
            _page.Update();
            _page.DrawWithPixels();
            _page.SendSyncedCursorPosition();
            foreach (var (name, (pos, draw)) in Teammates)
                if (Level != null && Level.Players.TryGetValue(name, out var mate)) _page.UpdateSyncedCursor(mate.Owner, pos, draw);
        }
        Input.Down.Clear();
    }

    /// <summary>What the game side holds now: the plug-in's texts, the draws it gave, the settings rows, the map page,
    /// the map interactions sent.</summary>
    public static void Print(string why)
    {
        Console.WriteLine($"--- frame {Time.frameCount} {why}");
        foreach (var t in UnityEngine.Object.FindObjectsOfType<TMP_Text>())
            if (Ours(t.transform) && t.text.Length > 0)
                Console.WriteLine($"  text '{t.text.Replace("\n", " / ")}' at {t.transform.localPosition} under '{t.transform.parent?.parent?.name}'");
        foreach (var rt in UnityEngine.Object.FindObjectsOfType<RectTransform>().Where(r => r.name == "3DMap minimap"))
            Console.WriteLine($"  minimap on '{rt.parent.name}': corner {rt.pivot}, at {rt.anchoredPosition}, {rt.sizeDelta} scaled {rt.localScale.x:0.##}");
        foreach (var mesh in Graphics.Executed.SelectMany(c => c.Commands).Select(c => c.Mesh).Where(m => m != null && m.name.EndsWith("level")).Distinct())
            Console.WriteLine($"  mesh '{mesh.name}': {mesh.vertexCount} vertices in {mesh.colors32.Distinct().Count()} colours; triangles by part: " +
                              string.Join(", ", Enumerable.Range(0, mesh.subMeshCount).Select(i => $"{i} {mesh.GetIndices(i).Length / 3}")));
        foreach (var cmd in Graphics.Executed.Distinct())
        {
            var draws = cmd.Commands.Where(c => c.Kind == "draw").ToList();
            var parts = draws.GroupBy(c => $"{c.Mesh.name}#{c.SubMesh}").Select(g => $"{g.Key} x{g.Count()}");
            Console.WriteLine($"  buffer '{cmd.name}': {draws.Count} draws: {string.Join(", ", parts)}");
            if (why.Contains("draws")) // each thing's draw: its mesh, place and colour
                foreach (var d in draws.Where(d => !d.Mesh.name.EndsWith("level")))
                    Console.WriteLine($"    {d.Mesh.name} at ({d.Matrix.m03:0.#}, {d.Matrix.m13:0.#}, {d.Matrix.m23:0.#}) {d.Colour}");
        }
        var tabs = why.Contains("rows") || why == "the end";
        foreach (var tab in tabs ? _settings.GetComponentsInChildren<CM_Item>(true).Where(i => i.GetType() == typeof(CM_Item)) : new CM_Item[0])
            Console.WriteLine($"  tab '{tab.Text}', its text coloured {tab.GetComponentInChildren<TextMeshPro>().color}, sprites {tab.m_spriteColorOrg}");
        foreach (var window in tabs ? _settings.m_allSettingsWindows : new())
            foreach (var row in window.Rows)
            {
                CellSettingGlobals.TryGetLocalizedSettingsTooltip(row.Id, out var tip);
                var toggle = window.GetComponentsInChildren<CM_SettingsToggleButton>(true).FirstOrDefault(b => b.m_settingId == row.Id);
                Console.WriteLine($"  row {(int)row.Id} in '{window.Text}': '{CellSettingGlobals.GetLocalizedSettingTitle(row.Id)}'{(toggle != null ? $" = {toggle.m_value} (drawn {toggle.Redrawn} times)" : "")}{(tip != null ? $" ({tip})" : "")}");
            }
        Console.WriteLine($"  map page {(_open ? "open" : "closed")}: holder {(_page.m_mapHolder.activeSelf ? "on" : "off")}, legend {(_page.m_mapLegend.activeSelf ? "on" : "off")}, " +
                          $"mover at {_page.m_mapMover.transform.localPosition}, the game's pixels drawn {_page.PixelsDrawn} times");
        foreach (var part in Parts) Console.WriteLine("  " + part);
        var me = PlayerManager.Local;
        if (me != null && me.Sync.Sent.Count > 0)
        {
            var drawing = me.Sync.Sent.Skip(_sentPrinted).Where(s => s.Drawing).Select(s => s.Pos).Distinct().ToList();
            Console.WriteLine($"  map interactions sent: {me.Sync.Sent.Count}, last {me.Sync.Sent[^1]}{(drawing.Count > 0 ? $"; drawing at {string.Join(", ", drawing)}" : "")}");
            _sentPrinted = me.Sync.Sent.Count;
        }
    }

    static bool Ours(Transform t)
    {
        for (; t != null; t = t.parent) if (t.name.StartsWith("3DMap")) return true;
        return false;
    }
}
