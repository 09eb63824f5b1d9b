/*
 * Names the two placements, inside or outside, that an adorner can take.
 */
namespace Telterex.ModBuddy.SteamWorkshop.UI
{
    public enum AdornerPlacement
    {
        Inside,
        Outside
    }
}
