/*
 * Builds OSR spatial references from WKT files or PROJ.4 strings and wraps a coordinate
 * transformation between them, scaling every transformed X and Y by a fixed ratio.
 * CreateSuitableTransformation is the usual entry point: it resolves the source and destination
 * references and passes both to the constructor, which takes ownership of them until Dispose
 * releases everything.
 */
using System;
using System.IO;
using OSGeo.OSR;

namespace BrateVan.CWrappers {
	public class CoordinateTransform : IDisposable {
		private double realRatio;
		private SpatialReference source = null;
		private SpatialReference destination = null;
		private OSGeo.OSR.CoordinateTransformation transformation = null;

		public CoordinateTransform(SpatialReference source, SpatialReference destination, double realRatio) {
			this.realRatio = realRatio;
			this.source = source;
			this.destination = destination;
			this.transformation = new OSGeo.OSR.CoordinateTransformation(source, destination);
		}

		/// <summary>
		/// Transforms one point in place. Z goes in as 0 and the native call fills the
		/// three-element buffer; only X and Y are kept, each multiplied by realRatio. For example,
		/// a transformed (10, 20) with realRatio 2 comes back as (20, 40).
		/// </summary>
		public void TransformPoint(ref double coordX, ref double coordY) {
			double[] points = new double[3];
			
			transformation.TransformPoint(points, coordX, coordY, 0);

			coordX = realRatio * points[0];
			coordY = realRatio * points[1];
		}

		/// <summary>
		/// Disposes the transformation and both spatial references, so the references handed to the
		/// constructor belong to this instance and the caller must not dispose or reuse them
		/// afterwards.
		/// </summary>
		public void Dispose() {
			if(this.transformation != null)
				this.transformation.Dispose();
			if(this.source != null)
				this.source.Dispose();
			if(this.destination != null)
				this.destination.Dispose();
		}

	//load srs from a file given in WKT format
		public static SpatialReference LoadSpatialReferenceFromFile(string fullPath) {
			// A missing file is caught here, so the error is a FileNotFoundException naming the
			// path rather than a failure inside the native import.
			if(!File.Exists(fullPath))
				throw new FileNotFoundException("The file has not been found.", fullPath);

			string wktVersion = File.ReadAllText(fullPath); 

			return CreateSpatialReferenceFromWkt(wktVersion);
		}

	//prepare the parameters in wkt format
		public static SpatialReference CreateSpatialReferenceFromWkt(string wktProjection) {
			// Starts from an empty reference, and the import then fills it from the WKT text.
			SpatialReference projection = new SpatialReference(string.Empty);
			projection.ImportFromWkt(ref wktProjection);
			return projection;
		}

		public static SpatialReference CreateSpatialReferenceFromProj4(string proj4Projection) {
			SpatialReference projection = new SpatialReference(string.Empty);
			projection.ImportFromProj4(proj4Projection);
			return projection;
		}

		public static CoordinateTransform CreateSuitableTransformation(string destinationProjectionProj4, string sourceProjectionFile, double realRatio) {
			SpatialReference source = null;

			// A null or empty file path makes the source fall back to WGS84 longitude/latitude.
			if(!string.IsNullOrEmpty(sourceProjectionFile))
				source = LoadSpatialReferenceFromFile(sourceProjectionFile);
			else
				source = CreateSpatialReferenceFromProj4("+proj=longlat +ellps=WGS84 +datum=WGS84 +no_defs");

			SpatialReference destination = CreateSpatialReferenceFromProj4(destinationProjectionProj4);


			return new CoordinateTransform(source, destination, realRatio);
		}
	}
}
