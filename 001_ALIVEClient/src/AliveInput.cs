using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace ALIVE.Client
{
    /// <summary>
    /// ALIVE's keys: the journal in every client, the admin console in the admin one. Each is a
    /// setting in the plugin's config and a button of the game's, added through Jotunn, so the key
    /// can be read three ways: the game's buttons, the key itself and the keyboard device.
    /// </summary>
    internal static class AliveInput
    {
        private static readonly Dictionary<string, ConfigEntry<KeyCode>> Keys = new Dictionary<string, ConfigEntry<KeyCode>>();

        internal static void Register(BaseUnityPlugin plugin, string guid, bool admin)
        {
            Add(plugin, guid, "alive_journal", "Journal", KeyCode.J, "The key that opens and closes the quest journal.");
            if (admin)
            {
                Add(plugin, guid, "alive_console", "Console", KeyCode.F6, "The key that opens and closes the admin console.");
            }
        }

        private static void Add(BaseUnityPlugin plugin, string guid, string button, string key, KeyCode fallback, string description)
        {
            ConfigEntry<KeyCode> entry = plugin.Config.Bind("Keys", key, fallback, description);
            Keys[button] = entry;
            InputManager.Instance.AddButton(guid, new ButtonConfig { Name = button, Config = entry, ActiveInCustomGUI = true });
        }

        /// <summary>The key bound to a button; None for a button this client has not registered.</summary>
        internal static KeyCode KeyOf(string button)
        {
            return Keys.TryGetValue(button, out ConfigEntry<KeyCode> entry) ? entry.Value : KeyCode.None;
        }

        /// <summary>The game's buttons.</summary>
        internal static bool Pressed(string button) => Keys.ContainsKey(button) && ZInput.GetButtonDown(button);

        /// <summary>The key itself, through the game's input.</summary>
        internal static bool KeyDown(string button)
        {
            KeyCode key = KeyOf(button);
            return key != KeyCode.None && ZInput.GetKeyDown(key, false);
        }

        /// <summary>The keyboard device, under the game's input.</summary>
        internal static bool DeviceKeyDown(string button)
        {
            KeyCode key = KeyOf(button);
            return key != KeyCode.None && Input.GetKeyDown(key);
        }
    }
}
