// Stand-in for the game's players, network players, managers of game state, focus and chat, and
// its GUI: the members the plug-in reads, filled in by the example host.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum eDimensionIndex { Reality = 0, Arena = 1 }
public enum eGameStateName { Startup, Lobby, Generating, InLevel, AfterLevel }
public enum eFocusState { None, FPS, MainMenu, Map, Chat }

public static class GameStateManager { public static eGameStateName CurrentStateName { get; set; } }
public static class FocusStateManager { public static eFocusState CurrentState { get; set; } }
public static class PlayerChatManager { public static bool InChatMode { get; set; } }

public sealed class UI_CellUICanvas : MonoBehaviour { public Camera m_UICamera; }
public sealed class GuiLayerBase : MonoBehaviour { public UI_CellUICanvas m_cellUICanvas; }
public sealed class MainMenuGuiLayer : MonoBehaviour
{
    public CellMenu.CM_PageMap PageMap;
    public CellMenu.CM_PageSettings PageSettings;
    public GuiLayerBase GuiLayerBase;
}
public sealed class PlayerGuiLayer : MonoBehaviour { }

public sealed class GuiManager
{
    public static GuiManager Current { get; set; }
    public static MainMenuGuiLayer MainMenuLayer { get; set; }
    public static PlayerGuiLayer PlayerLayer { get; set; }
    public SyncedNavMarkerWrapper[] m_playerPings = new SyncedNavMarkerWrapper[0];
    public float m_playerPingAutoHideDelay = 10f;
}

/// <summary>the game's per-frame UI render call, which the plug-in hooks.</summary>
public sealed class UI_Core : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RenderUI() { }
}

namespace SNetwork
{
    public sealed class SNet_Player : Il2CppSystem.Object
    {
        public string NickName = "";
        public Color PlayerColor = Color.white;
        public bool IsLocal, IsBot, IsInSlot = true;
        public int Slot;
        public Agents.Agent PlayerAgent;
        public bool HasPlayerAgent => PlayerAgent != null;
        public int PlayerSlotIndex() => IsInSlot ? Slot : -1;
    }

    public static class SNet { public static SNet_Player LocalPlayer { get; set; } }
}

namespace Agents
{
    public class Agent : MonoBehaviour
    {
        public bool Alive = true;
        public eDimensionIndex DimensionIndex;
        public Vector3 Position => transform.position;
    }
}

namespace Player
{
    public sealed class PlayerLocomotion : Il2CppSystem.Object
    {
        public enum PLOC_State { Stand, Crouch, Run, Jump, Fall, Downed, Ladder }
        public PLOC_State m_currentStateEnum;
    }

    public sealed class PlayerSync : Il2CppSystem.Object
    {
        /// <summary>the map interactions sent, in order; the host prints them.</summary>
        public readonly List<(Vector2 Pos, bool Drawing)> Sent = new();
        public void SendMapInteraction(Vector2 pos, bool drawing) => Sent.Add((pos, drawing));
    }

    public sealed class PlayerAgent : Agents.Agent
    {
        public SNetwork.SNet_Player Owner;
        public string PlayerName => Owner?.NickName ?? "";
        public AIGraph.AIG_CourseNode CourseNode;
        public Vector3 TargetLookDir = Vector3.forward;
        public Vector3 Forward => TargetLookDir;
        public PlayerLocomotion Locomotion = new();
        public PlayerSync Sync = new();
    }

    public static class PlayerManager
    {
        public static readonly Il2CppSystem.Collections.Generic.List<PlayerAgent> PlayerAgentsInLevel = new();
        public static PlayerAgent Local { get; set; }
        public static PlayerAgent GetLocalPlayerAgent() => Local;
    }
}

