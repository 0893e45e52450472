/*
 * Builds a tree of counts for every atlas: each atlas lists its layers, each layer its sublayers,
 * and each sublayer its name, entity type ID and entity count. Each level's DataAccess constructor
 * looks up its own record and builds the next level down. Constructing GeneralStatistics therefore
 * queries all atlases, layers and sublayers at once. A failed lookup leaves that node's properties
 * null or zero instead of throwing.
 */
using BrateVan.CWrappers.MySql;
using BrateVan.DataAccess;
using BrateVan.Structs;

namespace BrateVan.WebServicesBase
{
    public class GeneralStatistics
    {
        private AtlasStatistics[] _atlasStatistics;

        public AtlasStatistics[] AtlasStatistics
        {
            get { return _atlasStatistics; }
            set { _atlasStatistics = value; }
        }

        /// <summary>
        /// The parameterless constructors in these classes leave every property at its default,
        /// null or 0.
        /// </summary>
        public GeneralStatistics()
        {
        }

        public GeneralStatistics(BrateVan.DataAccess.DataAccess da)
        {
            // One AtlasStatistics per atlas, in the order getAllAtlases returns them, with the
            // atlas ID passed on as the name to look up.
            var atlases = da.getAllAtlases();
            AtlasStatistics = new AtlasStatistics[atlases.Length];
            for (int i = 0; i < atlases.Length; i++)
            {
                AtlasStatistics[i] = new AtlasStatistics(da, atlases[i].atlasId);
            }
        }
    }

    public class AtlasStatistics
    {
        private string _name;
        private LayerStatistics[] _layerStatistics;

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public LayerStatistics[] LayerStatistics
        {
            get { return _layerStatistics; }
            set { _layerStatistics = value; }
        }

        public AtlasStatistics()
        {
        }

        /// <summary>
        /// atlasName is an atlas ID that is looked up again here. Only a RESULT_OK lookup fills
        /// Name and LayerStatistics.
        /// </summary>
        public AtlasStatistics(BrateVan.DataAccess.DataAccess da, string atlasName)
        {
            var atlasResult = da.getAtlasById(atlasName);
            if (atlasResult.resultCode== ResultInfo.RESULT_OK)
            {
                Name = atlasResult.atlas.atlasId;
                var layers = da.getAllLayers(atlasResult.atlas);
                LayerStatistics = new LayerStatistics[layers.Length];
                for (int i = 0; i < layers.Length; i++)
                {
                    LayerStatistics[i] = new LayerStatistics(da, atlasName, layers[i].layerId);
                }
            }
        }
    }

    public class LayerStatistics
    {
        private string _name;
        private SubLayerStatistics[] _subLayerStatistics;

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public SubLayerStatistics[] SubLayerStatistics
        {
            get { return _subLayerStatistics; }
            set { _subLayerStatistics = value; }
        }

        public LayerStatistics()
        {
        }

        public LayerStatistics(BrateVan.DataAccess.DataAccess da, string atlasName, int layerId)
        {
            // Each layer and sublayer node repeats getAtlasById with the same ID, so an atlas with
            // L layers and S sublayers costs L + S extra atlas lookups.
            var atlasResult =   da.getAtlasById(atlasName);
            if (atlasResult.resultCode == ResultInfo.RESULT_OK)
            {
                var layerResult = da.getLayerById(layerId, atlasResult.atlas);
                if (layerResult.resultCode == ResultInfo.RESULT_OK)
                {
                    // Name comes from layerName, whereas AtlasStatistics.Name comes from atlasId.
                    Name = layerResult.layer.layerName;
                    var subLayers = da.getSubLayersByLayerId(layerId, atlasResult.atlas);
                    SubLayerStatistics = new SubLayerStatistics[subLayers.Length];
                    for (int i = 0; i < subLayers.Length; i++)
                    {
                        SubLayerStatistics[i] = new SubLayerStatistics(da, atlasName, subLayers[i].subLayerId);
                    }
                }
            }
        }
    }

    public class SubLayerStatistics
    {
        private string _name;
        private int _entityTypeId;
        private long _entityCount;

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public int EntityTypeId
        {
            get { return _entityTypeId; }
            set { _entityTypeId = value; }
        }

        public long EntityCount
        {
            get { return _entityCount; }
            set { _entityCount = value; }
        }


        public SubLayerStatistics()
        {
        }

        /// <summary>
        /// Both lookups must return RESULT_OK; otherwise Name stays null and both numbers stay 0.
        /// </summary>
        public SubLayerStatistics(BrateVan.DataAccess.DataAccess da, string atlasName, int sublayerId)
        {
            var atlasResult = da.getAtlasById(atlasName);
            if (atlasResult.resultCode == ResultInfo.RESULT_OK)
            {
                var subLayerResult = da.getSubLayerById(sublayerId, atlasResult.atlas);
                if (subLayerResult.resultCode == ResultInfo.RESULT_OK)
                {
                    Name = subLayerResult.subLayer.subLayerName;
                    // EntityTypeId is the sublayer's entityId, and EntityCount comes from
                    // getEntityCount for this sublayer within the atlas.
                    EntityTypeId = subLayerResult.subLayer.entityId;
                    EntityCount = da.getEntityCount(atlasResult.atlas, sublayerId);
                }
            }
	    }
	}
}
