/*
 * Runs full-text searches against one shared full-text atlas whose rows point back into other
 * atlases, and turns each hit into a row placed in the coordinates of the atlas the caller asked
 * about. It replaces the core step that Search.fulltextSearch calls once per table, or up to four
 * times per table when a level filter is set, so each call merges its hits into the resultset
 * already held for that table in the shared list. Every hit row must carry originalAtlas and
 * originalId columns. Hits with graphics fields carry them in the full-text atlas's own
 * coordinates, while the rest are resolved through the original atlas's data binding.
 */
using System.Collections;
using System.Collections.Generic;
using System.Web;
using BrateVan.Utils;
using BrateVan.DataManager;
using BrateVan.Structs;
using BrateVan.CWrappers;
using BrateVan.Public;

namespace BrateVan.WebServicesBase
{
	/// <remarks>
	/// Pretrazivacka koja treba raditi samo s fulltextom
	/// </remarks>
	public class MultiAtlasSearch : Search
	{
		public MultiAtlasSearch(MainComponent main) : base(main) { }

		protected override void fullTextSearchCore(ref Atlas atlas, uint pageSize, uint pageIndex, bool includeCoordinates, ArrayList resultsetList, string fulltextPhrase, string table, string levelFilter, int levelBubbling)
		{
			bool hasMoreRecords;

			//  Ovo nema veze s originalnim atlasima
			int layerId = -1;
			// The resultset's layer and sublayer stay -1 because hits come from different atlases;
			// each row gets its own layer and sublayer only when a graphics entity is found for
			// it.
			int subLayerId = -1;

			// The query always runs on the atlas registered as "fulltextatlas"; the atlas
			// parameter is used only for the resultset's atlas name, the table metadata and as the
			// target of every projection.
			Atlas fulltextAtlas = this.main.dataAccess.getAtlasById("fulltextatlas").atlas;

			DataManager.DataReader dataReader = main.fulltextSearch(fulltextAtlas, table, fulltextPhrase, pageSize, pageIndex, out hasMoreRecords, levelFilter, levelBubbling);

			try
			{
				ResultsetStruct rs = new ResultsetStruct();
				ResultsetStruct[] rsArray = (ResultsetStruct[])resultsetList.ToArray(typeof(ResultsetStruct));
				int foundRsId = -1;

				// If several resultsets share the table name the last one wins; normally there is
				// at most one, because each pass removes it and adds it back.
				for (int i = 0; i < rsArray.Length; i++)
				{
					if (table == rsArray[i].tableName)
					{
						foundRsId = i;
					}
				}

				ArrayList rowStructList = new ArrayList();
				// On a repeat pass for the same table the earlier rows are carried over for
				// de-duplication and the old entry is removed, so the merged resultset is added
				// back at the end of the list; its header, including hasMoreRecords and pageSize,
				// stays as the first pass built it.
				if (foundRsId >= 0)
				{
					rs = rsArray[foundRsId];
					rowStructList = new ArrayList(rs.rowStructs);

					resultsetList.RemoveAt(foundRsId);
				}
				else
				{
					rs.atlasName = atlas.atlasId;
					rs.columnDescriptions = dataReader.getColumnsDescription();
					rs.columnNames = dataReader.getColumnsName();
					rs.coordType = CoordTypeEnum.INTERNAL;
					rs.pageIndex = pageIndex;
					rs.pageSize = pageSize;
					rs.layerId = layerId;
					rs.subLayerId = subLayerId;
					rs.hasMoreRecords = hasMoreRecords;
					rs.tableName = table;
					rs.tableDescription = main.dataManager.getDescriptionForTable(atlas, table);
					rs.optimalMapScale = BrateVan.Public.CoordTransform.getMapScaleFromPixelRatio(atlas, main.dataManager.getOptimalZoomForTable(atlas, table));
				}

				while (dataReader.readNextRow())
				{
					// Maps column name to string value so the fixed routing columns can be read by
					// name; Dictionary.Add throws if the reader returns the same column name
					// twice.
					Dictionary<string, string> fullTextDataValues = new Dictionary<string, string>();

					RowStruct rowStruct = new RowStruct();
					rowStruct.tableName = rs.tableName;
					rowStruct.columnValues = new object[rs.columnNames.Length];
					string[] columnValues = new string[rs.columnNames.Length];
					for (int i = 0; i < rowStruct.columnValues.Length; i++)
					{
						columnValues[i] = dataReader.getString(i);
						rowStruct.columnValues[i] = dataReader.getObject(i);
						fullTextDataValues.Add(rs.columnNames[i], columnValues[i]);
					}

					// The original atlas is named by the row's originalAtlas column; tagging rows
					// with it keeps hits from different atlases that share an originalId apart
					// during de-duplication.
					Atlas originalAtlas = this.main.dataAccess.getAtlasById(fullTextDataValues["originalAtlas"]).atlas;
					rowStruct.originalAtlasId = originalAtlas.atlasId;

					rowStruct.description = main.dataManager.getItemShortDescription(columnValues, rs.columnDescriptions, fulltextAtlas, rowStruct.tableName);
					// A non-numeric originalId makes int.Parse throw, which ends the whole call
					// and reaches the catch in fulltextSearch.
					rowStruct.recordId = int.Parse(fullTextDataValues["originalId"]);
					rowStruct.hasGraphicsEntity = false;
					rowStruct.id = -1;
					rowStruct.x = rowStruct.y = rowStruct.xMax = rowStruct.xMin = rowStruct.yMax = rowStruct.yMin = -1;

					if (includeCoordinates)
					{
						// Only the exact string "1" counts as having a stored graphics entity; any
						// other value falls through to the binding lookup below.
						bool hasGraphicsEntity = fullTextDataValues["hasGraphicsEntity"] == "1" ? true : false;

						if (hasGraphicsEntity)
						{
							rowStruct.layerId = int.Parse(fullTextDataValues["originalLayerId"]);
							rowStruct.subLayerId = int.Parse(fullTextDataValues["originalSubLayerId"]);

							rowStruct.hasGraphicsEntity = true;
							rowStruct.id = int.Parse(fullTextDataValues["gr_Id"]);
							// originalx and originaly are projected from full-text atlas
							// coordinates through phi/lambda into the original atlas's internal
							// coordinates, so they give the position as the source atlas stores
							// it.
							rowStruct.originalx = int.Parse(fullTextDataValues["gr_x"]);
							rowStruct.originaly = int.Parse(fullTextDataValues["gr_y"]);

							//  Projekcija
							CoordTransform.internal2PhiLambdaCoords(ref rowStruct.originalx, ref rowStruct.originaly, fulltextAtlas);
							CoordTransform.phiLambda2InternalCoords(ref rowStruct.originalx, ref rowStruct.originaly, originalAtlas);

							// x and y are parsed again from the same fields and taken through
							// phi/lambda into the requested atlas; the intermediate phi/lambda
							// values are kept as longitude and latitude.
							rowStruct.x = int.Parse(fullTextDataValues["gr_x"]);
							rowStruct.y = int.Parse(fullTextDataValues["gr_y"]);

							CoordTransform.internal2PhiLambdaCoords(ref rowStruct.x, ref rowStruct.y, fulltextAtlas);

							rowStruct.longitude = rowStruct.x;
							rowStruct.latitude = rowStruct.y;

							CoordTransform.phiLambda2InternalCoords(ref rowStruct.x, ref rowStruct.y, atlas);

							// Each bounding-box corner goes through the same two-step projection,
							// from the full-text atlas to the requested atlas.
							rowStruct.xMin = int.Parse(fullTextDataValues["gr_xMin"]);
							rowStruct.yMin = int.Parse(fullTextDataValues["gr_yMin"]);

							CoordTransform.internal2PhiLambdaCoords(ref rowStruct.xMin, ref rowStruct.yMin, fulltextAtlas);
							CoordTransform.phiLambda2InternalCoords(ref rowStruct.xMin, ref rowStruct.yMin, atlas);

							rowStruct.xMax = int.Parse(fullTextDataValues["gr_xMax"]);
							rowStruct.yMax = int.Parse(fullTextDataValues["gr_yMax"]);

							CoordTransform.internal2PhiLambdaCoords(ref rowStruct.xMax, ref rowStruct.yMax, fulltextAtlas);
							CoordTransform.phiLambda2InternalCoords(ref rowStruct.xMax, ref rowStruct.yMax, atlas);
						}
						else
						{
							// Without stored graphics the entity is found through the original
							// atlas: the table's first data binding gives a sublayer, then the
							// first entity linked to the record; if any step finds nothing the row
							// keeps its -1 placeholders and hasGraphicsEntity false.
							BrateVan.DataManager.DataBinding[] bindingsOld = main.dataManager.getDataBindingsForTable(originalAtlas, originalAtlas.atlasId, table);

							if (bindingsOld != null && bindingsOld.Length > 0)
							{
								SubLayerResult sr = main.dataAccess.getSubLayerByTableName(bindingsOld[0].tableName1, originalAtlas);
								if (sr.resultCode == ResultInfo.RESULT_OK)
								{
									int[] entities = main.dataManager.getEntitiesIdByDataTableId(originalAtlas, table, sr.subLayer.tableName, rowStruct.recordId);
									if (entities != null && entities.Length > 0)
									{
										int entityId = entities[0];
										AbstractEntity entity = main.dataAccess.getEntityById(originalAtlas, sr.subLayer.subLayerId, entityId);
										rowStruct.hasGraphicsEntity = true;
										rowStruct.layerId = sr.subLayer.layerId;
										rowStruct.subLayerId = sr.subLayer.subLayerId;
										rowStruct.id = entityId;

										// Here the source is the original atlas's internal
										// coordinates, used as they are for originalx and
										// originaly and projected into the requested atlas for x,
										// y and the box.
										rowStruct.originalx = entity.x;
										rowStruct.originaly = entity.y;

										rowStruct.x = entity.x;
										rowStruct.y = entity.y;

										//  Projekcija
										CoordTransform.internal2PhiLambdaCoords(ref rowStruct.x, ref rowStruct.y, originalAtlas);

										rowStruct.longitude = rowStruct.x;
										rowStruct.latitude = rowStruct.y;

										CoordTransform.phiLambda2InternalCoords(ref rowStruct.x, ref rowStruct.y, atlas);

										rowStruct.xMin = entity.xMin;
										rowStruct.yMin = entity.yMin;

										CoordTransform.internal2PhiLambdaCoords(ref rowStruct.xMin, ref rowStruct.yMin, originalAtlas);
										CoordTransform.phiLambda2InternalCoords(ref rowStruct.xMin, ref rowStruct.yMin, atlas);

										rowStruct.xMax = entity.xMax;
										rowStruct.yMax = entity.yMax;

										CoordTransform.internal2PhiLambdaCoords(ref rowStruct.xMax, ref rowStruct.yMax, originalAtlas);
										CoordTransform.phiLambda2InternalCoords(ref rowStruct.xMax, ref rowStruct.yMax, atlas);

									}
								}
							}


						}
					}


					//  Ovdje filtriram max jedan po recordId, jer mi se zna dogodit da je ih, npr osam - svako slovo po jedna
					//  Ne zelim nista mutit po fulltextu pa ne gledam je li prave siroke on vraca i dodajem ih.
					bool foundSimilar = false;
					foreach (RowStruct rrr in rowStructList)
					{
						if (rrr.recordId == rowStruct.recordId && rrr.originalAtlasId == rowStruct.originalAtlasId)
						{
							foundSimilar = true;
						}
					}

					if (!foundSimilar)
					{
						rowStructList.Add(rowStruct);
					}
				}

				// recordCount counts all merged, de-duplicated rows for the table, not only this
				// pass's hits.
				RowStruct[] rowStructArray = (RowStruct[])rowStructList.ToArray(typeof(RowStruct));

				rs.recordCount = (uint)rowStructArray.Length;
				rs.rowStructs = rowStructArray;
				resultsetList.Add(rs);
			}
			finally
			{
				dataReader.freeResultSet();
			}

		}
	}
}
