namespace ALIVE.Core
{
    /// <summary>The documented public module names.</summary>
    public static class AliveNames
    {
        public const string Server = "ALIVE Server";
        public const string Player = "ALIVE Player";
        public const string Admin = "ALIVE Admin";
    }

    /// <summary>The identifiers the old plugins announced themselves by.</summary>
    public static class AliveOldGuid
    {
        /// <summary>
        /// Each pairs by member name with the AliveNames constant for the same module: Server,
        /// Player and Admin.
        /// </summary>
        public const string Server = "net.melralia.alive.server";
        public const string Player = "net.melralia.alive.client.player";
        public const string Admin = "net.melralia.alive.client.admin";
    }
}
