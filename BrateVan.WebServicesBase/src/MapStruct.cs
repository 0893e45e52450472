/*
 * Defines the data shapes that the web service methods return and receive, together with helpers
 * to serialize them and read request parameters. WebMethodResult wraps each call's outcome: a
 * result code, an error text, the elapsed time and the payload, and some constructors also log the
 * call. Most map, icon, row and user-drawn entity types implement ISerializable by hand, so each
 * GetObjectData must write exactly the keys its serialization constructor reads back. NameValue
 * carries one named request parameter, and NameValueWrapper looks parameters up by name without
 * regard to case. When a required parameter is missing, NameValueWrapper throws
 * WebRequestBadRequestException, which the exception-taking WebMethodResult constructor turns into
 * a bad-request result.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Web;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using BrateVan.Structs;
using BrateVan.CWrappers;
using BrateVan.DataAccess;
using BrateVan.Utils;
using BrateVan.DataManager;
using BrateVan.StyleStructs;
using BrateVan.Routing;
using BrateVan.VectorUtils;

namespace BrateVan.WebServicesBase
{
    /// <summary>
    /// Outcome envelope for one web method call. Success constructors set resultCode to RESULT_OK
    /// and leave errorDescription null. Error constructors leave result null. As a struct, each
    /// constructor must assign all six fields, so every field is set explicitly even when it is
    /// null.
    /// </summary>
    [Serializable()]
    public struct WebMethodResult
    {
        public WebMethodResult(object result)
            : this(result, 0)
        { }

        /// <summary>
        /// Base success constructor that the other success overloads chain through. A chained
        /// constructor's body runs after this one, so a later assignment such as the warning
        /// replaces the null set here.
        /// </summary>
        public WebMethodResult(object result, int timeTaken)
        {
            this.resultCode = WebMethodResult.RESULT_OK;
            this.errorDescription = null;
            this.timeTaken = timeTaken;
            this.result = result;
            this.warning = null;
            this.ipAddress = null;
        }

        public WebMethodResult(object result, int timeTaken, string warning)
            : this(result, timeTaken)
        {
            this.warning = warning;
        }

        /// <summary>
        /// Because the chained constructor runs first, the values passed to Log.writeInfo are
        /// already RESULT_OK and a null errorDescription. ipAddress must be set before logging,
        /// because the log call reads it.
        /// </summary>
        public WebMethodResult(HttpRequest request, object result, int timeTaken, string methodName, string clientId, string atlasName, NameValue[] optionalParameters)
            : this(result, timeTaken)
        {
            this.ipAddress = request.UserHostAddress;
            Log.writeInfo(methodName, clientId, ipAddress, atlasName, resultCode, errorDescription, timeTaken, optionalParameters);
        }

        /// <summary>
        /// Same as the overload above but with a warning attached. The warning is stored on the
        /// result but is not passed to Log.writeInfo.
        /// </summary>
        public WebMethodResult(HttpRequest request, object result, int timeTaken, string warning, string methodName, string clientId, string atlasName, NameValue[] optionalParameters)
            : this(result, timeTaken, warning)
        {
            this.ipAddress = request.UserHostAddress;
            Log.writeInfo(methodName, clientId, ipAddress, atlasName, resultCode, errorDescription, timeTaken, optionalParameters);
        }

        /// <summary>
        /// Base error constructor: it stores the given code and description and sets the result to
        /// null. Unlike the constructors that take an HttpRequest, it does not log.
        /// </summary>
        public WebMethodResult(int resultCode, string errorDescription, int timeTaken)
        {
            this.resultCode = resultCode;
            this.errorDescription = errorDescription;
            this.timeTaken = timeTaken;
            this.result = null;
            this.warning = null;
            this.ipAddress = null;
        }

        /// <summary>
        /// Error overload that records the caller's address and logs through Log.writeError rather
        /// than writeInfo, using the code and description the chained constructor has just stored.
        /// </summary>
        public WebMethodResult(HttpRequest request, int resultCode, string errorDescription, int timeTaken, string methodName, string clientId, string atlasName, NameValue[] optionalParameters)
            : this(resultCode, errorDescription, timeTaken)
        {
            this.ipAddress = request.UserHostAddress;
            Log.writeError(methodName, clientId, ipAddress, atlasName, resultCode, errorDescription, timeTaken, optionalParameters);
        }

        /// <summary>
        /// Always reports ResultInfo.RESULT_INTERNAL_ERROR, even for a bad-request exception, and
        /// does not log. The long time is narrowed to int, so a value above int.MaxValue would not
        /// keep its size.
        /// </summary>
        public WebMethodResult(Exception exception, long timeTaken)
            : this(ResultInfo.RESULT_INTERNAL_ERROR, ExceptionUtility.GetFullMessage(exception), (int)timeTaken)
        { }

        /// <summary>
        /// Sorts exceptions into two outcomes. A WebRequestBadRequestException, such as the one
        /// NameValueWrapper.Get throws for a missing parameter, is logged as info and gives
        /// ResultInfo.RESULT_BAD_REQUEST. Any other exception is logged as an error with the full
        /// exception object and gives ResultInfo.RESULT_INTERNAL_ERROR. Either way, the full
        /// exception message becomes the description.
        /// </summary>
        public WebMethodResult(System.Reflection.MethodBase method, Exception exception, long timeTaken)
        {
            // The log name joins the module scope name and the method name with a dot, for example
            // "Service.dll.GetMap".
            string methodName = string.Format("{0}.{1}", method.Module.ScopeName, method.Name);
            string description = ExceptionUtility.GetFullMessage(exception);
            if (exception is WebRequestBadRequestException)
            {
                Log.writeInfo(method, description);
                this.resultCode = ResultInfo.RESULT_BAD_REQUEST;
            }
            else
            {
                Log.writeError(methodName, exception);
                this.resultCode = ResultInfo.RESULT_INTERNAL_ERROR;
            }
            this.errorDescription = description;
            this.timeTaken = (int)timeTaken;
            this.result = null;
            this.warning = null;
            this.ipAddress = null;
        }

        /// <summary>
        /// HTTP-style status codes. The constructors that take an exception use the ResultInfo
        /// codes instead of these constants.
        /// </summary>
        public const int RESULT_OK = 200;
        public const int RESULT_BAD_REQUEST = 400;
        public const int RESULT_NOT_AUTHORIZED = 403;
        public const int RESULT_INTERNAL_SERVER_ERROR = 500;

        public int resultCode;
        public string errorDescription;
        public int timeTaken;
        public object result;
        public string warning;
        public string ipAddress;
    }

    /// <summary>
    /// Screen point with a separate empty flag, so the point (0,0) and "no point" can be told
    /// apart.
    /// </summary>
    [Serializable()]
    public struct FocusStruct : ISerializable
    {
        public uint screenX;
        public uint screenY;
        /// <summary>
        /// Set to true only by the Empty property or by deserialization. The public constructor and
        /// default(FocusStruct) both leave it false.
        /// </summary>
        private bool empty;

        public FocusStruct(uint screenX, uint screenY)
        {
            this.screenX = screenX;
            this.screenY = screenY;
            this.empty = false;
        }

        /// <summary>
        /// Reads only the flag, never the coordinates. For example, new FocusStruct(0, 0).isEmpty()
        /// is false, while FocusStruct.Empty.isEmpty() is true.
        /// </summary>
        public bool isEmpty()
        {
            return this.empty;
        }

        public static FocusStruct Empty
        {
            get
            {
                // The object initializer can set the private flag here because it runs inside the
                // struct's own code.
                return new FocusStruct(0, 0) { empty = true };
            }
        }

        #region ISerializable Members
        /// <summary>
        /// The empty flag is written along with the coordinates so that an empty focus stays empty
        /// after a serialization round trip.
        /// </summary>
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("screenX", this.screenX);
            info.AddValue("screenY", this.screenY);
            info.AddValue("empty", this.empty);
        }

        public FocusStruct(SerializationInfo info, StreamingContext context)
        {
            this.screenX = (uint)info.GetValue("screenX", typeof(uint));
            this.screenY = (uint)info.GetValue("screenY", typeof(uint));
            this.empty = (bool)info.GetValue("empty", typeof(bool));
        }
        #endregion
    }

    /// <summary>
    /// Rectangle given by its minimum and maximum corners, tagged with the coordinate system its
    /// numbers are in.
    /// </summary>
    [Serializable()]
    public struct MapClipRectangleStruct : ISerializable
    {
        public int xMin;
        public int yMin;
        public int xMax;
        public int yMax;
        public CoordTypeEnum coordType;

        /// <summary>
        /// Assumes screen coordinates when no coordinate type is given.
        /// </summary>
        public MapClipRectangleStruct(int xMin, int yMin, int xMax, int yMax)
        {
            this.xMin = xMin;
            this.yMin = yMin;
            this.xMax = xMax;
            this.yMax = yMax;
            this.coordType = CoordTypeEnum.SCREEN;
        }

        public MapClipRectangleStruct(int xMin, int yMin, int xMax, int yMax, CoordTypeEnum coordType)
        {
            this.xMin = xMin;
            this.yMin = yMin;
            this.xMax = xMax;
            this.yMax = yMax;
            this.coordType = coordType;
        }

        /// <summary>
        /// Empty means all four bounds are zero, whatever coordType is. For example, (0,0,0,0) is
        /// empty, but (0,0,0,1) is not. A default-constructed rectangle counts as empty.
        /// </summary>
        public bool isEmpty()
        {
            return this.xMin == 0 && this.xMax == 0 && this.yMin == 0 && this.yMax == 0;
        }

        #region ISerializable Members
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("xMin", this.xMin);
            info.AddValue("yMin", this.yMin);
            info.AddValue("xMax", this.xMax);
            info.AddValue("yMax", this.yMax);
            info.AddValue("coordType", this.coordType);
        }

        public MapClipRectangleStruct(SerializationInfo info, StreamingContext context)
        {
            this.xMin = (int)info.GetValue("xMin", typeof(int));
            this.yMin = (int)info.GetValue("yMin", typeof(int));
            this.xMax = (int)info.GetValue("xMax", typeof(int));
            this.yMax = (int)info.GetValue("yMax", typeof(int));
            this.coordType = (CoordTypeEnum)info.GetValue("coordType", typeof(CoordTypeEnum));
        }
        #endregion
    }

    /// <summary>
    /// Map image description returned to clients: either a URL or the image bytes, plus the map's
    /// position, scale, size, visible area and the icons drawn on it.
    /// </summary>
    [Serializable()]
    public struct MapStruct : ISerializable
    {
        public String mapUrl;
        /// <summary>
        /// Tells whether binaryData holds the picture. GetObjectData still writes both mapUrl and
        /// binaryData, whichever one is in use.
        /// </summary>
        public bool hasBinaryData;
        public byte[] binaryData;
        public PictureTypeStruct pictureType;
        public String atlasId;
        public int x;
        public int y;
        public CoordTypeEnum coordType;
        public double pixelRatio;
        public int mapScale;
        public uint width;
        public uint height;
        /// <summary>
        /// The visible area in the map's own coordinates. The field below holds the same area under
        /// the PhiLambda name.
        /// </summary>
        public MapClipRectangleStruct visibleRectangle;
        public MapClipRectangleStruct visibleRectanglePhiLambda;
        public IconGroupStruct[] displayedIcons;

        #region ISerializable Members
        /// <summary>
        /// BinaryFormatter calls this through Serialize. The key strings must stay the same as
        /// those in the constructor below, or deserialization fails on a missing key.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("mapUrl", this.mapUrl);
            info.AddValue("hasBinaryData", this.hasBinaryData);
            info.AddValue("binaryData", this.binaryData, typeof(byte[]));
            info.AddValue("pictureType", this.pictureType);
            info.AddValue("atlasId", this.atlasId);
            info.AddValue("x", this.x);
            info.AddValue("y", this.y);
            info.AddValue("coordType", this.coordType);
            info.AddValue("pixelRatio", this.pixelRatio);
            info.AddValue("mapScale", this.mapScale);
            info.AddValue("width", this.width);
            info.AddValue("height", this.height);
            info.AddValue("visibleRectangle", this.visibleRectangle);
            info.AddValue("visibleRectanglePhiLambda", this.visibleRectanglePhiLambda);
            info.AddValue("displayedIcons", this.displayedIcons, typeof(IconGroupStruct[]));
        }

        /// <summary>
        /// Serialization constructor that BinaryFormatter calls from Deserialize. Each stored value
        /// is cast back to its field's type.
        /// </summary>
        public MapStruct(SerializationInfo info, StreamingContext context)
        {
            this.mapUrl = (String)info.GetValue("mapUrl", typeof(String));
            this.hasBinaryData = (bool)info.GetValue("hasBinaryData", typeof(bool));
            this.binaryData = (byte[])info.GetValue("binaryData", typeof(byte[]));
            this.pictureType = (PictureTypeStruct)info.GetValue("pictureType", typeof(PictureTypeStruct));
            this.atlasId = (String)info.GetValue("atlasId", typeof(String));
            this.x = (int)info.GetValue("x", typeof(int));
            this.y = (int)info.GetValue("y", typeof(int));
            this.coordType = (CoordTypeEnum)info.GetValue("coordType", typeof(CoordTypeEnum));
            this.pixelRatio = (double)info.GetValue("pixelRatio", typeof(double));
            this.mapScale = (int)info.GetValue("mapScale", typeof(int));
            this.width = (uint)info.GetValue("width", typeof(uint));
            this.height = (uint)info.GetValue("height", typeof(uint));
            this.visibleRectangle = (MapClipRectangleStruct)info.GetValue("visibleRectangle", typeof(MapClipRectangleStruct));
            this.visibleRectanglePhiLambda = (MapClipRectangleStruct)info.GetValue("visibleRectanglePhiLambda", typeof(MapClipRectangleStruct));
            this.displayedIcons = (IconGroupStruct[])info.GetValue("displayedIcons", typeof(IconGroupStruct[]));
        }
        #endregion

        /// <summary>
        /// Writes the struct to a byte array with BinaryFormatter. Passing this boxes a copy of the
        /// struct, so later changes to the struct do not reach the bytes. MemoryStream.ToArray
        /// still works after Close, so the buffer is complete.
        /// </summary>
        public byte[] Serialize()
        {
            byte[] buffer = null;
            using (MemoryStream stream = new MemoryStream())
            {
                BinaryFormatter binaryFormatter = new BinaryFormatter();
                binaryFormatter.Serialize(stream, this);
                stream.Flush();
                stream.Close();
                buffer = stream.ToArray();
            }
            return buffer;
        }

        /// <summary>
        /// Reverses Serialize. A null buffer makes the MemoryStream constructor throw, and a buffer
        /// that holds some other type makes the cast throw InvalidCastException.
        /// </summary>
        public static MapStruct Deserialize(byte[] buffer)
        {
            MapStruct mapStruct;
            using (MemoryStream stream = new MemoryStream(buffer))
            {
                BinaryFormatter binaryFormatter = new BinaryFormatter();
                mapStruct = (MapStruct)binaryFormatter.Deserialize(stream);
                stream.Close();
            }
            return mapStruct;
        }

    }

    /// <summary>
    /// Describes one atlas taking part in a map request: the atlas, three rectangles about its
    /// placement, a point, and optionally the hybrids read from the database.
    /// </summary>
    [Serializable()]
    public struct AtlasInfo : ISerializable
    {
        public Atlas atlas;
        public MapClipRectangleStruct safetyArea;
        public MapClipRectangleStruct coordsRecountToResultAtlas;
        public MapClipRectangleStruct screenEdges;
        public int x;
        public int y;
        public HybridInfo[] hybrids;

        /// <summary>
        /// Overload that never loads hybrids, so hybrids is always an empty array.
        /// </summary>
        public AtlasInfo(Atlas atlas, MapClipRectangleStruct safetyArea, MapClipRectangleStruct CoordsRecountToResultAtlas, MapClipRectangleStruct ScreenEdges, int x, int y)
            : this(atlas, safetyArea, CoordsRecountToResultAtlas, ScreenEdges, x, y, false, null)
        { }

        /// <summary>
        /// Hybrids are read through da only when setHybridsInfo is true and da is not null. In
        /// every other case the array is set empty rather than null, so code reading the struct can
        /// loop over it without a null check.
        /// </summary>
        public AtlasInfo(Atlas atlas, MapClipRectangleStruct safetyArea, MapClipRectangleStruct CoordsRecountToResultAtlas, MapClipRectangleStruct ScreenEdges, int x, int y, bool setHybridsInfo, BrateVan.DataAccess.DataAccess da)
        {
            this.atlas = atlas;
            this.safetyArea = safetyArea;
            this.coordsRecountToResultAtlas = CoordsRecountToResultAtlas;
            this.screenEdges = ScreenEdges;
            this.x = x;
            this.y = y;
            if (setHybridsInfo)
            {
                if (da != null)
                {
                    hybrids = da.getHybridsFromDB(atlas, false);
                }
                else
                {
                    hybrids = new HybridInfo[] { };
                }
            }
            else
            {
                hybrids = new HybridInfo[] { };
            }
        }
        #region ISerializable Members

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("atlas", this.atlas);
            info.AddValue("safetyArea", this.safetyArea);
            info.AddValue("coordsRecountToResultAtlas", this.coordsRecountToResultAtlas);
            info.AddValue("screenEdges", this.screenEdges);
            info.AddValue("x", this.x);
            info.AddValue("y", this.y);
            // The hybrids array is written as a single value, so HybridInfo must itself be
            // serializable.
            info.AddValue("hybrids", this.hybrids);
        }

        public AtlasInfo(SerializationInfo info, StreamingContext context)
        {
            this.atlas = (Atlas)info.GetValue("atlas", typeof(Atlas));
            this.safetyArea = (MapClipRectangleStruct)info.GetValue("safetyArea", typeof(MapClipRectangleStruct));
            this.coordsRecountToResultAtlas = (MapClipRectangleStruct)info.GetValue("coordsRecountToResultAtlas", typeof(MapClipRectangleStruct));
            this.screenEdges = (MapClipRectangleStruct)info.GetValue("screenEdges", typeof(MapClipRectangleStruct));
            this.x = (int)info.GetValue("x", typeof(int));
            this.y = (int)info.GetValue("y", typeof(int));
            this.hybrids = (HybridInfo[])info.GetValue("hybrids", typeof(HybridInfo[]));
        }

        #endregion
    }

    /// <summary>
    /// Icons from one table, shown together with the map scale stored for that table.
    /// </summary>
    [Serializable()]
    public struct IconGroupStruct : ISerializable
    {
        public String tableName;
        public int optimalMapScale;
        public IconStruct[] displayedIcons;

        #region ISerializable Members

        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("tableName", this.tableName);
            info.AddValue("optimalMapScale", this.optimalMapScale);
            info.AddValue("displayedIcons", this.displayedIcons, typeof(IconStruct[]));
        }

        public IconGroupStruct(SerializationInfo info, StreamingContext context)
        {
            this.tableName = (String)info.GetValue("tableName", typeof(String));
            this.optimalMapScale = (int)info.GetValue("optimalMapScale", typeof(int));
            this.displayedIcons = (IconStruct[])info.GetValue("displayedIcons", typeof(IconStruct[]));
        }

        #endregion
    }

    /// <summary>
    /// One drawn icon: its point, its bounding box, its layer and sub-layer, and its identifiers
    /// and description.
    /// </summary>
    [Serializable()]
    public struct IconStruct : ISerializable
    {
        public int x;
        public int y;
        public int xMin;
        public int yMin;
        public int xMax;
        public int yMax;
        public uint layerId;
        public uint subLayerId;
        public int id;
        public string description;
        public int recordId;

        #region ISerializable Members

        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("x", this.x);
            info.AddValue("y", this.y);
            info.AddValue("xMin", this.xMin);
            info.AddValue("yMin", this.yMin);
            info.AddValue("xMax", this.xMax);
            info.AddValue("yMax", this.yMax);
            info.AddValue("layerId", this.layerId);
            info.AddValue("subLayerId", this.subLayerId);
            info.AddValue("id", this.id);
            info.AddValue("description", this.description);
            info.AddValue("recordId", this.recordId);
        }

        public IconStruct(SerializationInfo info, StreamingContext context)
        {
            this.x = (int)info.GetValue("x", typeof(int));
            this.y = (int)info.GetValue("y", typeof(int));
            this.xMin = (int)info.GetValue("xMin", typeof(int));
            this.yMin = (int)info.GetValue("yMin", typeof(int));
            this.xMax = (int)info.GetValue("xMax", typeof(int));
            this.yMax = (int)info.GetValue("yMax", typeof(int));
            this.layerId = (uint)info.GetValue("layerId", typeof(uint));
            this.subLayerId = (uint)info.GetValue("subLayerId", typeof(uint));
            this.id = (int)info.GetValue("id", typeof(int));
            this.description = (string)info.GetValue("description", typeof(string));
            this.recordId = (int)info.GetValue("recordId", typeof(int));
        }
        #endregion
    }

    /// <summary>
    /// Named parameter whose value can be any object. WebMethodResult's logging overloads take
    /// arrays of these.
    /// </summary>
    [Serializable()]
    public struct NameValue : IComparable, ISerializable
    {
        public string Name;
        public object Value;
        public NameValue(string Name, object Value)
        {
            this.Name = Name;
            this.Value = Value;
        }

        #region IComparable Members

        /// <summary>
        /// Can only be compared with a string, which is matched against Name using
        /// string.CompareTo, a culture-aware comparison. Any other argument, another NameValue
        /// included, returns -1, so arrays of NameValue do not sort by name through this method.
        /// </summary>
        int IComparable.CompareTo(object obj)
        {
            string str = obj as string;
            if (str == null)
            {
                return -1;
            }
            return this.Name.CompareTo(obj);
        }

        #endregion

        #region ISerializable Members
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("name", this.Name);
            info.AddValue("value", this.Value);
        }

        /// <summary>
        /// The value is read as plain object, so it comes back with whatever runtime type it had
        /// when written.
        /// </summary>
        public NameValue(SerializationInfo info, StreamingContext context)
        {
            this.Name = (string) info.GetValue("name", typeof(string));
            this.Value = info.GetValue("value", typeof(object));
            var type = this.Value?.GetType().ToString();
        }
        #endregion
        /// <summary>
        /// Example: Name "zoom" with Value 5 gives "zoom: 5 (System.Int32);". A null Value gives
        /// "zoom: null ();", with an empty type name.
        /// </summary>
        public override string ToString()
        {
            string valueString = "null";
            string valueType = string.Empty;
            if (Value != null)
            {
                valueString = Value.ToString();
                valueType = Value.GetType().ToString();
            }
            return string.Format("{0}: {1} ({2});", Name, valueString, valueType);
        }

        /// <summary>
        /// Joins each item's ToString inside braces with no extra separator, because every item
        /// already ends in ';'. A null array gives "[null]" and an empty array gives "{}".
        /// </summary>
        public static string GetString(NameValue[] values)
        {
            if (values == null)
            {
                return "[null]";
            }
            var builder = new StringBuilder();
            builder.Append('{');
            foreach (var value in values)
            {
                builder.Append(value.ToString());
            }
            builder.Append('}');
            return builder.ToString();
        }
    }

    /// <summary>
    /// Read-only view over a request's parameters, with typed getters that throw bad-request
    /// exceptions when a required value is absent.
    /// </summary>
    public class NameValueWrapper
    {
        private NameValue[] parameters;

        public NameValue[] Parameters
        {
            get { return parameters; }
        }

        public NameValueWrapper(NameValue[] parameters)
        {
            this.parameters = parameters;
        }

        /// <summary>
        /// Items that are not NameValue become default entries with a null Name and a null Value,
        /// so they never yield a value. A null array makes Array.ConvertAll throw.
        /// </summary>
        public NameValueWrapper(object[] parameters)
        {
            this.parameters = Array.ConvertAll<object, NameValue>(parameters, new Converter<object, NameValue>(ObjectToNameValue));
        }

        /// <summary>
        /// Linear search that ignores case and returns the first match, so with duplicate names
        /// only the earliest one is seen. It returns null both when the key is missing and when the
        /// stored Value is null, and callers cannot tell these apart.
        /// </summary>
        public object this[string key]
        {
            get
            {
                if (parameters != null)
                {
                    foreach (var parameter in parameters)
                    {
                        if (string.Compare(parameter.Name, key, true) == 0)
                        {
                            return parameter.Value;
                        }
                    }
                }
                return null;
            }
        }

        private static NameValue ObjectToNameValue(object item)
        {
            NameValue nameValue = new NameValue();
            if (item is NameValue)
            {
                nameValue = (NameValue)item;
            }
            return nameValue;
        }

        /// <summary>
        /// The variable's current value serves as the default, so a missing key leaves it as it
        /// was, and the method returns false.
        /// </summary>
        public bool TryGet<T>(string key, ref T variable)
        {
            return TryGet(key, out variable, variable);
        }

        /// <summary>
        /// The cast unboxes, so for value types the stored type must match T exactly. For example,
        /// a stored long read with T = int throws InvalidCastException instead of returning false.
        /// </summary>
        public bool TryGet<T>(string key, out T variable, T defaultValue)
        {
            bool result = false;
            object value = this[key];
            if (value != null)
            {
                variable = (T)value;
                result = true;
            }
            else
            {
                variable = defaultValue;
            }
            return result;
        }

        /// <summary>
        /// Starts from default(T) and throws WebRequestBadRequestException when the key is missing
        /// or its value is null. That exception is what the MethodBase overload of WebMethodResult
        /// reports as a bad request.
        /// </summary>
        public T Get<T>(string key)
        { 
            T value = default(T);
            if (!TryGet<T>(key, ref value))
            {
                string message = string.Format("Sorry, cannot find '{0}' parameter.", key);
                throw new WebRequestBadRequestException(message);
            }
            return value;
        }

        /// <summary>
        /// Collects every entry whose name matches without regard to case and whose value's runtime
        /// type is exactly T. Subtypes and other types are skipped quietly instead of throwing. For
        /// example, with ("id",1), ("ID",2) and ("id","3"), GetArray&lt;int&gt;("id") returns
        /// [1,2]. A null parameter list gives an empty array.
        /// </summary>
        public T[] GetArray<T>(string key)
        {
            List<T> array = new List<T>();
            foreach(NameValue parameter in this.parameters ?? new NameValue[0])
                if((string.Compare(parameter.Name, key, true) == 0) && (parameter.Value != null) && (parameter.Value.GetType() == typeof(T)))
                {
                    T value = (T)parameter.Value;
                    array.Add(value);
                }
            return array.ToArray();
        }

        /// <summary>
        /// GetArray never returns null, so in practice this throws only when no entry matched both
        /// the name and the type.
        /// </summary>
        public T[] GetArrayWithChecking<T>(string key)
        {
            T[] values = this.GetArray<T>(key);
            if (values == null || values.Length == 0)
            {
                string message = string.Format("You should pass at least {0} in the parameter.", key);
                throw new WebRequestBadRequestException(message);
            }
            return values;
        }
    }

    /// <summary>
    /// Base for shapes that users draw on the map. Each subclass adds its own keys, and all keys
    /// across a subclass's chain must differ, because SerializationInfo.AddValue throws on a
    /// duplicate name.
    /// </summary>
    [Serializable()]
    public abstract class AbstractUserDefinedEntity : ISerializable
    {
        public byte percentZooming;
        public ARGB backgroundColor;
        public int offsetX;
        public int offsetY;
        public int x;
        public int y;
        public CoordTypeEnum coordType;

        #region ISerializable Members

        /// <summary>
        /// Virtual so that each subclass can write the base keys first and then append its own.
        /// </summary>
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("percentZooming", this.percentZooming);
            info.AddValue("backgroundColor", this.backgroundColor);
            info.AddValue("offsetX", this.offsetX);
            info.AddValue("offsetY", this.offsetY);
            info.AddValue("x", this.x);
            info.AddValue("y", this.y);
            info.AddValue("coordType", this.coordType);
        }

        public AbstractUserDefinedEntity()
            : base ()
        {
        }

        /// <summary>
        /// Calls the virtual deserialize, so when the object's runtime type is a subclass, the
        /// subclass's override runs from here. The subclass serialization constructors call the
        /// parameterless base constructor instead, so deserialize runs only once.
        /// </summary>
        public AbstractUserDefinedEntity(SerializationInfo info, StreamingContext context)
        {
            this.deserialize(info, context);
        }

        /// <summary>
        /// Subclass overrides call this first and then read their own keys, matching the order in
        /// GetObjectData.
        /// </summary>
        protected virtual void deserialize(SerializationInfo info, StreamingContext context)
        {
            this.percentZooming = (byte)info.GetValue("percentZooming", typeof(byte));
            this.backgroundColor = (ARGB)info.GetValue("backgroundColor", typeof(ARGB));
            this.offsetX = (int)info.GetValue("offsetX", typeof(int));
            this.offsetY = (int)info.GetValue("offsetY", typeof(int));
            this.x = (int)info.GetValue("x", typeof(int));
            this.y = (int)info.GetValue("y", typeof(int));
            this.coordType = (CoordTypeEnum)info.GetValue("coordType", typeof(CoordTypeEnum));
        }

        #endregion
    }

    /// <summary>
    /// User-drawn image: raw bytes, size and rotation on top of the shared placement fields.
    /// </summary>
    [Serializable()]
    public class UserDefinedBitmap : AbstractUserDefinedEntity, ISerializable
    {
        public byte[] binaryData;
        public uint width;
        public uint height;
        public double rotation;

        #region ISerializable Members

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("binaryData", this.binaryData);
            info.AddValue("width", this.width);
            info.AddValue("height", this.height);
            info.AddValue("rotation", this.rotation);
        }

        public UserDefinedBitmap()
            : base ()
        {
        }

        /// <summary>
        /// Uses the parameterless base constructor and calls deserialize here. Chaining to the base
        /// serialization constructor instead would make the virtual deserialize run twice.
        /// </summary>
        public UserDefinedBitmap(SerializationInfo info, StreamingContext context)
        {
            this.deserialize(info, context);
        }

        protected override void deserialize(SerializationInfo info, StreamingContext context)
        {
            base.deserialize(info, context);
            this.binaryData = (byte[])info.GetValue("binaryData", typeof(byte[]));
            this.width = (uint)info.GetValue("width", typeof(uint));
            this.height = (uint)info.GetValue("height", typeof(uint));
            this.rotation = (double)info.GetValue("rotation", typeof(double));
        }

        #endregion
    }

    /// <summary>
    /// User-drawn text with font settings and rotation.
    /// </summary>
    [Serializable()]
    public class UserDefinedText : AbstractUserDefinedEntity, ISerializable
    {
        public string text;
        public int fontSize;
        public string fontFamilyName;
        public ARGB fontColor;
        public byte fontFlags;
        public double rotation;

        #region ISerializable Members

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("text", this.text);
            info.AddValue("fontSize", this.fontSize);
            info.AddValue("fontFamilyName", this.fontFamilyName);
            info.AddValue("fontColor", this.fontColor);
            info.AddValue("fontFlags", this.fontFlags);
            info.AddValue("rotation", this.rotation);
        }

        public UserDefinedText()
            : base ()
        {
        }

        public UserDefinedText(SerializationInfo info, StreamingContext context)
        {
            this.deserialize(info, context);
        }

        protected override void deserialize(SerializationInfo info, StreamingContext context)
        {
            base.deserialize(info, context);
            this.text = (string)info.GetValue("text", typeof(string));
            this.fontSize = (int)info.GetValue("fontSize", typeof(int));
            this.fontFamilyName = (string)info.GetValue("fontFamilyName", typeof(string));
            this.fontColor = (ARGB)info.GetValue("fontColor", typeof(ARGB));
            this.fontFlags = (byte)info.GetValue("fontFlags", typeof(byte));
            this.rotation = (double)info.GetValue("rotation", typeof(double));
        }

        #endregion
    }

    /// <summary>
    /// User-drawn filled polygon. The vertices are stored as a flat int array.
    /// </summary>
    [Serializable()]
    public class UserDefinedPolygon : AbstractUserDefinedEntity, ISerializable
    {
        public int[] vertices;
        public uint borderWidth;
        public ARGB borderColor;
        public ARGB color;

        #region ISerializable Members

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("vertices", this.vertices);
            info.AddValue("borderWidth", this.borderWidth);
            info.AddValue("borderColor", this.borderColor);
            info.AddValue("color", this.color);
        }

        public UserDefinedPolygon()
            : base ()
        {
        }

        public UserDefinedPolygon(SerializationInfo info, StreamingContext context)
        {
            this.deserialize(info, context);
        }

        protected override void deserialize(SerializationInfo info, StreamingContext context)
        {
            base.deserialize(info, context);
            this.vertices = (int[])info.GetValue("vertices", typeof(int[]));
            this.borderWidth = (uint)info.GetValue("borderWidth", typeof(uint));
            this.borderColor = (ARGB)info.GetValue("borderColor", typeof(ARGB));
            this.color = (ARGB)info.GetValue("color", typeof(ARGB));
        }

        #endregion
    }

    /// <summary>
    /// Line that reuses the polygon's fields and adds a width. Its GetObjectData chain writes the
    /// base keys, then the polygon keys, then "width".
    /// </summary>
    [Serializable()]
    public class UserDefinedLine : UserDefinedPolygon, ISerializable
    {
        public uint width;

        #region ISerializable Members

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("width", this.width);
        }

        public UserDefinedLine()
            : base()
        {
        }

        public UserDefinedLine(SerializationInfo info, StreamingContext context)
        {
            this.deserialize(info, context);
        }

        protected override void deserialize(SerializationInfo info, StreamingContext context)
        {
            base.deserialize(info, context);
            this.width = (uint)info.GetValue("width", typeof(uint));
        }

        #endregion

        /// <summary>
        /// Builds a LineEntity that has a single vector made from the line's vertices. Width and
        /// colors are not carried over. setDataLength and setMBRFromData are called after the
        /// vector is in place, so they see the filled vector array.
        /// </summary>
        public static LineEntity UserDefinedLineToLineEntity(UserDefinedLine userLine)
        {
            LineEntity line = new LineEntity();
            line.vectorCount = 1;
            line.vectors = new Vector[line.vectorCount];
            line.vectors[0] = new Vector(0, userLine.vertices);
            line.setDataLength();
            line.setMBRFromData();
            return line;
        }
    }

    /// <summary>
    /// One result row from a table, with its identifiers, column values, description, positions and
    /// bounding box.
    /// </summary>
    [Serializable()]
    public struct RowStruct : ISerializable
    {
        public String tableName;
        public String originalAtlasId;
        public int layerId;
        public int subLayerId;
        public int id;
        public int recordId;
        /// <summary>
        /// Written as one object array, so every column value has to be serializable for the row to
        /// serialize.
        /// </summary>
        public object[] columnValues;
        public String description;
        public bool hasGraphicsEntity;
        public int originalx;
        public int originaly;
        public int x;
        public int y;
        public int longitude;
        public int latitude;
        public int xMin;
        public int yMin;
        public int xMax;
        public int yMax;

        #region ISerializable Members

        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("tableName", this.tableName);
            info.AddValue("originalAtlasId", this.originalAtlasId);
            info.AddValue("layerId", this.layerId);
            info.AddValue("subLayerId", this.subLayerId);
            info.AddValue("id", this.id);
            info.AddValue("recordId", this.recordId);
            info.AddValue("columnValues", this.columnValues);
            info.AddValue("description", this.description);
            info.AddValue("hasGraphicsEntity", this.hasGraphicsEntity);
            info.AddValue("originalx", this.originalx);
            info.AddValue("originaly", this.originaly);
            info.AddValue("x", this.x);
            info.AddValue("y", this.y);
            info.AddValue("longitude", this.longitude);
            info.AddValue("latitude", this.latitude);
            info.AddValue("xMin", this.xMin);
            info.AddValue("yMin", this.yMin);
            info.AddValue("xMax", this.xMax);
            info.AddValue("yMax", this.yMax);
        }

        public RowStruct(SerializationInfo info, StreamingContext context)
        {
            this.tableName = (String)info.GetValue("tableName", typeof(String));
            this.originalAtlasId = (String)info.GetValue("originalAtlasId", typeof(String));
            this.layerId = (int)info.GetValue("layerId", typeof(int));
            this.subLayerId = (int)info.GetValue("subLayerId", typeof(int));
            this.id = (int)info.GetValue("id", typeof(int));
            this.recordId = (int)info.GetValue("recordId", typeof(int));
            this.columnValues = (object[])info.GetValue("columnValues", typeof(object));
            this.description = (String)info.GetValue("description", typeof(String));
            this.hasGraphicsEntity = (bool)info.GetValue("hasGraphicsEntity", typeof(bool));
            this.originalx = (int)info.GetValue("originalx", typeof(int));
            this.originaly = (int)info.GetValue("originaly", typeof(int));
            this.x = (int)info.GetValue("x", typeof(int));
            this.y = (int)info.GetValue("y", typeof(int));
            this.longitude = (int)info.GetValue("longitude", typeof(int));
            this.latitude = (int)info.GetValue("latitude", typeof(int));
            this.xMin = (int)info.GetValue("xMin", typeof(int));
            this.yMin = (int)info.GetValue("yMin", typeof(int));
            this.xMax = (int)info.GetValue("xMax", typeof(int));
            this.yMax = (int)info.GetValue("yMax", typeof(int));
        }
        #endregion
    }

    /// <summary>
    /// Query point for a nearest-object search, tagged with its coordinate type.
    /// </summary>
    [Serializable()]
    public struct NearestFromPointStruct : ISerializable
    {
        public int x;
        public int y;
        public CoordTypeEnum coordType;

        public NearestFromPointStruct(SerializationInfo info, StreamingContext context)
        {
            this.x = (int)info.GetValue("x", typeof(int));
            this.y = (int)info.GetValue("y", typeof(int));
            this.coordType = (CoordTypeEnum)info.GetValue("coordType", typeof(int));
        }

        public NearestFromPointStruct(int x, int y, CoordTypeEnum coordType)
        {
            this.x = x;
            this.y = y;
            this.coordType = coordType;
        }

        #region ISerializable Members

        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("x", this.x);
            info.AddValue("y", this.y);
            info.AddValue("coordType", this.coordType);
        }

        #endregion

        /// <summary>
        /// Leaves out coordType. For example, x 10 and y 20 give "x:10; y:20".
        /// </summary>
        public override string ToString()
        {
            return "x:" + this.x + "; y:" + this.y;
        }
    }

    /// <summary>
    /// Summary of a computed route: its atlas, line id, bounding box, end time and itinerary. It
    /// has no ISerializable code, so its public fields are serialized by default.
    /// </summary>
    [Serializable()]
    public class CompleteRoutingResult
    {
        public string atlasId;
        public string lineGuid;
        public int minx;
        public int miny;
        public int maxx;
        public int maxy;
        public int endTime;
        public RouteItineraryItem[] RouteItinerary;

        /// <summary>
        /// Leaves every field at its default value.
        /// </summary>
        public CompleteRoutingResult()
        {
        }

        public CompleteRoutingResult(string routingAtlasId, RouteItineraryItem[] RouteParts, string guid, int minx, int miny, int maxx, int maxy, DateTime endDateTime)
        {
            this.atlasId = routingAtlasId;
            this.RouteItinerary = RouteParts;
            this.lineGuid = guid;
            this.minx = minx;
            this.miny = miny;
            this.maxx = maxx;
            this.maxy = maxy;
            // The end time is stored as an int produced by CommonUtils.GetUnixDateTime, not as a
            // DateTime.
            this.endTime = CommonUtils.GetUnixDateTime(endDateTime);
        }
    }
}
