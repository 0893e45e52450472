/*
 * Carries the outcome of a database query: the native result-set pointer, optional field
 * descriptors, the current row pointers, a success flag and error text. ERROR builds a failed
 * instance with a zero result set.
 */
using System;

namespace BrateVan.CWrappers {
	public struct Query {
		public IntPtr resultSet;
		public IntPtr[] actualRow;
		public BrateVan.Structs.MySqlField[] fields;
		public int fieldCount;
		public bool succes;
		public string errorDescription;

		public static Query ERROR(string error) {
			Query query = new Query(IntPtr.Zero);
			query.errorDescription = error;
			query.succes = false;

			return query;
		}

		public Query(IntPtr resultSet) {
			this.resultSet = resultSet;
			this.actualRow = null;
			this.fields = null;
			// -1 marks that no field descriptors were supplied.
			this.fieldCount = -1;
			this.succes = true;
			this.errorDescription = null;
		}

		/// <summary>
		/// fields must not be null, since its Length sets fieldCount.
		/// </summary>
		public Query(IntPtr resultSet, Structs.MySqlField[] fields) {
			this.resultSet = resultSet;
			this.actualRow = null;
			this.fields = fields;
			this.fieldCount = fields.Length;
			this.succes = true;
			this.errorDescription = null;
		}

		public Query(IntPtr resultSet, Structs.MySqlField[] fields, IntPtr[] actualRow) {
			this.resultSet = resultSet;
			this.actualRow = actualRow;
			this.fields = fields;
			this.fieldCount = fields.Length;
			this.succes = true;
			this.errorDescription = null;
		}
	}
}
