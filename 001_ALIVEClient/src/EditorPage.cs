namespace ALIVE.Client
{
    /// <summary>Which of the console's content pages the editor view is showing.</summary>
    internal enum EditorPage { Shops, Stories, Npcs }
}
