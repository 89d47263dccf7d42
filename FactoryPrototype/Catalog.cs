/*
 * Declares the terrain, travel-phase, item and liquid enums that the rest of the model switches
 * on.
 */
namespace FactoryPrototype
{
    public enum Terrain { Empty, Rock, Salvage, IronFind, OilFind, Boundary }
    public enum TravelPhase { Home, Pressed, Takeoff, Landing, Exploring }

    /// Solid items and placeable buildings.
    public enum Item
    {
        /// <summary>
        /// None is zero, so a default Item means no item, which the model also uses for no recipe.
        /// </summary>
        None = 0, Ore, Plate, Gear, Salvage,
        Miner = 5, Smelter, Assembler, Extractor, Generator,
        Belt, Inserter, Pipe, Chest, Tank, Hub,
        Splitter, Underground,
        Refinery,
        LaunchDepot, Pack, DrillUpgrade,
        UndergroundPipe
    }

    /// Wells extract oil; refineries turn it into fuel; depots consume fuel.
    /// This is deliberately separate from solid/item inventories.
    public enum Liquid { None, Oil, Fuel }
}
