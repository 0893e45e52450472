/*
 * Key pairing an atlas with a routing GUID; equality and hash both use the atlas id and the GUID's
 * string form, so two pairs holding different Atlas objects with the same id are equal.
 */
using System;
using BrateVan.Structs;
using BrateVan.Public;

namespace BrateVan.WebServicesBase
{
	public class RoutingGuidAtlasPair
	{
		public Atlas atlas;
		public Guid routingGuid;

		public RoutingGuidAtlasPair(Atlas atlas, Guid routingGuid)
		{
			this.atlas = atlas;
			this.routingGuid = routingGuid;
		}

		public override int GetHashCode()
		{
			return (routingGuid.ToString() + atlas.atlasId).GetHashCode();
		}

		public override bool Equals(object obj)
		{
			RoutingGuidAtlasPair pair = obj as RoutingGuidAtlasPair;
			if (pair == null)
			{
				return false;
			}

			if (pair.atlas.atlasId == atlas.atlasId && pair.routingGuid.ToString() == routingGuid.ToString()) return true;
			return false;
		}
	}
}
