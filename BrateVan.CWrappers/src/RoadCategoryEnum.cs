namespace BrateVan.CWrappers
{
    public enum RoadCategoryEnum
    {
        /// <summary>
        /// national highway
        /// </summary>
        ROADCLASS_INTERNATIONAL = 1,
        /// <summary>
        /// main road
        /// </summary>
        ROADCLASS_HIGHWAYS = 2,
        ROADCLASS_1 = 3,
        ROADCLASS_2 = 4,
        /// <summary>
        /// internal non plus motorway roads
        /// </summary>
        ROADCLASS_3 = 5,
        /// <summary>
        /// cyclye, weaving, offroad in cities
        /// </summary>
        ROADCLASS_OTHER = 6,
        /// <summary>
        /// Values 1 to 6 fit in the low three bits, and 16 to 128 are single higher bits, so they
        /// can be OR-ed onto a class without overlap.
        /// </summary>
        BOAT_FERRY = 16,
        RAIL_FERRY = 32,
        /// <summary>
        /// urban
        /// </summary>
        INSIDE_URBAN = 64,
        RESERVED = 128
    }

}
