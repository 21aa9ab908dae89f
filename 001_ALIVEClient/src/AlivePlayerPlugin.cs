/*
 * Entry point of the player client plugin. Awake calls SettingsFile.Carry, stops if
 * SettingsFile.BesideOldCopy returns true, registers input, binds settings and starts a ClientHost
 * in the player role, and OnApplicationQuit disposes that host.
 */
using BepInEx;
using ALIVE.Core.Protocol.Messages;

namespace ALIVE.Client
{
    /// <summary>
    /// BepInEx will not load this plugin without Jotunn or alongside any plugin listed as
    /// incompatible.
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
            SettingsFile.Carry(Config, "net.melralia.alive.client.player", "com.calronex.alive.client.player", Logger);
            if (SettingsFile.BesideOldCopy("ALIVE Player", Logger))
            {
                return;
            }

            AliveInput.Register(this, "com.calronex.alive.client.player", false);

            // Bind returns a delegate that is applied to the host once it exists, so settings are
            // bound before the start and applied after it.
            var settings = PlayerSettings.Bind(Config);

            _host = ClientHost.Start(ClientRole.Player, "com.calronex.alive.client.player", Info.Location, Logger);
            if (_host == null)
            {
                // Without a host, the settings delegate is never run.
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
