// Stand-in for the game: its screens and input (hud, messages, chat, console, menus, popups, camera, localization,
// input) and small helpers (Utils, Version). Messages shown to the player go to the console and to a script's screen;
// none of the game's own screens is open.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public Text m_hoverName;
    public Image m_crosshair;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        m_hoverName = new GameObject("HoverName", typeof(RectTransform)).AddComponent<Text>();
        m_crosshair = new GameObject("Crosshair", typeof(RectTransform)).AddComponent<Image>();
    }

    public static bool IsUserHidden() => false;
    public static bool InRadial() => false;
    public static bool IsPieceSelectionVisible() => false;

    /// <summary>Each frame the crosshair and the hover name follow what the local player looks at.</summary>
    public void Update()
    {
        if (Player.m_localPlayer) UpdateCrosshair(Player.m_localPlayer, 0f);
    }

    /// <summary>The hover name shows what the player looks at, as its Hoverable tells it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        var hover = player.GetHoverObject();
        var hoverable = hover == null ? null : hover.GetComponentInParent<Hoverable>();
        m_hoverName.text = hoverable == null ? string.Empty : Localization.instance.Localize(hoverable.GetHoverText());
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center }

    public static MessageHud instance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showNotification = false)
    {
        string shown = Localization.instance.Localize(text) + (amount > 0 ? " x" + amount : string.Empty);
        Debug.Log("[Message " + type + "] " + shown);
        ALIVE.Stubs.Person.Hud(type + ": " + shown);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowBiomeFoundMsg(string text, bool playStinger)
    {
        Debug.Log("[Banner] " + Localization.instance.Localize(text));
        ALIVE.Stubs.Person.Hud("Banner: " + Localization.instance.Localize(text));
    }
}

public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;

    public GameObject m_hudRoot;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        // On the hud's canvas, as the game's is: what stands on it is on the screen.
        m_hudRoot = new GameObject("EnemyHudRoot");
        m_hudRoot.AddComponent<Canvas>();
    }

    /// <summary>What the bars over the creatures near the local player read: name, stars, health, a size other than their kind's,
    /// and beside it the colours its body is drawn in where ALIVE coloured it.</summary>
    internal static IEnumerable<string> Lines()
    {
        var me = Player.m_localPlayer;
        if (instance == null || !me) yield break;
        foreach (var c in Character.GetAllCharacters().Where(c => !c.IsPlayer() && !c.IsDead() && Vector3.Distance(c.transform.position, me.transform.position) <= 30f))
            yield return "[enemy] " + c.GetHoverName() + (c.GetLevel() > 1 ? " " + new string('*', c.GetLevel() - 1) : string.Empty)
                + " " + c.GetHealth().ToString("0", CultureInfo.InvariantCulture) + "/" + c.GetMaxHealth().ToString("0", CultureInfo.InvariantCulture)
                + (Mathf.Abs(c.transform.localScale.x - 1f) > 0.001f ? " size " + c.transform.localScale.x.ToString("0.##", CultureInfo.InvariantCulture) : string.Empty)
                + string.Concat(c.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials)
                    .Where(m => m != null && m.name.EndsWith(" (ALIVE colours)", StringComparison.Ordinal)).Distinct().Select(Colours));
    }

    // A coloured material's hue, saturation and value, and its glow where it gives one off.
    private static string Colours(Material m)
    {
        string N(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);
        var glow = m.GetColor("_EmissionColor");
        return " [colours hue " + N(m.GetFloat("_Hue")) + ", saturation " + N(m.GetFloat("_Saturation")) + ", value " + N(m.GetFloat("_Value"))
            + (m.shaderKeywords.Contains("_EMISSION") ? ", glow " + N(glow.r) + " " + N(glow.g) + " " + N(glow.b) : string.Empty) + "]";
    }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => instance = this;

    public bool HasFocus() => false;

    /// <summary>A line said above an NPC: written to the console, and on a script's screen under the name it is hovered by.</summary>
    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        Debug.Log("[Npc " + (talker == null ? string.Empty : talker.name) + "] " + Localization.instance.Localize(text));
        var named = talker == null ? null : talker.GetComponentInParent<Hoverable>();
        ALIVE.Stubs.Person.Hud("Over " + (named != null ? Localization.instance.Localize(named.GetHoverName()) : talker?.name) + ": " + Localization.instance.Localize(text));
    }
}

public class Console : MonoBehaviour
{
    public static Console instance;

    public static bool IsVisible() => false;
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;

    public static bool IsVisible() => false;
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;

    public static bool InTextInput() => false;
    public static bool IsOpen() => false;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public static bool IsVisible() => false;
}

public class Menu : MonoBehaviour
{
    public static Menu instance;

    public static bool IsVisible() => false;
}

public class TextViewer : MonoBehaviour
{
    public static TextViewer instance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => instance = this;

    public bool IsVisible() => false;
}

public abstract class PopupBase
{
}

/// <summary>A yes/no question: the stand-in writes it to the console and leaves it unanswered.</summary>
public class YesNoPopup : PopupBase
{
    public YesNoPopup(string header, string text, Action yesCallback, Action noCallback, bool localizeText = true, bool yesDefault = true)
    {
        Header = header;
        Text = text;
        Yes = yesCallback;
        No = noCallback;
    }

    public string Header { get; }
    public string Text { get; }
    public Action Yes { get; }
    public Action No { get; }
}

public class UnifiedPopup : MonoBehaviour
{
    private static readonly Stack<PopupBase> s_popups = new Stack<PopupBase>();

    public static bool IsAvailable() => true;
    public static bool IsVisible() => s_popups.Count > 0;

    public static void Push(PopupBase popup)
    {
        s_popups.Push(popup);
        if (popup is YesNoPopup question) Debug.Log("[Popup] " + question.Header + ": " + question.Text);
    }

    public static void Pop()
    {
        if (s_popups.Count > 0) s_popups.Pop();
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public float m_zoomSens = 10f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => instance = this;

    /// <summary>Each frame the camera stands at the local player's eyes and looks the way they face, as far down as a
    /// script's aim has it.</summary>
    public void LateUpdate()
    {
        if (!Player.m_localPlayer) return;
        transform.position = Player.m_localPlayer.transform.position + Vector3.up * ALIVE.Stubs.Aim.Eyes;
        transform.rotation = Player.m_localPlayer.transform.rotation * Quaternion.Euler(ALIVE.Stubs.Aim.Pitch, 0f, 0f);
    }
}

public class Localization
{
    public static Localization instance { get; } = new Localization();

    /// <summary>"$token" words have no table here: they read as the token without its "$".</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text ?? string.Empty;
        var words = new System.Text.StringBuilder(text.Length);
        foreach (char c in text) if (c != '$') words.Append(c);
        return words.ToString();
    }
}

public static class ZInput
{
    /// <summary>A button added through the modding library is down when its bound key is.</summary>
    public static bool GetButtonDown(string name) =>
        Jotunn.Managers.InputManager.Instance.m_buttons.TryGetValue(name, out var button) && Input.GetKeyDown(button.Config?.Value ?? button.Key);
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static bool GetMouseButtonDown(int button) => Input.GetMouseButtonDown(button);
    public static bool GetMouseButton(int button) => Input.GetMouseButton(button);
    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;
    public static bool IsGamepadActive() => false;
}

public static class Utils
{
    /// <summary>The name without the "(Clone)" an instance gets.</summary>
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject == null ? string.Empty : gameObject.name);

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }

    public static Camera GetMainCamera() => Camera.main;

    public static Vector3 WorldToScreenPointScaled(Camera camera, Vector3 point) => camera.WorldToScreenPoint(point);
}

public static class Version
{
    public static string GetVersionString(bool includeMercurialHash = false) => "0.0.0 (stand-in)";
}
