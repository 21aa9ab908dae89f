using BepInEx;
using ALIVE.Core.Protocol.Messages;

namespace ALIVE.Client
{
    /// <summary>
    /// This ID is also passed to Carry, Register and Start; keep them the same.
    /// </summary>
    [BepInPlugin("com.calronex.alive.client.admin", "ALIVE Admin", "0.61.0")]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(ALIVE.Core.Content.Mods.PovTerms.PluginId, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(EliteLink.PluginId, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInIncompatibility("com.calronex.alive.client.player")]
    [BepInIncompatibility("net.melralia.alive.client.player")]
    [BepInIncompatibility("net.melralia.alive.client.admin")]
    public sealed class AliveAdminPlugin : BaseUnityPlugin
    {
        private ClientHost _host;

        private void Awake()
        {
            // As in the player plugin: settings first, then stop beside an old copy.
            SettingsFile.Carry(Config, "net.melralia.alive.client.admin", "com.calronex.alive.client.admin", Logger);
            if (SettingsFile.BesideOldCopy("ALIVE Admin", Logger))
            {
                return;
            }

            AliveInput.Register(this, "com.calronex.alive.client.admin", true);
            // The console's look, window and the Admin Tool's recent NPCs live in this config.
            ConsolePrefs.Bind(Config);

            // The admin plays too: the player's own settings, bound and handed on as the player plugin does.
            var settings = PlayerSettings.Bind(Config);

            _host = ClientHost.Start(ClientRole.AdminClient, "com.calronex.alive.client.admin", Info.Location, Logger);
            if (_host == null)
            {
                return;
            }

            settings(_host);
        }

        private void OnApplicationQuit()
        {
            _host?.Dispose();
            _host = null;
        }
    }
}
