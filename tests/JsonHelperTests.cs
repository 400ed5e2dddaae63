using System.Collections.Generic;
using System.Text;

using JsonWrapper;
using Stubs;
using Xunit;

namespace JsonWrapper.Tests
{
	public class JsonHelperTests
	{
		private const string _success = "File is successfully imported!";

		private static JsonHelper Connect(SqlServerStandIn server)
		{
			// Port 0 lets the system pick a free port, and Start reports the one chosen, so no
			// fixed port has to be free.
			return new JsonHelper($"Server=127.0.0.1,{server.Start()};Database=Shop;User ID=sa;Password=secret;Encrypt=false");
		}

		private static SqlServerStandIn ImportAnswer(int returnCode, string errorMessage)
		{
			// These column names and the int return code match what
			// SQLDatabaseWrapper.ExecuteQueryImport reads from the first row.
			return new SqlServerStandIn(0, new List<KeyValuePair<string, object>>
			{
				new KeyValuePair<string, object>("return code", returnCode),
				new KeyValuePair<string, object>("error message", errorMessage)
			});
		}

		[Fact]
		public void ExportReturnsTheAnsweredBytesForTheGivenTables()
		{
			byte[] answer = Encoding.Unicode.GetBytes("[exported_tables]:dbo.Orders,[end][{\"sql_platform\":\"SQL Server\"}]");
			SqlServerStandIn server = new SqlServerStandIn(0, new List<KeyValuePair<string, object>> { new KeyValuePair<string, object>("", answer) });

			Assert.Equal(answer, Connect(server).GetJsonFileByte("include", "dbo.Orders,dbo.O'Brien"));

			string script = Assert.Single(server.Scripts);
			Assert.Contains("@action NVARCHAR(8) = 'include'", script);
			Assert.Contains("@tables NVARCHAR(MAX) = 'dbo.Orders,dbo.O''Brien'", script);
		}

		[Fact]
		public void ImportReturnsSuccessOrTheServersErrorMessage()
		{
			SqlServerStandIn imported = ImportAnswer(0, "");
			Assert.Equal(_success, Connect(imported).ImportJsonFile("{\"name\":\"O'Brien\"}", "Shop", "Y", "N", "dbo.Orders"));
			string script = Assert.Single(imported.Scripts);
			Assert.Contains("CAST(N'{\"name\":\"O''Brien\"}' AS NVARCHAR(MAX))", script);
			Assert.Contains("@db_name AS NVARCHAR(256) = 'Shop'", script);
			Assert.Contains("@DatabaseNameOverrideOption NVARCHAR(1) = N'Y'", script);
			Assert.Contains("@IgnoreMissingDestinationTables NVARCHAR(1) = N'N'", script);
			Assert.Contains("@tables NVARCHAR(MAX) = N'dbo.Orders'", script);

			SqlServerStandIn refused = ImportAnswer(1, "Destination Table Not Found: 'dbo.Orders'");
			JsonHelper jsonHelper = Connect(refused);
			// Empty JSON is expected to report success without sending any script, even though
			// this server would refuse.
			Assert.Equal(_success, jsonHelper.ImportJsonFile("", "Shop"));
			Assert.Empty(refused.Scripts);
			// A refusal is expected to come back as the server's error message rather than as a
			// thrown exception.
			Assert.Equal("Destination Table Not Found: 'dbo.Orders'", jsonHelper.ImportJsonFile("{}", "Shop", "Y", "N", "dbo.Orders"));
		}
	}
}
