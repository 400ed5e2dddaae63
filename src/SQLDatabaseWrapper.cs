/*
 * Runs SQL text through a new connection per call, which SqlDataAdapter.Fill opens and closes
 * itself, and returns every result set as a table of one DataSet.
 */
using System;
using System.Data;

using Microsoft.Data.SqlClient;

namespace DatabaseWrapper
{
	public class SQLDatabaseWrapper
	{
		private string _connectionString = string.Empty;
		public SQLDatabaseWrapper(string connectionString)
		{
			_connectionString = connectionString;
		}

		public DataSet ExecuteQuery(string query)
		{
			DataSet dataSet = new DataSet();
			using (SqlConnection connection = new SqlConnection(_connectionString))
			using (SqlDataAdapter adapter = new SqlDataAdapter(query, connection))
			{
				adapter.Fill(dataSet);
			}
			return dataSet;
		}

		public void ExecuteQueryImport(string query)
		{
			DataRow result = ExecuteQuery(query).Tables[0].Rows[0];
			// Only the first row of the first result counts, and its return code must be an int;
			// any non-zero value throws with that row's error message.
			if ((int)result["return code"] != 0)
			{
				throw new Exception(result["error message"] as string);
			}
		}
	}
}
