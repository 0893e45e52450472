/*
 * Exception that carries a MySQL error code together with the database name and query text
 * involved. The message goes to the base Exception, and all three extra values can be changed
 * after construction.
 */
using System;

namespace BrateVan.CWrappers.MySql
{
	public class MySqlException : Exception
	{
		private uint errorCode;
		private string database;
		private string query;
		public uint ErrorCode
		{
			get
			{
				return errorCode;
			}
			set
			{
				errorCode = value;
			}
		}
		public string Database
		{
			get
			{
				return database;
			}
			set
			{
				database = value;
			}
		}
		public string Query
		{
			get
			{
				return query;
			}
			set
			{
				query = value;
			}
		}

		public MySqlException(uint errorCode, string database, string query, string message) : base (message)
		{
			this.errorCode = errorCode;
			this.database = database;
			this.query = query;
		}
	}
}
