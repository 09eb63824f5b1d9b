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
        /// No member has an explicit value, so they count up from zero and Archeology is 0.
        /// Inserting or reordering members renumbers every member after it.
        /// </summary>
        Archeology,
        Art,
        BraveNewWorld,
        Buildings,
        Civilizations,
        Component,
        Espionage,
        Fictional,
        Gameplay,
        GodsAndKings,
        GreatWorks,
        Historic,
        Interface,
        Improvements,
        Leaders,
        Maps,
        MapScripts,
        MinorCivilizations,
        Other,
        Policies,
        Religion,
        Resources,
        Scenario,
        Terrain,
        Technologies,
        TradeRoutes,
        TotalConversion,
        Units,
        UI,
        Vanilla,
        WorldCongress,
        Wonders
    };
}
