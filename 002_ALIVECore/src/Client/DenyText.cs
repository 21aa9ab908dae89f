namespace ALIVE.Core.Client
{
    /// <summary>
    /// Maps a SessionDeny TitleKey to the fixed human title the dialog shows. An unknown key
    /// falls back to the generic title.
    /// </summary>
    public static class DenyText
    {
        /// <summary>The dialog title for a denial code; unknown codes get the generic copy.</summary>
        public static string Title(string titleKey)
        {
            // Keys are compared exactly, so case matters. A null key matches nothing and gets the
            // generic title. Malformed and field_invalid share one title.
            return titleKey switch
            {
                "alive.deny.dual_client.title" => "Cannot join: two ALIVE client mods are installed",
                "alive.deny.proto.title" => "Cannot join: your ALIVE version does not match this server",
                "alive.deny.plugin_policy.title" => "Cannot join: a plugin is not allowed on this server",
                "alive.deny.attestation.title" => "Cannot join: your ALIVE client files do not match a release",
                "alive.deny.attest_timeout.title" => "Cannot join: the ALIVE handshake timed out",
                "alive.deny.malformed.title" => "Cannot join: the ALIVE handshake failed",
                "alive.deny.field_invalid.title" => "Cannot join: the ALIVE handshake failed",
                "alive.deny.lost_contact.title" => "Disconnected: the server lost contact with ALIVE in your game",
                _ => "Cannot join this server",
            };
        }
    }
}
