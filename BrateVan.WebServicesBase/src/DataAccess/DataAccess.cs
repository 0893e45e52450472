/*
 * Loads atlases, hybrids, layers, sublayers and single entities from MySQL and maps each result
 * row onto the matching struct. Connection settings are read once by the static constructor, and
 * each instance opens its own wrapper, either to a server or to an embedded data root. Every query
 * goes through DataReader.Rows, which returns all rows as string arrays and frees the result set.
 * Atlases and hybrids are read from the catalogue database, while layers, sublayers and entities
 * are read from the database named by the Atlas. An Atlas must therefore be loaded first, for
 * example by getAtlasById, before the per-atlas methods can be called.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using BrateVan.CWrappers;
using BrateVan.DataManager;
using BrateVan.Structs;

namespace BrateVan.DataAccess
{
    /// <summary>
    /// access to the atlases in MySQL: the catalogue database _bratevan and one database an atlas (sql/atlas.sql)
    /// </summary>
    /// <remarks>
    /// the connection comes from the application settings DatabaseHost, DatabasePort, DatabaseUser, DatabasePassword,
    /// or DatabaseDataRoot for the embedded server
    /// </remarks>
    public class DataAccess : IDisposable
    {
        /// <summary>
        /// catalogue of all atlases and their hybrids; every other table is read from the database
        /// named in Atlas.databaseName.
        /// </summary>
        public const string CATALOGUE_DATABASE = "_bratevan";

        /// <summary>
        /// defaults used when a setting is absent; being static they are shared by all instances,
        /// and a value assigned from code after the static constructor has run replaces the
        /// setting.
        /// </summary>
        public static string host = "localhost";
        public static uint port = 3306;
        public static string user = "root";
        public static string password = "";
        /// <summary>
        /// null or empty selects a server connection with the values above; any other value selects
        /// the embedded server.
        /// </summary>
        public static string dataRoot = null;

        public MySqlWrapper mySql;

        static DataAccess()
        {
            host = ConfigurationManager.AppSettings.Get("DatabaseHost") ?? host;
            // uint.Parse throws on a value that is not a non-negative whole number, and an
            // exception in a static constructor reaches the caller as a
            // TypeInitializationException on first use of the class.
            port = uint.Parse(ConfigurationManager.AppSettings.Get("DatabasePort") ?? port.ToString());
            user = ConfigurationManager.AppSettings.Get("DatabaseUser") ?? user;
            password = ConfigurationManager.AppSettings.Get("DatabasePassword") ?? password;
            dataRoot = ConfigurationManager.AppSettings.Get("DatabaseDataRoot") ?? dataRoot;
        }

        public DataAccess()
        {
            if (string.IsNullOrEmpty(dataRoot))
                mySql = new MySqlWrapperUniversal(host, port, user, password);
            else
            {
                // the embedded path goes into the shared DataRoot.path before the wrapper is
                // created without connection arguments.
                DataRoot.path = dataRoot;
                mySql = new MySqlWrapperUniversal();
            }
        }

        public void Dispose()
        {
            // the wrapper is owned by this instance, and the instance is not usable after
            // disposal.
            mySql.Dispose();
        }

        private List<string[]> rows(string sql, string databaseName)
        {
            return DataReader.Rows(mySql, sql, databaseName);
        }

        private string quote(string value)
        {
            return DataReader.Quote(mySql, value);
        }

        /// <summary>
        /// the column order here fixes the indices read by toAtlas, so both must change together.
        /// </summary>
        private const string ATLAS_COLUMNS = "SELECT atlas_id, database_name, origin_phi, origin_lambda, units_per_degree, metres_per_unit FROM atlases";

        /// <summary>
        /// numbers are parsed with the invariant culture so that "0.5" reads the same on every
        /// machine locale; a NULL in any numeric column reaches Parse as null and throws.
        /// </summary>
        private static Atlas toAtlas(string[] row)
        {
            Atlas atlas = new Atlas();
            atlas.atlasId = row[0];
            atlas.databaseName = row[1];
            atlas.originPhi = int.Parse(row[2]);
            atlas.originLambda = int.Parse(row[3]);
            atlas.unitsPerDegree = double.Parse(row[4], System.Globalization.CultureInfo.InvariantCulture);
            atlas.metresPerUnit = double.Parse(row[5], System.Globalization.CultureInfo.InvariantCulture);
            return atlas;
        }

        public AtlasResult getAtlasById(string atlasId)
        {
            // the id is quoted and escaped; if several rows match, only the first is used.
            List<string[]> found = rows(ATLAS_COLUMNS + " WHERE atlas_id = " + quote(atlasId), CATALOGUE_DATABASE);
            // a missing atlas is reported as a bad-request result, not as an exception or null.
            if (found.Count == 0)
                return new AtlasResult(ResultInfo.RESULT_BAD_REQUEST, "Atlas '" + atlasId + "' was not found");
            return new AtlasResult(toAtlas(found[0]));
        }

        public Atlas[] getAllAtlases()
        {
            // an empty catalogue gives an empty array.
            return rows(ATLAS_COLUMNS + " ORDER BY atlas_id", CATALOGUE_DATABASE).ConvertAll(toAtlas).ToArray();
        }

        public HybridInfo[] getHybridsFromDB(Atlas atlas, bool onlyTransparent)
        {
            string sql = "SELECT hybrid_atlas_id, transparent FROM hybrids WHERE atlas_id = " + quote(atlas.atlasId)
                + (onlyTransparent ? " AND transparent <> 0" : "");
            return rows(sql, CATALOGUE_DATABASE).ConvertAll(row =>
            {
                HybridInfo hybrid = new HybridInfo();
                hybrid.atlasId = atlas.atlasId;
                hybrid.hybridAtlasId = row[0];
                // the text "0" gives false and "1" gives true; a NULL is read as null, which is
                // unequal to "0" and so gives true.
                hybrid.transparent = row[1] != "0";
                return hybrid;
            }).ToArray();
        }

        private static Layer toLayer(string[] row)
        {
            Layer layer = new Layer();
            layer.layerId = int.Parse(row[0]);
            layer.layerName = row[1];
            return layer;
        }

        public Layer[] getAllLayers(Atlas atlas)
        {
            // layers live in the atlas's own database, not in the catalogue.
            return rows("SELECT layer_id, layer_name FROM layers ORDER BY layer_id", atlas.databaseName).ConvertAll(toLayer).ToArray();
        }

        public LayerResult getLayerById(int layerId, Atlas atlas)
        {
            // the id is an int, so it is concatenated without quoting.
            List<string[]> found = rows("SELECT layer_id, layer_name FROM layers WHERE layer_id = " + layerId, atlas.databaseName);
            if (found.Count == 0)
                return new LayerResult(ResultInfo.RESULT_BAD_REQUEST, "Layer " + layerId + " was not found");
            return new LayerResult(toLayer(found[0]));
        }

        /// <summary>
        /// entity_type (index 2) is stored in entityId and later decides which entity class
        /// getEntityById creates.
        /// </summary>
        private const string SUBLAYER_COLUMNS = "SELECT layer_id, sublayer_id, entity_type, table_name, sublayer_name FROM sublayers";

        private static SubLayer toSubLayer(string[] row)
        {
            SubLayer subLayer = new SubLayer();
            subLayer.layerId = int.Parse(row[0]);
            subLayer.subLayerId = int.Parse(row[1]);
            subLayer.entityId = int.Parse(row[2]);
            subLayer.tableName = row[3];
            subLayer.subLayerName = row[4];
            return subLayer;
        }

        /// <summary>
        /// shared lookup for the by-id and by-table-name methods; condition is appended after WHERE
        /// as it stands, and only the first matching row is used.
        /// </summary>
        private SubLayerResult getSubLayer(string condition, Atlas atlas)
        {
            List<string[]> found = rows(SUBLAYER_COLUMNS + " WHERE " + condition, atlas.databaseName);
            if (found.Count == 0)
                return new SubLayerResult(ResultInfo.RESULT_BAD_REQUEST, "Sublayer was not found");
            return new SubLayerResult(toSubLayer(found[0]));
        }

        public SubLayerResult getSubLayerById(int subLayerId, Atlas atlas)
        {
            return getSubLayer("sublayer_id = " + subLayerId, atlas);
        }

        public SubLayerResult getSubLayerByTableName(string tableName, Atlas atlas)
        {
            return getSubLayer("table_name = " + quote(tableName), atlas);
        }

        public SubLayer[] getSubLayersByLayerId(int layerId, Atlas atlas)
        {
            return rows(SUBLAYER_COLUMNS + " WHERE layer_id = " + layerId + " ORDER BY sublayer_id", atlas.databaseName).ConvertAll(toSubLayer).ToArray();
        }

        public long getEntityCount(Atlas atlas, int subLayerId)
        {
            // the count is read directly as a long through the wrapper rather than through
            // DataReader.
            return mySql.ExecuteScalar<long>("SELECT COUNT(*) FROM entities WHERE sublayer_id = " + subLayerId, atlas.databaseName);
        }

        /// <summary>
        /// entity of a sublayer with its vectors; null when there is none
        /// </summary>
        public AbstractEntity getEntityById(Atlas atlas, int subLayerId, int id)
        {
            // the sublayer is read first because its entity type decides the class of the result;
            // an unknown sublayer returns null.
            SubLayerResult subLayer = getSubLayerById(subLayerId, atlas);
            if (subLayer.resultCode != ResultInfo.RESULT_OK)
                return null;
            Query query = mySql.executeQuery("SELECT id, x, y, x_min, y_min, x_max, y_max, vectors FROM entities WHERE sublayer_id = "
                + subLayerId + " AND id = " + id, atlas.databaseName);
            // the finally block frees the result set on every path, including the early null
            // return when no row matches.
            try
            {
                if (!mySql.readNextRow(ref query))
                    return null;
                AbstractEntity entity;
                // for example, an entity_type equal to AbstractEntity.LINE creates a LineEntity,
                // and any value not listed creates a BitmapEntity.
                switch (subLayer.subLayer.entityId)
                {
                    case AbstractEntity.POLYGON: entity = new PolygonEntity(); break;
                    case AbstractEntity.LINE: entity = new LineEntity(); break;
                    case AbstractEntity.TEXT: entity = new SimpleTextEntity(); break;
                    default: entity = new BitmapEntity(); break;
                }
                // the header length comes from the new object's own getHeaderLength, so it depends
                // on the class chosen above.
                entity.headerLength = entity.getHeaderLength();
                entity.id = mySql.readInt(0, query);
                entity.x = mySql.readInt(1, query);
                entity.y = mySql.readInt(2, query);
                entity.xMin = mySql.readInt(3, query);
                entity.yMin = mySql.readInt(4, query);
                entity.xMax = mySql.readInt(5, query);
                entity.yMax = mySql.readInt(6, query);
                VectorEntity vectorEntity = entity as VectorEntity;
                // only vector entities take column 7, and a NULL there leaves the vectors as the
                // constructor set them.
                if (vectorEntity != null && !mySql.isNull(7, query))
                {
                    vectorEntity.vectors = Vector.FromInts(mySql.readSimplePolygon(7, query));
                    vectorEntity.vectorCount = vectorEntity.vectors.Length;
                    // called last so that it sees the vectors and count just set.
                    vectorEntity.setDataLength();
                }
                return entity;
            }
            finally
            {
                mySql.freeResultSet(query);
            }
        }
    }
}
