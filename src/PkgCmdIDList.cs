namespace Telterex.ModBuddy.SteamWorkshop
{
    /// <summary>
    /// Command IDs used across VS Package.
    /// </summary>
    internal static class PkgCmdIDList
    {
        /// <summary>
        /// Numeric ID of the publish command within the package's command set.
        /// </summary>
        public const uint cmdidPublishToSteamWorkshop = 0x100;
    }
}
