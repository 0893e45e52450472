using System;

namespace BrateVan.Structs
{
    /// <summary>
    /// atlas: a map with its own database and internal coordinates
    /// </summary>
    /// <remarks>
    /// internal coordinates are linear in longitude and latitude:
    /// x = (lambda - originLambda) * unitsPerDegree / 1e6, y = (phi - originPhi) * unitsPerDegree / 1e6,
    /// with phi and lambda in microdegrees
    /// </remarks>
    [Serializable]
    public class Atlas
    {
        /// <summary>
        /// id the atlas is looked up by
        /// </summary>
        public string atlasId;
        /// <summary>
        /// database holding the atlas's tables
        /// </summary>
        public string databaseName;
        /// <summary>
        /// latitude of the origin in microdegrees
        /// </summary>
        public int originPhi;
        /// <summary>
        /// longitude of the origin in microdegrees
        /// </summary>
        public int originLambda;
        /// <summary>
        /// internal units per degree
        /// </summary>
        public double unitsPerDegree;
        /// <summary>
        /// metres per internal unit
        /// </summary>
        public double metresPerUnit;
    }

    /// <summary>
    /// atlas looked up by its id
    /// </summary>
    public class AtlasResult : ResultInfo
    {
        /// <summary>
        /// null when built with the error constructor
        /// </summary>
        public Atlas atlas;

        public AtlasResult(Atlas atlas)
        {
            this.atlas = atlas;
        }

        public AtlasResult(int resultCode, string errorDescription) : base(resultCode, errorDescription)
        {
        }
    }

    /// <summary>
    /// layer of an atlas
    /// </summary>
    public class Layer
    {
        public int layerId;
        public string layerName;
    }

    /// <summary>
    /// layer looked up by its id
    /// </summary>
    public class LayerResult : ResultInfo
    {
        public Layer layer;

        public LayerResult(Layer layer)
        {
            this.layer = layer;
        }

        public LayerResult(int resultCode, string errorDescription) : base(resultCode, errorDescription)
        {
        }
    }

    /// <summary>
    /// sublayer of a layer: entities of one type, named by its table name
    /// </summary>
    public class SubLayer
    {
        public int layerId;
        public int subLayerId;
        /// <summary>
        /// type of its entities (AbstractEntity.entityId)
        /// </summary>
        public int entityId;
        /// <summary>
        /// data bindings name the sublayer by this table name, and getSubLayerByTableName finds it
        /// by this name
        /// </summary>
        public string tableName;
        public string subLayerName;
    }

    /// <summary>
    /// sublayer looked up by its id or table name
    /// </summary>
    public class SubLayerResult : ResultInfo
    {
        public SubLayer subLayer;

        public SubLayerResult(SubLayer subLayer)
        {
            this.subLayer = subLayer;
        }

        public SubLayerResult(int resultCode, string errorDescription) : base(resultCode, errorDescription)
        {
        }
    }

    /// <summary>
    /// visible part of an atlas: centre in internal coordinates, internal units per pixel, size in pixels
    /// </summary>
    public class MapClip
    {
        public Atlas atlas;
        public int x;
        public int y;
        /// <summary>
        /// visible width in internal units is pixelRatio * width, e.g. 2.5 * 800 = 2000
        /// </summary>
        public double pixelRatio;
        public uint width;
        public uint height;
    }

    /// <summary>
    /// format of a map picture
    /// </summary>
    [Serializable]
    public struct PictureTypeStruct
    {
        public BrateVan.CWrappers.PictureFormatEnum format;
        /// <summary>
        /// a byte, so 0 to 255
        /// </summary>
        public byte quality;
    }

    /// <summary>
    /// atlas drawn over another one
    /// </summary>
    [Serializable]
    public struct HybridInfo
    {
        public string atlasId;
        public string hybridAtlasId;
        public bool transparent;
    }
}
