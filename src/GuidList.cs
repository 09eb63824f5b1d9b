namespace Telterex.ModBuddy.SteamWorkshop
{
    using System;

    /// <summary>
    /// GUIDs used across VS Package; the .vsct file holds the same values.
    /// </summary>
    internal static class GuidList
    {
        public const string guidSteamWorkshopPkgString = "3f1e6ca8-02a6-47b3-9312-234f099ffc7f";
        public const string guidSteamWorkshopCmdSetString = "90d99aa1-2a77-44dc-b0f0-e96ecd0e2c3a";

        public static readonly Guid guidSteamWorkshopCmdSet = new Guid(guidSteamWorkshopCmdSetString);
    }
}
