using BepInEx.Configuration;
using UnityEngine;

namespace ALIVE.Client
{
    /// <summary>
    /// The player's own settings (the tracker, the quest sounds, paying from the bank), bound in the config of the
    /// plug-in that plays: the player's, or the admin's, since an admin plays too.
    /// </summary>
    internal static class PlayerSettings
    {
        /// <summary>Binds them now; the action hands them to the host once it has started.</summary>
        public static System.Action<ClientHost> Bind(ConfigFile config)
        {
            ConfigEntry<bool> showTracker = config.Bind("Quests", "ShowTracker", true,
                "Show the quest list on screen while you play.");
            ConfigEntry<float> trackerX = config.Bind("Quests", "TrackerCenterX", 0.9f,
                "Where the tracker's centre sits, as a fraction of the screen's width from the left. " +
                "Drag the tracker and this updates itself.");
            ConfigEntry<float> trackerY = config.Bind("Quests", "TrackerCenterY", 0.6f,
                "Where the tracker's centre sits, as a fraction of the screen's height from the bottom. " +
                "Drag the tracker and this updates itself.");
            ConfigEntry<float> trackerScale = config.Bind("Quests", "TrackerScale", 1f,
                "How big the tracker is, between 0.75 and 1.5.");
            ConfigEntry<bool> sounds = config.Bind("Quests", "Sounds", true,
                "Play a sound when a quest is accepted, finished or lost.");
            ConfigEntry<float> soundVolume = config.Bind("Quests", "SoundVolume", 0.5f,
                "How loud those sounds are, between 0 and 1.");
            ConfigEntry<bool> fromBank = config.Bind("Shops", "PayFromBank", false,
                "Pay shop prices in a banked currency (Coins and the like) from your bank rather than with " +
                "what you carry. Also switched from the shop window; a shop can refuse it.");

            return host =>
            {
                host.TrackerEnabled = showTracker.Value;
                host.TrackerCenter = new Vector2(trackerX.Value, trackerY.Value);
                host.TrackerScale = trackerScale.Value;
                host.SoundEnabled = sounds.Value;
                host.SoundVolume = soundVolume.Value;
                host.PayFromBank = fromBank.Value;
                // A switch made in the shop window is written back so it persists in the config.
                host.PayFromBankChanged = on => fromBank.Value = on;

                // Dragging the tracker stores its new centre in both config entries.
                host.TrackerMoved = anchor =>
                {
                    trackerX.Value = anchor.x;
                    trackerY.Value = anchor.y;
                };
            };
        }
    }
}
