namespace Telterex.ModBuddy.SteamWorkshop
{
    using System;

    /// <summary>
    /// Flags of available tags used to categorize mods.
    /// </summary>
    [Flags]
    public enum Tags
    {
        /// <summary>
        /// Each member is a bit of its own, so tags combine without colliding and none is 0.
        /// </summary>
        Archeology = 1 << 0,
        Art = 1 << 1,
        BraveNewWorld = 1 << 2,
        Buildings = 1 << 3,
        Civilizations = 1 << 4,
        Component = 1 << 5,
        Espionage = 1 << 6,
        Fictional = 1 << 7,
        Gameplay = 1 << 8,
        GodsAndKings = 1 << 9,
        GreatWorks = 1 << 10,
        Historic = 1 << 11,
        Interface = 1 << 12,
        Improvements = 1 << 13,
        Leaders = 1 << 14,
        Maps = 1 << 15,
        MapScripts = 1 << 16,
        MinorCivilizations = 1 << 17,
        Other = 1 << 18,
        Policies = 1 << 19,
        Religion = 1 << 20,
        Resources = 1 << 21,
        Scenario = 1 << 22,
        Terrain = 1 << 23,
        Technologies = 1 << 24,
        TradeRoutes = 1 << 25,
        TotalConversion = 1 << 26,
        Units = 1 << 27,
        UI = 1 << 28,
        Vanilla = 1 << 29,
        WorldCongress = 1 << 30,
        Wonders = 1 << 31
    };
}
