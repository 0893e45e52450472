using BrateVan.StyleStructs;

namespace BrateVan.WebServicesBase
{
    /// <summary>Represents a highlighted entity returned by certain Web Services.</summary>
    /// <remarks><br />This struct is not used by the Web API, only by web service clients.<br /><br />
    /// Instances of this struct are used with the resultset contained in the ReportResponseStruct, when
    /// a report query has been executed.</remarks>
    public struct HighlightedEntityStruct
    {
        /// <summary>Feature Id of the entity, matches an entry in report resultsets.</summary>
        public int id;
        /// <summary>Sub Layer Id in the AtlasDB.</summary>
        public uint subLayerId;
        /// <summary>The (indexed) colour representing a geometry category (e.g. fill colour for polygons)
        /// of this entity (if any).</summary>
        /// <remarks>Ignore alpha channel.</remarks>
        public ARGB color;
    }
}
