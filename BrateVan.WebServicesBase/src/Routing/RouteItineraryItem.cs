using System;

namespace BrateVan.Routing
{
    /// <summary>
    /// one step of a route's itinerary
    /// </summary>
    [Serializable]
    public class RouteItineraryItem
    {
        /// <summary>
        /// [Serializable] covers all of these public fields
        /// </summary>
        public string description;
        public double length;
        public int x;
        public int y;
    }
}
