// Stand-in for the game's cell menu: the map page, the settings page with its submenus, rows and
// tabs, the settings' titles and tooltips, and the texts' reload. The methods the plug-in patches
// are real methods that do the plain part of the game's work; nothing is drawn.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

public enum eCellSettingID { None = 0, MouseSensitivity = 1, Fov = 2 }
public enum eSettingInputType { TextInput, HeadlineTextAndCheckbox, ToggleWithNoEvent, Toggle }

public static class CellSettingGlobals
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string GetLocalizedSettingTitle(eCellSettingID id) => id.ToString();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool TryGetLocalizedSettingsTooltip(eCellSettingID id, out string tooltip) { tooltip = null; return false; }
}

namespace Localization
{
    public static class Text
    {
        /// <summary>the items named by one of the game's text ids, put again with each update.</summary>
        public static readonly List<(CellMenu.CM_Item Item, uint Id)> ById = new();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UpdateAllTexts()
        {
            foreach (var (item, id) in ById) if (item != null) item.SetText($"game text {id}");
        }
    }
}

namespace CellMenu
{
    public enum eSettingsSubMenuId { DISPLAY = 0, CONTROLS = 1, KEY_MAPPING = 2, GAMEPAD_MAPPING = 3, AUDIO = 4 }

    public class iSettingsFieldData : Il2CppSystem.Object
    {
        public eCellSettingID Id;
        public eSettingInputType Type;
        public string Title = "";
    }
    public sealed class SettingsFieldData : iSettingsFieldData { }

    public class CM_Item : MonoBehaviour
    {
        public string Text = "";
        public SpriteRenderer m_hoverSprite;
        public Color m_spriteColorOrg = Color.white, m_spriteColorOut = Color.white, m_spriteColorOver = Color.white;
        public Color m_customSpriteDefaultColor = Color.white, m_customSpriteHoverColor = Color.white;
        public Il2CppStructArray<Color> m_textColorOrg = new Color[] { Color.white }, m_textColorOut = new Color[] { Color.white }, m_textColorOver = new Color[] { Color.white };
        public void SetText(string text)
        {
            Text = text;
            foreach (var t in GetComponentsInChildren<TMPro.TextMeshPro>(true)) t.text = text;
        }
    }

    public sealed class CM_ScrollWindow : CM_Item
    {
        public readonly List<iSettingsFieldData> Rows = new();
    }

    public sealed class CM_SettingsToggleButton : CM_Item
    {
        public eCellSettingID m_settingId;
        public bool m_value;
        public int Redrawn;
        public void OnValueUpdate() => Redrawn++;
    }

    public class CM_PageBase : MonoBehaviour
    {
        public static Camera Camera { get; set; }
    }

    public sealed class CM_PageSettings : CM_PageBase
    {
        public Il2CppSystem.Collections.Generic.List<CM_ScrollWindow> m_allSettingsWindows = new();
        /// <summary>the value the game keeps for each of its own toggles.</summary>
        public readonly Dictionary<eCellSettingID, bool> Toggles = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CreateKeyMappingSubMenu(eSettingsSubMenuId subMenuId) =>
            CreateSubmenu((uint)subMenuId, subMenuId, new Il2CppSystem.Collections.Generic.List<iSettingsFieldData>(), false, false);

        /// <summary>a tab button and its scroll window with a toggle button per toggle row.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CreateSubmenu(uint textId, eSettingsSubMenuId subMenuId, Il2CppSystem.Collections.Generic.List<iSettingsFieldData> settingsData, bool isCustom, bool isLast)
        {
            var button = new GameObject("tab " + subMenuId).AddComponent<CM_Item>();
            new GameObject("text").AddComponent<TMPro.TextMeshPro>().transform.SetParent(button.transform, false);
            button.transform.SetParent(transform, false);
            button.SetText(subMenuId.ToString());
            if (isCustom) Localization.Text.ById.Add((button, textId));
            var window = new GameObject("window " + subMenuId).AddComponent<CM_ScrollWindow>();
            window.transform.SetParent(transform, false);
            window.SetText(subMenuId.ToString());
            foreach (var row in settingsData ?? new())
            {
                window.Rows.Add(row);
                if (row.Type != eSettingInputType.ToggleWithNoEvent && row.Type != eSettingInputType.Toggle) continue;
                var toggle = new GameObject("row " + (int)row.Id).AddComponent<CM_SettingsToggleButton>();
                toggle.m_settingId = row.Id;
                toggle.transform.SetParent(window.transform, false);
                toggle.m_value = GetToggleValue(row.Id);
            }
            m_allSettingsWindows.Add(window);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool GetToggleValue(eCellSettingID setting) => Toggles.TryGetValue(setting, out var on) && on;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ToggleValue(eCellSettingID setting) => Toggles[setting] = !GetToggleValue(setting);
    }

    public sealed class CM_Cursor : MonoBehaviour
    {
        public Vector3 WorldPos => transform.position;
    }

    public sealed class CM_PageMap : CM_PageBase
    {
        public enum InteractionState { None, MoveMap, DrawPixels }

        public static Transform m_mapMoverElementsRoot;
        public static float WorldToUIDisScale = 5f;
        public static Vector3 WorldNorth = Vector3.forward, WorldEast = Vector3.right;
        public static Transform WorldRef;

        public GameObject m_mapMover, m_mapHolder, m_mapLegend;
        public CM_Cursor m_cursor;
        public InteractionState m_interactionState;
        public int m_drawPixelBufferSize = 500;
        public Il2CppStructArray<bool> m_playerIsDrawing = new bool[4];
        /// <summary>how many times the game drew its flat map's pixels.</summary>
        public int PixelsDrawn;

        public static Vector2 GetLocalGUIPos(Transform worldRef, Vector3 world)
        {
            var p = worldRef != null ? worldRef.InverseTransformPoint(world) : world;
            return new Vector2(Vector3.Dot(p, WorldEast), Vector3.Dot(p, WorldNorth)) * WorldToUIDisScale;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DrawWithPixels() => PixelsDrawn++;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendSyncedCursorPosition()
        {
            var me = SNetwork.SNet.LocalPlayer;
            (me?.PlayerAgent as Player.PlayerAgent)?.Sync.SendMapInteraction(m_cursor != null ? (Vector2)m_cursor.transform.localPosition : Vector2.zero, m_interactionState == InteractionState.DrawPixels);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateSyncedCursor(SNetwork.SNet_Player player, Vector2 pos, bool interact) { }
    }
}
