/*
 * Answers map search requests for one atlas: whether a point lies in a polygon entity, the nearest
 * records to a point, full-text search, address search and the data record behind a graphics
 * entity. Every answer except the polygon test is built as ResultsetStruct values whose RowStruct
 * rows carry column values, a short description, the record id from the first column and, where
 * requested, the linked graphics entity's box in internal coordinates plus longitude and latitude.
 * Full-text search is split in two: fulltextSearch validates input and drives paging and level
 * bubbling, while the virtual fullTextSearchCore runs one query and merges its rows into a shared
 * list by table name, so subclasses can replace it. Query results are released in finally blocks
 * once their rows have been copied.
 */
using System;
using System.Collections;
using System.Web;
using BrateVan.Utils;
using BrateVan.DataManager;
using BrateVan.Structs;
using BrateVan.CWrappers;
using BrateVan.Public;
using BrateVan.VectorUtils;

namespace BrateVan.WebServicesBase
{
	/// <remarks>
	/// Pretrazivacka
	/// </remarks>
	public class Search
	{
		/// <summary>
		/// Shared access point for data access, the data manager, the finders and the full-text
		/// queries used by every method.
		/// </summary>
		protected MainComponent main;

		public Search(MainComponent main)
		{
			this.main = main;
		}

		/// <summary>
		/// Overload that counts a point on the border as inside.
		/// </summary>
		public WebMethodResult isInsidePolygon(string atlasId, int x, int y, CoordTypeEnum coordType, int sublayerId, int id)
		{
			return isInsidePolygon(atlasId, x, y, coordType, sublayerId, id, true);
		}

		public WebMethodResult isInsidePolygon(string atlasName, int x, int y, CoordTypeEnum coordType, int sublayerId, int id, bool isBorderInside)
		{
			// SCREEN input is refused; PHI_LAMBDA is converted to internal coordinates below, and
			// other types are tested as given.
			if (coordType == CoordTypeEnum.SCREEN)
			{
				return new WebMethodResult(ResultInfo.RESULT_BAD_REQUEST, "You can not use SCREEN coordinates for this method", -1);
			}

			Atlas atlas;
			if (!main.getAtlasById(atlasName, out atlas))
			{
				return new WebMethodResult(ResultInfo.RESULT_BAD_REQUEST, "Specified atlas was not found", -1);
			}

			if (coordType == CoordTypeEnum.PHI_LAMBDA)
			{
				CoordTransform.phiLambda2InternalCoords(ref x, ref y, atlas);
			}

			AbstractEntity entity = main.dataAccess.getEntityById(atlas, sublayerId, id);
			if (entity == null)
			{
				return new WebMethodResult(ResultInfo.RESULT_BAD_REQUEST, "Specified entity was not found", -1);
			}
			if (entity.entityId != AbstractEntity.POLYGON)
			{
				return new WebMethodResult(ResultInfo.RESULT_BAD_REQUEST, "Entity type is not PolygonEntity", -1);
			}

			// Rings are walked in order, and the test depends on each outer ring being followed by
			// its holes: a hit on an outer ring sets inside, a hit on a hole clears it, and
			// reaching the next outer ring while inside returns true at once. Example with rings
			// [outer A, hole H, outer B] and the point in A and H: A sets inside, H clears it, and
			// B alone decides the result.
			PolygonEntity p = (PolygonEntity)entity;
			bool inside = false;
			for (int i = 0; i < p.vectors.Length; i++)
			{
				if (inside && !p.vectors[i].isHole())
				{
					return new WebMethodResult(true);
				}

				if (Geometry2.isPointInPolygon(isBorderInside, new Geometry2.Point(x, y), p.vectors[i].data))
				{
					if (p.vectors[i].isHole()) inside = false;
					else inside = true;
				}
			}

			return new WebMethodResult(inside);
		}


		/// <summary>
		/// Each requested table that is in the atlas's searchable list is queried in turn through a
		/// GeoFinder around the point; names not in that list are skipped without error, and an
		/// exception on any table drops the resultsets already built and returns
		/// RESULT_INTERNAL_ERROR.
		/// </summary>
		public WebMethodResult nearestFromPoint(string atlasName, uint pageSize, uint pageIndex, bool includeCoordinates,
					string[] tableNames, int maxRecordCount, int maxDistance, NearestFromPointStruct nearest)
		{
			Atlas atlas;
			if (tableNames == null || tableNames.Length < 1)
			{
				return new WebMethodResult(ResultInfo.RESULT_BAD_REQUEST, "Not specified table or tables to search.", -1);
			}

			// A maxRecordCount below -1 becomes -1 and a pageSize of 0 becomes 1; any
			// maxRecordCount under 1 is passed on as -1 and turns off the per-page row cap below.
			maxRecordCount = Math.Max(-1, maxRecordCount);
			pageSize = Math.Max(1, pageSize);
			if (!main.getAtlasById(atlasName, out atlas))
			{
				return new WebMethodResult(ResultInfo.RESULT_BAD_REQUEST, "Specified atlas was not found", -1);
			}

			ArrayList resultsetList = new ArrayList();
			int x = nearest.x;
			int y = nearest.y;
			if (nearest.coordType == CoordTypeEnum.PHI_LAMBDA)
			{
				CoordTransform.phiLambda2InternalCoords(ref x, ref y, atlas);
			}

			// Hashtable.Add throws on a repeated name, and this runs outside the try, so such an
			// exception leaves the method instead of becoming an error result.
			TableStruct[] tables = main.dataManager.getTablesToSearch(atlas);
			Hashtable searchTablesHash = new Hashtable();
			foreach (TableStruct table in tables)
			{
				searchTablesHash.Add(table.name, table);
			}

			foreach (string tableName in tableNames)
			{
				if (searchTablesHash.ContainsKey(tableName))
				{
					try
					{
						BrateVan.DataManager.GeoFinder geoFinder = main.getGeoFinder(atlas, tableName, x, y, maxRecordCount, maxDistance);

						geoFinder.setPageSize((int)pageSize);
						geoFinder.setNearestFromPointSearch(x, y, maxRecordCount < 1 ? -1 : maxRecordCount, maxDistance, ReferencePointTypes.REFERENCE_POINT_QUADRANT | ReferencePointTypes.REFERENCE_POINT_CENTER, true);


						Query q = geoFinder.getPage((int)pageIndex);

						try
						{
							if (q.succes)
							{
								Structs.SubLayer sublayer = geoFinder.getSublayer();
								ResultsetStruct rs = new ResultsetStruct();
								rs.atlasName = atlasName;
								rs.columnDescriptions = new string[q.fields.Length];
								rs.columnNames = new string[q.fields.Length];
								for (int i = 0; i < q.fields.Length; i++)
								{
									rs.columnDescriptions[i] = q.fields[i].getName();
									rs.columnNames[i] = q.fields[i].getOriginalName();
								}

								rs.coordType = CoordTypeEnum.INTERNAL;
								rs.pageSize = (uint)geoFinder.getPageSize();
								rs.pageIndex = pageIndex;
								rs.layerId = sublayer.layerId;
								rs.subLayerId = sublayer.subLayerId;
								rs.tableName = tableName;
								rs.tableDescription = main.dataManager.getDescriptionForTable(atlas, tableName);
								rs.optimalMapScale = BrateVan.Public.CoordTransform.getMapScaleFromPixelRatio(atlas, main.dataManager.getOptimalZoomForTable(atlas, tableName));
								rs.hasMoreRecords = geoFinder.hasMoreRecords();

								// The final hasMoreRecords comes from the total count and replaces
								// the finder's own answer: with pageIndex 1, pageSize 10 and 25
								// records in total, 25 > 20 gives true; with 20 in total it gives
								// false.
								if (geoFinder.getTotalRecordCount() > ((pageIndex + 1) * pageSize))
								{
									rs.hasMoreRecords = true;
								}
								else
								{
									rs.hasMoreRecords = false;
								}

								DataReader dataReader = new DataReader(main.dataAccess.mySql, q);
								uint rowCount = 0;
								ArrayList rowStructList = new ArrayList();
								while (dataReader.readNextRow())
								{
									// With a positive maxRecordCount the page stops after that
									// many rows, so recordCount can be below pageSize.
									if (maxRecordCount > 0 && rowCount >= maxRecordCount)
									{
										break;
									}

									RowStruct rowStruct = new RowStruct();
									rowStruct.tableName = rs.tableName;
									rowStruct.columnValues = new object[q.fieldCount];
									string[] columnValues = new string[q.fieldCount];
									for (int i = 0; i < q.fieldCount; i++)
									{
										columnValues[i] = dataReader.getString(i);
										rowStruct.columnValues[i] = dataReader.getObject(i);
									}

									rowStruct.description = main.dataManager.getItemShortDescription(columnValues, rs.columnDescriptions, atlas, rowStruct.tableName);
									rowStruct.originalAtlasId = atlas.atlasId;
									rowStruct.layerId = rs.layerId;
									rowStruct.subLayerId = rs.subLayerId;
									// The first column must hold an integer record id; int.Parse
									// throws otherwise, and the catch turns that into an internal
									// error.
									rowStruct.recordId = int.Parse(rowStruct.columnValues[0].ToString());
									rowStruct.hasGraphicsEntity = false;
									rowStruct.id = -1;
									rowStruct.x = rowStruct.y = rowStruct.xMax = rowStruct.xMin = rowStruct.yMax = rowStruct.yMin = -1;

									if (includeCoordinates)
									{
										// The graphics id is fetched by the row's position within
										// the current page, so rowCount must advance once per row,
										// in step with the reader.
										int entityId = geoFinder.getGraphicsId((int)rowCount);
										AbstractEntity entity = main.dataAccess.getEntityById(atlas, rowStruct.subLayerId, entityId);

										rowStruct.hasGraphicsEntity = true;
										rowStruct.id = entityId;
										// x, y and the box stay in internal coordinates; only
										// longitude and latitude are projected.
										rowStruct.x = entity.x;
										rowStruct.xMin = entity.xMin;
										rowStruct.xMax = entity.xMax;
										rowStruct.y = entity.y;
										rowStruct.yMin = entity.yMin;
										rowStruct.yMax = entity.yMax;
										rowStruct.originalx = rowStruct.x;
										rowStruct.originaly = rowStruct.y;

										int xx = entity.x;
										int yy = entity.y;
										CoordTransform.internal2PhiLambdaCoords(ref xx, ref yy, atlas);
										rowStruct.longitude = xx;
										rowStruct.latitude = yy;
										entity = null;

									}

									rowStructList.Add(rowStruct);
									rowCount++;
								}

								rs.recordCount = rowCount;
								rs.rowStructs = (RowStruct[])rowStructList.ToArray(typeof(RowStruct));

								resultsetList.Add(rs);
							}
							else
							{
								// A failed query is thrown with its description so that, after
								// finally frees the result and disposes the finder, the catch
								// below returns it as RESULT_INTERNAL_ERROR.
								throw new Exception(q.errorDescription);
							}
						}
						finally
						{
							geoFinder.freeResultSet(q);
							geoFinder.dispose();
							geoFinder = null;
						}
					}
					catch (Exception ex)
					{
						return new WebMethodResult(ResultInfo.RESULT_INTERNAL_ERROR, ex.Message, -1);
					}
				}
			}

			return new WebMethodResult((ResultsetStruct[])resultsetList.ToArray(typeof(ResultsetStruct)));
		}

		/// <summary>
		/// An empty table list or empty phrase is refused; the phrase is transformed once by main
		/// and reused for every table. An exception on any table is logged and ends the call with
		/// RESULT_INTERNAL_ERROR, dropping the resultsets gathered so far.
		/// </summary>
		public WebMethodResult fulltextSearch(Atlas atlas, uint pageSize, uint pageIndex, bool includeCoordinates, string[] tableNames, string fulltextQuery, string levelFilter)
		{
			if (tableNames == null || tableNames.Length < 1)
			{
				return new WebMethodResult(ResultInfo.RESULT_BAD_REQUEST, "Not specified table or tables to search.", -1);
			}

			if (fulltextQuery == null || fulltextQuery.Length < 1)
			{
				return new WebMethodResult(ResultInfo.RESULT_BAD_REQUEST, "Fulltext phrase can not be empty", -1);
			}
			ArrayList resultsetList = new ArrayList();
			string fulltextPhrase = main.transformFullTextPhrase(fulltextQuery);

			for (int i = 0; i < tableNames.Length; i++)
			{
				string tableName = tableNames[i];
				try
				{
					// With a level filter the search is retried with levelBubbling 5, 4, 3 and 2,
					// stopping as soon as the merged rows for this table fill a page; each pass
					// asks for pageSize + 1 rows so that an extra row shows more exist. Without a
					// filter a single pass runs with levelBubbling 0.
					if (levelFilter != null && levelFilter != string.Empty)
					{
						int levelBubbling = 5;
						bool found = false;
						while (levelBubbling > 1 && !found)
						{
							//  Puni se niz "resultsetList".
							fullTextSearchCore(ref atlas, pageSize + 1, pageIndex, includeCoordinates, resultsetList, fulltextPhrase, tableName, levelFilter, levelBubbling);

							//  resultsetList je samo jedan tu, uzimam samo onaj na tocki i
							ResultsetStruct[] resPom = (ResultsetStruct[])resultsetList.ToArray(typeof(ResultsetStruct));
							if (resPom[i].rowStructs.Length >= pageSize)
							{
								found = true;
								RowStruct[] rowPom = resPom[i].rowStructs;
								// Example with pageSize 10: 11 merged rows are cut to the first 10
								// with hasMoreRecords true; exactly 10 gives false; fewer than 10
								// also gives false and the next, lower levelBubbling pass adds to
								// the same rows. If all four passes stay short, the table returns
								// whatever was found.
								if (rowPom.Length > pageSize)
								{
									resPom[i].rowStructs = new RowStruct[pageSize];
									for (int j = 0; j < pageSize; j++)
									{
										resPom[i].rowStructs[j] = rowPom[j];
									}

									resPom[i].hasMoreRecords = true;
								}
								else
								{
									resPom[i].hasMoreRecords = false;
								}
							}
							else
							{
								resPom[i].hasMoreRecords = false;
							}

							//  Vracam natrag
							resPom[i].pageSize = pageSize;
							resPom[i].recordCount = (uint)resPom[i].rowStructs.Length;
							resultsetList = new ArrayList(resPom);

							levelBubbling--;
						}
					}
					else
					{
						fullTextSearchCore(ref atlas, pageSize, pageIndex, includeCoordinates, resultsetList, fulltextPhrase, tableName, levelFilter, 0);
					}

				}
				catch (Exception ex)
				{
					Log.writeError(ex);
					return new WebMethodResult(ResultInfo.RESULT_INTERNAL_ERROR, ex.Message, -1);
				}
			}

			return new WebMethodResult((ResultsetStruct[])resultsetList.ToArray(typeof(ResultsetStruct)));
		}

		/// <summary>
		/// Finds the table's sublayer through its first data binding, runs one full-text query and
		/// merges the rows into the resultset for the same table in resultsetList, creating that
		/// resultset on first use.
		/// </summary>
		protected virtual void fullTextSearchCore(ref Atlas atlas, uint pageSize, uint pageIndex, bool includeCoordinates, ArrayList resultsetList, string fulltextPhrase, string table, string levelFilter, int levelBubbling)
		{
			bool hasMoreRecords;
			int layerId = -1;
			int subLayerId = -1;
			string subLayerTable = null;
			bool twoWayBinding = false;
			BrateVan.DataManager.DataBinding[] bindings = main.dataManager.getDataBindingsForTable(atlas, atlas.atlasId, table);

			// twoWayBinding stays false when the table has no binding or its sublayer lookup
			// fails; rows then keep layer and sublayer -1 and never get coordinates.
			if (bindings != null && bindings.Length > 0)
			{
				SubLayerResult sr = main.dataAccess.getSubLayerByTableName(bindings[0].tableName1, atlas);
				if (sr.resultCode == ResultInfo.RESULT_OK)
				{
					layerId = sr.subLayer.layerId;
					subLayerId = sr.subLayer.subLayerId;
					subLayerTable = sr.subLayer.tableName;
					twoWayBinding = true;
				}
			}

			DataManager.DataReader dataReader = main.fulltextSearch(atlas, table, fulltextPhrase, pageSize, pageIndex, out hasMoreRecords, levelFilter, levelBubbling);

			try
			{
				ResultsetStruct rs = new ResultsetStruct();
				ResultsetStruct[] rsArray = (ResultsetStruct[])resultsetList.ToArray(typeof(ResultsetStruct));
				int foundRsId = -1;

				for (int i = 0; i < rsArray.Length; i++)
				{
					if (table == rsArray[i].tableName)
					{
						foundRsId = i;
					}
				}

				ArrayList rowStructList = new ArrayList();
				// On a later pass for the same table the existing rows are kept for de-duplication
				// and the old entry is removed, so the merged resultset goes back at the end of
				// the list; its header, including hasMoreRecords and pageSize, stays as first
				// built.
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
					RowStruct r = new RowStruct();
					r.tableName = rs.tableName;
					r.originalAtlasId = atlas.atlasId;
					r.columnValues = new object[rs.columnNames.Length];
					string[] columnValues = new string[rs.columnNames.Length];
					for (int i = 0; i < r.columnValues.Length; i++)
					{
						columnValues[i] = dataReader.getString(i);
						r.columnValues[i] = dataReader.getObject(i);
					}

					r.description = main.dataManager.getItemShortDescription(columnValues, rs.columnDescriptions, atlas, r.tableName);
					r.layerId = rs.layerId;
					r.subLayerId = rs.subLayerId;
					r.recordId = int.Parse(r.columnValues[0].ToString());
					r.hasGraphicsEntity = false;
					r.id = -1;
					r.x = r.y = r.xMax = r.xMin = r.yMax = r.yMin = -1;

					if (includeCoordinates)
					{
						if (twoWayBinding)
						{
							// When a record links to several entities only the first one is used.
							int[] entities = main.dataManager.getEntitiesIdByDataTableId(atlas, table, subLayerTable, r.recordId);
							if (entities != null && entities.Length > 0)
							{
								int entityId = entities[0];
								AbstractEntity entity = main.dataAccess.getEntityById(atlas, r.subLayerId, entityId);
								r.hasGraphicsEntity = true;
								r.id = entityId;
								r.x = entity.x;
								r.xMin = entity.xMin;
								r.xMax = entity.xMax;
								r.y = entity.y;
								r.yMin = entity.yMin;
								r.yMax = entity.yMax;
								r.originalx = r.x;
								r.originaly = r.y;

								int x = entity.x;
								int y = entity.y;
								CoordTransform.internal2PhiLambdaCoords(ref x, ref y, atlas);
								r.longitude = x;
								r.latitude = y;
								entity = null;
							}
						}
					}

					//  Ovdje filtriram max jedan po recordId, jer mi se zna dogodit da je ih, npr osam - svako slovo po jedna
					//  Ne zelim nista mutit po fulltextu pa ne gledam je li prave siroke on vraca i dodajem ih.
					bool foundSimilar = false;
					// Each new row is compared on record id and atlas id against every row already
					// kept, including rows from earlier passes, and the first one kept wins.
					foreach (RowStruct rrr in rowStructList)
					{
						if (rrr.recordId == r.recordId && rrr.originalAtlasId == r.originalAtlasId)
						{
							foundSimilar = true;
						}
					}

					if (!foundSimilar)
					{
						rowStructList.Add(r);
					}
				}

				RowStruct[] rowStructArray = (RowStruct[])rowStructList.ToArray(typeof(RowStruct));

				// recordCount counts all merged rows for the table, not only this pass's hits.
				rs.recordCount = (uint)rowStructArray.Length;
				rs.rowStructs = rowStructArray;
				resultsetList.Add(rs);
			}
			finally
			{
				dataReader.freeResultSet();
			}
		}

		/// <summary>
		/// Vraca delimitirane rezultate
		/// </summary>
		public WebMethodResult addressSearch(Atlas atlas, uint pageSize, uint pageIndex, bool includeCoordinates,
					int number1, int number2, char entrance, string street, string urbanNeighbourhood, string partOfTown,
					string town, string postCode, string primaryLocation, string secondaryLocation,
					ResultAddressPartEnum resultAddressPart, AddressSearchPrecisionEnum precision)
		{
			// Builds an AddressFinder for the atlas, applies the address parts, reads one page and
			// attaches graphics through the result table's first data binding; a rejected search
			// returns its own result code, and a failed page query returns RESULT_INTERNAL_ERROR
			// with the query's description.
			AddressFinder addressFinder = new AddressFinder(this.main.dataAccess, atlas);
			addressFinder.setPageSize(pageSize);
			ResultInfo t = addressFinder.setAddressSearch(number1, number2, entrance, street, urbanNeighbourhood, partOfTown, town, postCode, primaryLocation, secondaryLocation, resultAddressPart, precision);

			if (t.resultCode != ResultInfo.RESULT_OK)
			{
				return new WebMethodResult(t.resultCode, t.errorDescription, -1);
			}

			Query q = addressFinder.getPage((int)pageIndex);
			if (!q.succes)
			{
				return new WebMethodResult(ResultInfo.RESULT_INTERNAL_ERROR, q.errorDescription, -1);
			}

			ResultsetStruct resultsetStruct = new ResultsetStruct();
			try
			{
				DataReader dataReader = new DataReader(this.main.dataAccess.mySql, q);
				resultsetStruct.columnNames = dataReader.getColumnsName();
				resultsetStruct.columnDescriptions = dataReader.getColumnsDescription();
				resultsetStruct.atlasName = atlas.atlasId;
				resultsetStruct.coordType = CoordTypeEnum.INTERNAL;
				resultsetStruct.pageIndex = pageIndex;
				// The page size is read back from the finder rather than taken from the argument.
				resultsetStruct.pageSize = (uint)addressFinder.getPageSize();
				resultsetStruct.tableName = addressFinder.getResultTableName();
				resultsetStruct.tableDescription = this.main.dataManager.getDescriptionForTable(atlas, resultsetStruct.tableName);
				resultsetStruct.optimalMapScale = BrateVan.Public.CoordTransform.getMapScaleFromPixelRatio(atlas, main.dataManager.getOptimalZoomForTable(atlas, resultsetStruct.tableName));
				resultsetStruct.layerId = -1;
				resultsetStruct.subLayerId = -1;
				string subLayerTableName = null;
				BrateVan.DataManager.DataBinding[] bindings = this.main.dataManager.getDataBindingsForTable(atlas, atlas.atlasId, resultsetStruct.tableName);
				// subLayerTableName is taken from the binding whether or not the sublayer lookup
				// succeeds, and it alone decides below whether coordinates are looked up; layer
				// and sublayer stay -1 without a successful lookup.
				if (bindings != null && bindings.Length > 0)
				{
					subLayerTableName = bindings[0].tableName1;
					SubLayerResult sr = this.main.dataAccess.getSubLayerByTableName(subLayerTableName, atlas);
					if (sr.resultCode == ResultInfo.RESULT_OK)
					{
						resultsetStruct.subLayerId = sr.subLayer.subLayerId;
						resultsetStruct.layerId = sr.subLayer.layerId;
					}
				}

				resultsetStruct.hasMoreRecords = addressFinder.hasMoreRecords();
				ArrayList rowStructList = new ArrayList();
				uint rowCount = 0;
				while (dataReader.readNextRow())
				{
					// Example with pageSize 10: if the reader yields 11 rows, 10 are kept and the
					// 11th sets hasMoreRecords true and stops reading; with 10 or fewer rows
					// hasMoreRecords keeps the finder's value.
					if (rowCount >= resultsetStruct.pageSize)
					{
						resultsetStruct.hasMoreRecords = true;
						break;
					}

					rowCount++;
					RowStruct rowStruct = new RowStruct();
					rowStruct.tableName = resultsetStruct.tableName;
					rowStruct.columnValues = new object[resultsetStruct.columnNames.Length];
					string[] columnValues = new string[resultsetStruct.columnNames.Length];
					for (int i = 0; i < rowStruct.columnValues.Length; i++)
					{
						columnValues[i] = dataReader.getString(i);
						rowStruct.columnValues[i] = dataReader.getObject(i);
					}
					rowStruct.description = this.main.dataManager.getItemShortDescription(columnValues, resultsetStruct.columnDescriptions, atlas, rowStruct.tableName);
					rowStruct.originalAtlasId = atlas.atlasId;
					rowStruct.layerId = resultsetStruct.layerId;
					rowStruct.subLayerId = resultsetStruct.subLayerId;
					rowStruct.recordId = int.Parse(rowStruct.columnValues[0].ToString());
					rowStruct.hasGraphicsEntity = false;
					rowStruct.id = -1;
					rowStruct.x = rowStruct.y = rowStruct.xMax = rowStruct.xMin = rowStruct.yMax = rowStruct.yMin = -1;

					if (includeCoordinates)
					{
						if (subLayerTableName != null)
						{
							int[] entities = this.main.dataManager.getEntitiesIdByDataTableId(atlas, resultsetStruct.tableName, subLayerTableName, rowStruct.recordId);
							if (entities != null && entities.Length > 0)
							{
								int entityId = entities[0];
								AbstractEntity entity = this.main.dataAccess.getEntityById(atlas, rowStruct.subLayerId, entityId);
								rowStruct.hasGraphicsEntity = true;
								rowStruct.id = entityId;
								rowStruct.x = entity.x;
								rowStruct.xMin = entity.xMin;
								rowStruct.xMax = entity.xMax;
								rowStruct.y = entity.y;
								rowStruct.yMin = entity.yMin;
								rowStruct.yMax = entity.yMax;
								rowStruct.originalx = rowStruct.x;
								rowStruct.originaly = rowStruct.y;

								int x = entity.x;
								int y = entity.y;
								CoordTransform.internal2PhiLambdaCoords(ref x, ref y, atlas);
								rowStruct.longitude = x;
								rowStruct.latitude = y;
								entity = null;
							}
						}
					}
					rowStructList.Add(rowStruct);
				}

				resultsetStruct.recordCount = rowCount;
				resultsetStruct.rowStructs = (RowStruct[])rowStructList.ToArray(typeof(RowStruct));
				rowStructList = null;
			}
			finally
			{
				addressFinder.freeResultSet(q);
			}

			// The warning from setAddressSearch travels with the result.
			return new WebMethodResult(resultsetStruct, -1, t.warning);
		}

		/// <summary>
		/// The sublayer must exist and belong to layerId; main then looks up the data record linked
		/// to the entity, and only its first row is returned, as a one-row page marked
		/// hasGraphicsEntity with the given entity id.
		/// </summary>
		public WebMethodResult getDataForGraphicsEntity(Atlas atlas, int layerId, int sublayerId, int id)
		{
			ResultsetStruct resultsetStruct = new ResultsetStruct();

			SubLayerResult sl = main.dataAccess.getSubLayerById(sublayerId, atlas);
			if (sl.resultCode != ResultInfo.RESULT_OK || sl.subLayer.layerId != layerId)
			{
				return new WebMethodResult(ResultInfo.RESULT_BAD_REQUEST, "Sublayer not found", -1);
			}

			if (layerId != sl.subLayer.layerId)
			{
				return new WebMethodResult(ResultInfo.RESULT_BAD_REQUEST, "Sublayer is not in this layer", -1);
			}

			ColumnStruct[] tableColumns;
			string tableDescription;
			string tableName;
			DataManager.DataReader rs = main.getDataRecordFromEntity(atlas, sublayerId, id, out tableColumns, out tableName, out tableDescription);

			if (rs == null)
			{
				return new WebMethodResult(ResultInfo.RESULT_BAD_REQUEST, "No data table for this graphics entity", -1);
			}

			try
			{
				resultsetStruct.layerId = layerId;
				resultsetStruct.tableName = tableName;
				resultsetStruct.tableDescription = tableDescription;
				resultsetStruct.atlasName = atlas.atlasId;

				resultsetStruct.columnNames = rs.getColumnsName();
				resultsetStruct.columnDescriptions = rs.getColumnsDescription();
				resultsetStruct.coordType = CoordTypeEnum.INTERNAL;
				resultsetStruct.hasMoreRecords = false;
				resultsetStruct.pageIndex = 0;
				resultsetStruct.pageSize = 1;
				resultsetStruct.subLayerId = sublayerId;

				if (rs.readNextRow())
				{
					resultsetStruct.recordCount = 1;
					resultsetStruct.rowStructs = new RowStruct[1];
					RowStruct rowStruct = new RowStruct();
					rowStruct.hasGraphicsEntity = true;
					rowStruct.id = id;
					rowStruct.layerId = resultsetStruct.layerId;
					rowStruct.subLayerId = resultsetStruct.subLayerId;
					rowStruct.tableName = resultsetStruct.tableName;
					rowStruct.columnValues = new object[resultsetStruct.columnNames.Length];
					string[] columnValues = new string[resultsetStruct.columnNames.Length];
					for (int i = 0; i < rowStruct.columnValues.Length; i++)
					{
						columnValues[i] = rs.getString(i);
						rowStruct.columnValues[i] = rs.getObject(i);
					}
					// Unlike the other searches, the record id is read with getInt instead of
					// being parsed from the object value.
					rowStruct.recordId = rs.getInt(0);
					rowStruct.description = main.dataManager.getItemShortDescription(columnValues, resultsetStruct.columnDescriptions, atlas, rowStruct.tableName);
					resultsetStruct.rowStructs[0] = rowStruct;
				}
				else
				{
					// When the entity has no data row, an empty page with recordCount 0 is
					// returned as a success.
					resultsetStruct.recordCount = 0;
					resultsetStruct.rowStructs = new RowStruct[0];
				}

			}
			finally
			{
				rs.freeResultSet();
				rs = null;
			}

			return new WebMethodResult(resultsetStruct);
		}
	}
}
