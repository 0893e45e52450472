/*
 * Turns client-supplied lines, polygons, texts and bitmaps into internal entity/style pairs for a
 * map clip. convertToAbstractEntities walks the input, gives each entity the next style ID from a
 * caller-held counter, and dispatches by exact runtime type to one converter per shape. Each
 * converter moves the position into internal coordinates (PHI_LAMBDA via the atlas, SCREEN via the
 * map clip), sets a bounding box and copies display settings into a new style.
 * ArgumentOutOfRangeException becomes a bad-request result, and other failures become an
 * internal-error result.
 */
using System.Text;
using BrateVan.Public;
using BrateVan.StyleStructs;
using BrateVan.Structs;

namespace BrateVan.WebServicesBase
{
    public class UserObjects
    {
        /// <summary>
        /// The outputs are index-aligned: entry i of each comes from userEntities[i]. A null input
        /// gives null outputs and an OK result, and an empty array gives empty outputs. The first
        /// failing entity stops the loop, sets both outputs to null and returns that entity's
        /// ResultInfo.
        /// </summary>
        public static ResultInfo convertToAbstractEntities( AbstractUserDefinedEntity[] userEntities, MapClip mapclip, ref uint freeStyleId, out AbstractEntity[] abstractEntities, out AbstractStyle[] abstractStyles )
        {
            if ( userEntities == null )
            {
                abstractEntities = null;
                abstractStyles = null;
                return new ResultInfo();
            }

            abstractEntities = new AbstractEntity[userEntities.Length];
            abstractStyles = new AbstractStyle[userEntities.Length];

            for ( int cnt = 0; cnt < userEntities.Length; cnt++ )
            {
                AbstractUserDefinedEntity userEntity = userEntities[cnt];
                // Post-increment gives consecutive IDs starting at the caller's value: with
                // freeStyleId 10 and three entities they get 10, 11 and 12, and the caller sees
                // 13. On failure the counter stays advanced past the failing entity.
                ResultInfo ri = convertToAbstractEntity( userEntity, mapclip, freeStyleId++, out abstractEntities[cnt], out abstractStyles[cnt] );
                if ( ri.resultCode != ResultInfo.RESULT_OK )
                {
                    abstractEntities = null;
                    abstractStyles = null;
                    return ri;
                }
            }
            return new ResultInfo();
        }

        /// <summary>
        /// Each branch needs both an exact type match (a subclass does not match) and a true return
        /// from its converter. A converter returning false falls through the remaining checks to
        /// the internal-error result at the end.
        /// </summary>
        private static ResultInfo convertToAbstractEntity(AbstractUserDefinedEntity userEntity, MapClip mapclip, uint styleId, out AbstractEntity abstractEntity, out AbstractStyle abstractStyle )
        {
            try
            {
                LineEntity line;
                LineStyle lineStyle;
                if ( userEntity.GetType() == typeof(UserDefinedLine) && convertToLineEntity( (UserDefinedLine)userEntity, mapclip, styleId, out line, out lineStyle) )
                {
                    abstractEntity = line;
                    abstractStyle = lineStyle;
                    return new ResultInfo();
                }

                PolygonEntity poly;
                PolygonStyle polyStyle;
                if ( userEntity.GetType() == typeof(UserDefinedPolygon) && convertToPolygonEntity( (UserDefinedPolygon)userEntity, mapclip, styleId, out poly, out polyStyle) )
                {
                    abstractEntity = poly;
                    abstractStyle = polyStyle;
                    return new ResultInfo();
                }

                SimpleTextEntity textEntity;
                TextStyle textStyle;
                if ( userEntity.GetType() == typeof(UserDefinedText) && convertToSimpleTextEntity( (UserDefinedText)userEntity, mapclip, styleId, out textEntity, out textStyle) )
                {
                    abstractEntity = textEntity;
                    abstractStyle = textStyle;
                    return new ResultInfo();
                }

                BitmapEntity bitmapEntity;
                BmpStyle bitmapStyle;
                if ( userEntity.GetType() == typeof(UserDefinedBitmap) && convertToBitmapEntity( (UserDefinedBitmap)userEntity, mapclip, styleId, out bitmapEntity, out bitmapStyle) )
                {
                    abstractEntity = bitmapEntity;
                    abstractStyle = bitmapStyle;
                    return new ResultInfo();
                }

            }
            catch (System.ArgumentOutOfRangeException e)
            {
                // The converters' exception filters let ArgumentOutOfRangeException through, so it
                // lands here and is reported as a bad request carrying the exception's message.
                abstractEntity = null;
                abstractStyle = null;
                return new ResultInfo(ResultInfo.RESULT_BAD_REQUEST, e.Message);
            }


            // Reached when the runtime type is none of the four, or when its converter returned
            // false.
            abstractEntity = null;
            abstractStyle = null;
            return new ResultInfo( ResultInfo.RESULT_INTERNAL_ERROR, "Error during converting user entity." );
        }

        /// <summary>
        /// Builds a line with id 0 from a single vector holding the user's vertices. The vertices
        /// and the anchor x,y are converted by the same rule, so they stay in one coordinate
        /// system. INTERNAL and NONE coordinates are kept as given.
        /// </summary>
        private static bool convertToLineEntity(UserDefinedLine userLine, MapClip mapclip, uint styleId, out LineEntity line, out LineStyle style)
        {
            try
            {
                line = new LineEntity();
                line.headerLength = line.getHeaderLength();
                line.id = 0;

                Vector vector = new Vector( 0, userLine.vertices );
                vector.setLength();

                line.vectors = new Vector[1];
                line.vectors[0] = vector;
                line.vectorCount = 1;
                line.setDataLength(); 

                line.x = userLine.x;
                line.y = userLine.y;
                if(userLine.coordType == CoordTypeEnum.PHI_LAMBDA)
                {
                    CoordTransform.phiLambda2InternalCoords(ref line.vectors[0].data, mapclip.atlas);
                    CoordTransform.phiLambda2InternalCoords(ref line.x, ref line.y, mapclip.atlas);
                }
                else if(userLine.coordType == CoordTypeEnum.SCREEN)
                {
                    CoordTransform.screen2InternalCoords( ref line.vectors[0].data, mapclip );
                    CoordTransform.screen2InternalCoords(ref line.x, ref line.y, mapclip);
                }
                line.styleId = styleId;

                // The box is computed from the vertex data only after conversion, so it is in
                // internal units. It then grows on every side by borderWidth + width: width 3 and
                // border 2 push each edge out by 5.
                line.setMBRFromData();
                line.xMin -= (int) ( userLine.borderWidth + userLine.width );
                line.xMax += (int) ( userLine.borderWidth + userLine.width );
                line.yMin -= (int) ( userLine.borderWidth + userLine.width );
                line.yMax += (int) ( userLine.borderWidth + userLine.width );

                style = new LineStyle(styleId);
                // The style takes the entityId the new entity already carries, which this method
                // does not assign.
                style.entityID = line.entityId;
                style.offset_x = userLine.offsetX;
                style.offset_y = userLine.offsetY;
                style.width = (short) userLine.width;
                style.backgroundColor = userLine.backgroundColor;
                style.borderColor = userLine.borderColor;
                style.borderSize = (short) userLine.borderWidth;
                style.percentZooming = userLine.percentZooming;
                style.color = userLine.color;

            }
            catch (System.Exception e) when (!(e is System.ArgumentOutOfRangeException)) // out of range: a bad request, answered by convertToAbstractEntity
            {
                // Any failure other than out-of-range gives false with null outputs, which
                // convertToAbstractEntity reports as an internal error.
                line = null;
                style = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Follows the line converter step for step, except that the bounding box grows only by
        /// borderWidth, since a polygon has no stroke width here.
        /// </summary>
        private static bool convertToPolygonEntity(UserDefinedPolygon userPoly, MapClip mapclip, uint styleId, out PolygonEntity poly, out PolygonStyle style)
        {
            try
            {
                poly = new PolygonEntity();
                poly.headerLength = poly.getHeaderLength();
                poly.id = 0;
                
                Vector vector = new Vector(0, userPoly.vertices);
                vector.setLength();

                poly.vectors = new Vector[1];
                poly.vectors[0] = vector;
                poly.vectorCount = 1;
                poly.setDataLength(); 

                poly.styleId = styleId;
                poly.x = userPoly.x;
                poly.y = userPoly.y;
                if(userPoly.coordType == CoordTypeEnum.PHI_LAMBDA)
                {
                    CoordTransform.phiLambda2InternalCoords(ref poly.vectors[0].data, mapclip.atlas);
                    CoordTransform.phiLambda2InternalCoords(ref poly.x, ref poly.y, mapclip.atlas);
                }
                else if(userPoly.coordType == CoordTypeEnum.SCREEN)
                {
                    CoordTransform.screen2InternalCoords( ref poly.vectors[0].data, mapclip );
                    CoordTransform.screen2InternalCoords(ref poly.x, ref poly.y, mapclip);
                }
                
                poly.setMBRFromData();
                // Example: borderWidth 2 moves each edge of the computed box out by 2.
                poly.xMin -= (int) ( userPoly.borderWidth );
                poly.xMax += (int) ( userPoly.borderWidth );
                poly.yMin -= (int) ( userPoly.borderWidth );
                poly.yMax += (int) ( userPoly.borderWidth );

                style = new PolygonStyle(styleId);
                style.entityID = poly.entityId;
                style.offset_x = userPoly.offsetX;
                style.offset_y = userPoly.offsetY;
                style.backgroundColor = userPoly.backgroundColor;
                style.borderColor = userPoly.borderColor;
                style.borderSize = (short) userPoly.borderWidth;
                style.color = userPoly.color;

            }
            catch (System.Exception e) when (!(e is System.ArgumentOutOfRangeException)) // out of range: a bad request, answered by convertToAbstractEntity
            {
                poly = null;
                style = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Text has no vertices: only the anchor is converted, and the box is a square around it
        /// sized from the font and string length.
        /// </summary>
        private static bool convertToSimpleTextEntity(UserDefinedText userText, MapClip mapclip, uint styleId, out SimpleTextEntity text, out TextStyle style)
        {
            try
            {
                text = new SimpleTextEntity();
                text.headerLength   = text.getHeaderLength();
                text.id             = 0;
                text.styleId        = styleId;
                
                // Integer arithmetic: fontSize 12 and 10 characters give 12*10/4 = 30, so the box
                // spans x±30 and y±30 after conversion. A null text throws here and ends as false.
                int delta = userText.fontSize * userText.text.Length / 4;
                text.x          = userText.x;
                text.y          = userText.y;
                if (userText.coordType == CoordTypeEnum.PHI_LAMBDA)
                {
                    CoordTransform.phiLambda2InternalCoords(ref text.x, ref text.y, mapclip.atlas);
                }
                else if (userText.coordType == CoordTypeEnum.SCREEN)
                {
                    CoordTransform.screen2InternalCoords(ref text.x, ref text.y, mapclip);
                }

                text.xMin = text.x - delta;
                text.xMax = text.x + delta;
                text.yMin = text.y - delta;
                text.yMax = text.y + delta;

                // Encoding.Unicode is UTF-16 little-endian, so textLength and dataLength count
                // bytes: "abc" gives 6.
                text.text           = Encoding.Unicode.GetBytes( userText.text );
                text.textLength     = (ushort) text.text.Length;
                text.dataLength     = text.textLength;

                style = new TextStyle(styleId);
                style.entityID          = text.entityId;
                style.offset_x          = userText.offsetX;
                style.offset_y          = userText.offsetY;
                style.backgroundColor   = userText.backgroundColor;
                style.percentZooming    = userText.percentZooming;
                style.rotation          = userText.rotation;
                style.fontFamily        = userText.fontFamilyName;
                // Underline goes into its own 0/1 field, while bold, italic and strikeout keep
                // their bit values in styleFlags. Example: fontFlags 225 (all four set) gives
                // underLineStyle 1 and styleFlags 128+64+1 = 193.
                style.underLineStyle    = (byte) ( ( userText.fontFlags & (byte) FontFlagsEnum.FONT_UNDERLINE ) == 0 ? 0 : 1 );
                style.styleFlags        = 0;
                style.styleFlags        += (byte)( ( userText.fontFlags & (byte)FontFlagsEnum.FONT_BOLD      ) == 0 ? 0 : FontFlagsEnum.FONT_BOLD );
                style.styleFlags        += (byte)( ( userText.fontFlags & (byte)FontFlagsEnum.FONT_ITALIC    ) == 0 ? 0 : FontFlagsEnum.FONT_ITALIC );
                style.styleFlags        += (byte)( ( userText.fontFlags & (byte)FontFlagsEnum.FONT_STRIKEOUT ) == 0 ? 0 : FontFlagsEnum.FONT_STRIKEOUT );
                style.fontSize          = (byte)userText.fontSize;

                style.textColor         = userText.fontColor;

            }
            catch (System.Exception e) when (!(e is System.ArgumentOutOfRangeException)) // out of range: a bad request, answered by convertToAbstractEntity
            {
                text = null;
                style = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// As with text, only the anchor is converted; the box comes from the bitmap's width and
        /// height rather than from vertex data.
        /// </summary>
        private static bool convertToBitmapEntity(UserDefinedBitmap userBitmap, MapClip mapclip, uint styleId, out BitmapEntity bitmap, out BmpStyle style)
        {
            try
            {
                bitmap = new BitmapEntity();
                bitmap.headerLength = bitmap.getHeaderLength();
                bitmap.id           = 0;
                bitmap.styleId      = styleId;
                
                bitmap.x            = userBitmap.x;
                bitmap.y            = userBitmap.y;
                if(userBitmap.coordType == CoordTypeEnum.PHI_LAMBDA)
                {
                    CoordTransform.phiLambda2InternalCoords(ref bitmap.x, ref bitmap.y, mapclip.atlas);
                }
                else if(userBitmap.coordType == CoordTypeEnum.SCREEN)
                {
                    CoordTransform.screen2InternalCoords(ref bitmap.x, ref bitmap.y, mapclip);
                }
                // The cast truncates the square root before the integer halving. For 301×400 the
                // diagonal is about 500.6, which becomes 500 and then 250, so the square box's
                // half-side is half the diagonal.
                int delta = (int)System.Math.Sqrt((double)userBitmap.width*userBitmap.width + (double)userBitmap.height*userBitmap.height)/2;
                bitmap.xMin = bitmap.x - delta;
                bitmap.xMax = bitmap.x + delta;
                bitmap.yMin = bitmap.y - delta;
                bitmap.yMax = bitmap.y + delta;

                style = new BmpStyle(styleId);
                style.entityID          = bitmap.entityId;
                style.offset_x          = userBitmap.offsetX;
                style.offset_y          = userBitmap.offsetY;
                style.backgroundColor   = userBitmap.backgroundColor;
                style.percentZooming    = userBitmap.percentZooming;
                style.rotation          = userBitmap.rotation;
                style.height            = userBitmap.height;
                style.width             = userBitmap.width;
                // Array assignment shares the caller's byte array with the style rather than
                // copying it.
                style.bitmapData        = userBitmap.binaryData;
            }
            catch (System.Exception e) when (!(e is System.ArgumentOutOfRangeException)) // out of range: a bad request, answered by convertToAbstractEntity
            {
                bitmap = null;
                style = null;
                return false;
            }
            return true;
        }
    }
}
