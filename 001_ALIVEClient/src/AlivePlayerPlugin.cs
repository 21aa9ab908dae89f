using BepInEx;
using BepInEx.Configuration;
using ALIVE.Core.Protocol.Messages;
using UnityEngine;

namespace ALIVE.Client
{
    /// <summary>
    /// This ID is also passed to Carry, Register and Start; keep them the same.
    /// </summary>
    [BepInPlugin("com.calronex.alive.client.player", "ALIVE Player", "0.61.0")]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(ALIVE.Core.Content.Mods.PovTerms.PluginId, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(EliteLink.PluginId, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInIncompatibility("com.calronex.alive.client.admin")]
    [BepInIncompatibility("net.melralia.alive.client.player")]
    [BepInIncompatibility("net.melralia.alive.client.admin")]
    public sealed class AlivePlayerPlugin : BaseUnityPlugin
    {
        private ClientHost _host;

        private void Awake()
        {
            // Settings are carried over from the old identity before any of them is bound below.
            SettingsFile.Carry(Config, "net.melralia.alive.client.player", "com.calronex.alive.client.player", Logger);
            // When the old copy loads alongside this one, stop before hotkeys, settings and the
            // connection, so only one copy runs them.
            if (SettingsFile.BesideOldCopy("ALIVE Player", Logger))
            {
                return;
            }

            AliveInput.Register(this, "com.calronex.alive.client.player", false);

            ConfigEntry<bool> showTracker = Config.Bind("Quests", "ShowTracker", true,
                "Show the quest list on screen while you play.");
            ConfigEntry<float> trackerX = Config.Bind("Quests", "TrackerCenterX", 0.9f,
                "Where the tracker's centre sits, as a fraction of the screen's width from the left. " +
                "Drag the tracker and this updates itself.");
            ConfigEntry<float> trackerY = Config.Bind("Quests", "TrackerCenterY", 0.6f,
                "Where the tracker's centre sits, as a fraction of the screen's height from the bottom. " +
                "Drag the tracker and this updates itself.");
            ConfigEntry<float> trackerScale = Config.Bind("Quests", "TrackerScale", 1f,
                "How big the tracker is, between 0.75 and 1.5.");
            ConfigEntry<bool> sounds = Config.Bind("Quests", "Sounds", true,
                "Play a sound when a quest is accepted, finished or lost.");
            ConfigEntry<float> soundVolume = Config.Bind("Quests", "SoundVolume", 0.5f,
                "How loud those sounds are, between 0 and 1.");
            ConfigEntry<bool> fromBank = Config.Bind("Shops", "PayFromBank", false,
                "Pay shop prices in a banked currency (Coins and the like) from your bank rather than with " +
                "what you carry. Also switched from the shop window; a shop can refuse it.");

            _host = ClientHost.Start(ClientRole.Player, "com.calronex.alive.client.player", Info.Location, Logger);
            // Start can return null; then no settings are applied and OnApplicationQuit finds no
            // host to dispose.
            if (_host == null)
            {
                return;
            }

            _host.TrackerEnabled = showTracker.Value;
            _host.TrackerCenter = new Vector2(trackerX.Value, trackerY.Value);
            _host.TrackerScale = trackerScale.Value;
            _host.SoundEnabled = sounds.Value;
            _host.SoundVolume = soundVolume.Value;
            _host.PayFromBank = fromBank.Value;
            // A switch made in the shop window is written back so it persists in the config.
            _host.PayFromBankChanged = on => fromBank.Value = on;

            // Dragging the tracker stores its new centre in both config entries.
            _host.TrackerMoved = anchor =>
            {
                trackerX.Value = anchor.x;
                trackerY.Value = anchor.y;
            };
        }

        private void OnApplicationQuit()
        {
            _host?.Dispose();
            _host = null;
        }
    }
}
