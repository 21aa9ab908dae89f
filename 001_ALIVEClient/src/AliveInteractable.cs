using UnityEngine;

namespace ALIVE.Client;

/// <summary>What the game's hover and use key find on an NPC or an altar.
///
/// The name, hover line and prompt are the ones the server wrote on the
/// object, shown the way the game shows its own: the use line names the
/// bound key. Using an NPC asks to talk to it; using an altar opens it.</summary>
internal sealed class AliveInteractable : MonoBehaviour, Hoverable, Interactable
{
    private ZNetView _view;

    private void Awake()
    {
        _view = GetComponent<ZNetView>();
    }

    public string GetHoverText()
    {
        var zdo = Zdo();
        if (zdo == null) return string.Empty;
        var hover = zdo.GetString("alive_hover", string.Empty);
        var prompt = zdo.GetString("alive_prompt", string.Empty);
        // An altar is used; anyone else is talked to.
        var use = prompt.Length > 0 ? prompt : zdo.GetLong("alive_altar", 0L) > 0L ? "Use" : "Talk";
        var composed = GetHoverName()
            + (hover.Length > 0 ? "\n<size=85%><color=#d9d2c2>" + hover + "</color></size>" : string.Empty)
            + "\n[<color=yellow><b>$KEY_Use</b></color>] " + use;
        return Localization.instance != null ? Localization.instance.Localize(composed) : composed;
    }

    public string GetHoverName()
    {
        return Zdo()?.GetString("alive_name", string.Empty) ?? string.Empty;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // A held key does nothing, and only the local player speaks through this client.
        if (hold || user == null || !ReferenceEquals(user, Player.m_localPlayer)) return false;
        var host = ClientHost.Current;
        var zdo = Zdo();
        if (host == null || zdo == null) return false;
        var altar = zdo.GetLong("alive_altar", 0L);
        if (altar > 0L) return host.UseAltar((ulong)altar);
        return host.TalkTo(zdo.GetString("alive_npc", string.Empty), gameObject);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    private ZDO Zdo()
    {
        return _view != null && _view.IsValid() ? _view.GetZDO() : null;
    }
}
