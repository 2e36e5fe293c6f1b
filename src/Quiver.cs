/*
 * Defines quiver placement codes and size choices with explicit numeric values.
 */
namespace BelvoTec
{
    public enum QuiverPlace
    {
        Hip = 0,
        Back = 1,
        Hidden = 2,
        LowerBack = 3
    }

    public enum QuiverSizeChoice
    {
        Half = 50,
        ThreeQuarters = 75,
        Whole = 100
    }
}
