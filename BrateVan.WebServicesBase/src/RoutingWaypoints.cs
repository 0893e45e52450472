/*
 * Serializable holder; SetWaypoints stores the caller's array itself, not a copy.
 */
using System;

namespace BrateVan.WebServicesBase
{
	[Serializable]
	public class RoutingWaypoints
	{
		public double[] waypoints;

		public void SetWaypoints(double[] waypoints)
		{
			this.waypoints = waypoints;
		}

	}
}
