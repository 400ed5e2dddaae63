/*
 * Exports the user tables of a SQL Server database into one JSON document and imports such a
 * document back, each by sending a single T-SQL batch built in C# through SQLDatabaseWrapper on
 * the stored connection string. Export walks the selected base tables and captures each table's
 * column metadata and rows as JSON strings in a temp table. It then serializes that temp table and
 * wraps it with server details. Import parses that wrapper, checks platform, version, database
 * name and table lists, and truncates and refills each destination table inside one transaction.
 * String arguments reach the batches only as quoted literals passed through EscapeSqlLiteral.
 */
using System;
using System.Linq;
using System.IO;
using System.Data;

using DatabaseWrapper;

namespace JsonWrapper
{
	/// <summary>
	/// Holds nothing but a connection string, and each public method builds its own wrapper from
	/// it, so calls share no other state.
	/// </summary>
	public class JsonHelper
	{
		/// <summary>
		/// Set by the constructor and handed to every SQLDatabaseWrapper the methods create.
		/// </summary>
		private string _connectionString = string.Empty;
		/// <summary>
		/// Stores the string as given; nothing is checked or opened until a method runs.
		/// </summary>
		public JsonHelper(string connectionString)
		{
			_connectionString = connectionString;
		}

		/// <summary>
		/// Doubles each single quote so the value can sit between single quotes in the batch, e.g.
		/// O'Brien becomes O''Brien. A null value stays null, and string interpolation renders null
		/// as nothing, so the literal becomes ''.
		/// </summary>
		private static string EscapeSqlLiteral(string value)
		{
			return value?.Replace("'", "''");
		}

		/// <summary>
		/// Tables is a comma-separated list: blank entries are dropped and an unqualified name gets
		/// the dbo schema, so "Orders,sales.Items" becomes dbo.Orders and sales.Items. With a
		/// non-empty list, 'include' keeps only the listed tables, 'exclude' drops them, and any
		/// other action, such as the default 'all', keeps every table. A listed name that is not an
		/// exportable base table raises a severity 16 error and the batch stops. An empty list
		/// exports every table whatever the action.
		/// </summary>
		public Byte[] GetJsonFileByte(string action = "all", string tables = "")
		{
			// Each call builds its own wrapper from the stored connection string.
			SQLDatabaseWrapper db = new SQLDatabaseWrapper(_connectionString);
			// The batch gathers base tables from INFORMATION_SCHEMA, leaving out
			// [jtts].[json_repository] and any graph node or edge table found in sys.tables, then
			// filters them by the list. A static cursor visits each remaining table. Running
			// sys.dm_exec_describe_first_result_set on SELECT * gives its column metadata, and
			// SELECT * FOR JSON AUTO gives its rows, each captured as NVARCHAR(MAX) through an
			// sp_executesql output parameter. Both strings land in #export_table, where result_set
			// may be NULL because FOR JSON over no rows returns NULL.
			var query = $@"DECLARE
	@action NVARCHAR(8) = '{EscapeSqlLiteral(action)}'
	, @tables NVARCHAR(MAX) = '{EscapeSqlLiteral(tables)}'
;DECLARE @include_tables AS TABLE([TABLE_SCHEMA] NVARCHAR(255), [TABLE_NAME] NVARCHAR(255));
DECLARE @table_list AS TABLE([TABLE] NVARCHAR(255));
DECLARE @table_not_found AS TABLE([TABLE] NVARCHAR(255));
DECLARE @table_not_found_count AS INT, @table_not_found_item AS NVARCHAR(255)
INSERT @include_tables SELECT [TABLE_SCHEMA], [TABLE_NAME] FROM INFORMATION_SCHEMA.TABLES WHERE [TABLE_TYPE] = 'BASE TABLE' AND '[' + [TABLE_SCHEMA] + '].[' + [TABLE_NAME] + ']' <> '[jtts].[json_repository]';

WITH [graph_tables] AS (SELECT SCHEMA_NAME([schema_id]) AS [TABLE_SCHEMA]
  , [name] AS [TABLE_NAME]
   FROM sys.tables st
   WHERE  ( st.is_edge = 1 OR st.is_node = 1 )
   )
DELETE @include_tables
FROM @include_tables i
JOIN [graph_tables] g ON g.[TABLE_SCHEMA] = i.[TABLE_SCHEMA] AND g.[TABLE_NAME] = i.[TABLE_NAME];

IF NOT RTRIM(ISNULL(@tables, '')) = ''
BEGIN
	INSERT @table_list
	SELECT value
	FROM STRING_SPLIT(@tables, ',')
	WHERE RTRIM(value) <> ''

	UPDATE @table_list SET [TABLE] = 'dbo.' + [TABLE] WHERE CHARINDEX('.', [TABLE]) = 0

	INSERT @table_not_found
	SELECT tl.[TABLE] 
	FROM @table_list tl
	LEFT JOIN @include_tables pt ON pt.[TABLE_SCHEMA] + '.' + pt.[TABLE_NAME] = tl.[TABLE]
	WHERE pt.[TABLE_NAME] IS NULL

	SELECT @table_not_found_count = COUNT(*) FROM @table_not_found
	IF @table_not_found_count != 0
	BEGIN
		SELECT TOP 1 @table_not_found_item = [TABLE] FROM @table_not_found
		RAISERROR(N'Table Not Found: ''%s''', 16, 1, @table_not_found_item);
		RETURN
	END

	IF @action = 'include'
		DELETE @include_tables
		FROM @include_tables pt
		LEFT JOIN @table_list tl ON tl.[TABLE] = pt.[TABLE_SCHEMA] + '.' + pt.[TABLE_NAME]
		WHERE tl.[TABLE] IS NULL

	IF @action = 'exclude'
		DELETE @include_tables
		FROM @include_tables pt
		JOIN @table_list tl ON tl.[TABLE] = pt.[TABLE_SCHEMA] + '.' + pt.[TABLE_NAME]
END
DECLARE
	@ParmDefinition NVARCHAR(4000)
	, @ReturnCode INT
	, @ResultSet NVARCHAR(MAX)
	, @SchemaResultSetSelect NVARCHAR(4000)
	, @SchemaResultSet NVARCHAR(MAX)
	, @SQLString NVARCHAR(4000)
	, @RowCountSelect NVARCHAR(4000)
	, @Json NVARCHAR(MAX)
	, @FileName NVARCHAR(255)
;
DECLARE 
	@SchemaName NVARCHAR(255)
	, @TableName NVARCHAR(255)
	, @sql NVARCHAR(4000)
	, @xml XML
	, @BegTime DATETIME, @EndTime DATETIME;

SET @BegTime = GETDATE();

CREATE TABLE #export_table
(
	[schema_name] [nvarchar](255) NOT NULL,
	[table_name] [nvarchar](255) NOT NULL,
	[schema_result_set] [nvarchar](max) NOT NULL,
	[result_set] [nvarchar](max) NULL,
) ON [PRIMARY] TEXTIMAGE_ON [PRIMARY]


DECLARE MY_CURSOR
CURSOR LOCAL STATIC READ_ONLY FORWARD_ONLY
FOR
SELECT [TABLE_SCHEMA], [TABLE_NAME] FROM @include_tables
OPEN MY_CURSOR
FETCH NEXT FROM MY_CURSOR INTO @SchemaName, @TableName
WHILE @@FETCH_STATUS = 0
BEGIN
	SET @SQLString = 'SELECT * FROM [' + @SchemaName + '].[' + @TableName + ']';
	
	SET @SchemaResultSetSelect = 'SELECT is_hidden, column_ordinal, [name], is_nullable, system_type_id, system_type_name, max_length, [precision], scale, is_identity_column, is_computed_column
FROM sys.dm_exec_describe_first_result_set (
	''' + @SQLString + ''', N'''', 0
) '
	SET @SchemaResultSetSelect = N'SET @Result_Set_OUT = ( ' + @SchemaResultSetSelect + ' FOR JSON AUTO )';


	SET @SQLString = N'SET @Result_Set_OUT = ( ' + @SQLString + ' FOR JSON AUTO )';
	SET @ParmDefinition = N'@Result_Set_OUT NVARCHAR(MAX) OUTPUT'
	
	BEGIN TRY
		EXECUTE  @ReturnCode = sp_executesql
			@SchemaResultSetSelect 
			, @ParmDefinition 
			, @Result_Set_OUT = @SchemaResultSet OUTPUT;
	END TRY
	BEGIN CATCH
		THROW;
	END CATCH

	BEGIN TRY
		EXECUTE  @ReturnCode = sp_executesql
			@SQLString 
			, @ParmDefinition 
			, @Result_Set_OUT = @ResultSet OUTPUT;
	END TRY
	BEGIN CATCH
		THROW;
	END CATCH

	BEGIN TRY
		INSERT #export_table
		SELECT @SchemaName AS [schema_name], @TableName AS [table_name], @SchemaResultSet AS [schema_result_set], @ResultSet AS [result_set];
	END TRY
	BEGIN CATCH
		THROW;
	END CATCH

FETCH NEXT FROM MY_CURSOR INTO @SchemaName, @TableName
END
CLOSE MY_CURSOR
DEALLOCATE MY_CURSOR

SET @SQLString = 'SELECT * FROM #export_table';

SET @SchemaResultSetSelect = 'SELECT is_hidden, column_ordinal, [name], is_nullable, system_type_id, system_type_name, max_length, [precision], scale, is_identity_column, is_computed_column
FROM tempdb.sys.dm_exec_describe_first_result_set (
	''' + @SQLString + ''', N'''', 0
) '
SET @SchemaResultSetSelect = N'SET @Result_Set_OUT = ( ' + @SchemaResultSetSelect + ' FOR JSON AUTO )';

SET @SQLString = N'SET @Result_Set_OUT = ( ' + @SQLString + ' FOR JSON AUTO )';
SET @ParmDefinition = N'@Result_Set_OUT NVARCHAR(MAX) OUTPUT'

BEGIN TRY
	EXECUTE  @ReturnCode = sp_executesql
		@SchemaResultSetSelect 
		, @ParmDefinition 
		, @Result_Set_OUT = @SchemaResultSet OUTPUT;
END TRY
BEGIN CATCH
	THROW;
END CATCH

BEGIN TRY
	EXECUTE  @ReturnCode = sp_executesql
		@SQLString 
		, @ParmDefinition 
		, @Result_Set_OUT = @ResultSet OUTPUT;
END TRY
BEGIN CATCH
	THROW;
END CATCH


SET @EndTime = GETDATE();

SET @Json = (SELECT
@@SERVERNAME AS [server_name]
, DB_NAME() AS [database_name]
, N'SQL Server' AS [sql_platform]
, CAST(SERVERPROPERTY('ProductVersion') AS NVARCHAR(64)) AS [product_version]
, @BegTime AS [start_time]
, @EndTime AS [end_time]
, @SchemaResultSet AS [combined_select_schema]
, @ResultSet AS [combined_result_set]
FOR JSON PATH, INCLUDE_NULL_VALUES);

DROP TABLE #export_table;

SELECT CAST(('[exported_tables]:' + @tables  + ',[end]' + @Json) AS VARBINARY(MAX));
";
			// #export_table itself is then described through tempdb's copy of the describe
			// function and serialized with FOR JSON AUTO, so each table's metadata and rows end up
			// as nested JSON strings. That output goes into a one-element FOR JSON PATH array with
			// server, database, platform, version and start and end times. It is prefixed with an
			// exported_tables marker holding the requested list and cast to VARBINARY(MAX), which
			// yields the UTF-16 bytes of the NVARCHAR text.
			DataSet dsJson = db.ExecuteQuery(query);

			// Reads the first column of the first row of the first table; the as cast gives null
			// instead of throwing if that cell is not a byte array.
			return dsJson.Tables[0].Rows[0][0] as Byte[];
		}

		/// <summary>
		/// dbName replaces the file's database_name before the name check, and
		/// overrideDestinationTables must be 'Y' to accept a name that differs from the connected
		/// database. With igoreMissingTables set to anything but 'N', tables in the file that are
		/// absent here are skipped. Each flag is held in an NVARCHAR(1), so only its first
		/// character counts: "Yes" acts as 'Y'.
		/// </summary>
		public string ImportJsonFile(string file, string dbName,  string overrideDestinationTables = "N", string igoreMissingTables = "N", string tables = "")
		{
			// Returned unchanged when the file is blank or when the batch runs without an
			// exception.
			String messages = "File is successfully imported!";

			// A null, empty or whitespace file never touches the database and still reports
			// success.
			if (String.IsNullOrWhiteSpace(file))
			{
				return messages;
			}
			else
			{
				SQLDatabaseWrapper db = new SQLDatabaseWrapper(_connectionString);
				// The batch checks the connected server's version and lists destination base
				// tables. A tables list, split and given the dbo schema as in export, cuts that
				// list to the named tables. The batch then parses the file with OPENJSON and
				// rejects a platform other than SQL Server, an older source version, a null
				// combined_result_set, or a database name mismatch without override. Each refusal
				// ends the batch with a row of return code 1 and a message instead of raising an
				// error.
				try
				{
					// Once #import_table is filled, a given tables list must be fully present in
					// the file; without a list, every file table must exist here unless missing
					// tables are ignored. Only file tables matching the destination list are
					// loaded. Each non-computed column needs a name of at most 128 characters and
					// a type name made only of letters, digits and _ . ( ) , whose bracketed part
					// is digits and commas or max. For 'decimal(18,2)' the bracket sits at 8 of 13
					// characters, so SUBSTRING takes 4 characters from 9, '18,2', which passes.
					var query = $@"DECLARE @db_name AS NVARCHAR(256) = '{EscapeSqlLiteral(dbName)}',   @return_code AS INT = 1
  , @error_message AS NVARCHAR(2000) = '<not set>'
  , @DatabaseNameOverrideOption NVARCHAR(1) = N'{EscapeSqlLiteral(overrideDestinationTables)}'
  , @IgnoreMissingDestinationTables NVARCHAR(1) = N'{EscapeSqlLiteral(igoreMissingTables)}'
  , @tables NVARCHAR(MAX) = N'{EscapeSqlLiteral(tables)}'
;IF CAST(SERVERPROPERTY('ProductVersion') AS NVARCHAR(64)) < '13.0.4001.0'
BEGIN
	SET @error_message = 'Must use destination SQL Server version of 13.0.4001.0 or greater. Running on version: ' + CAST(SERVERPROPERTY('ProductVersion') AS NVARCHAR(64))
	SELECT @return_code AS [return code], @error_message AS [error message]
	RETURN
END

DECLARE @include_tables AS TABLE([TABLE_SCHEMA] NVARCHAR(255), [TABLE_NAME] NVARCHAR(255));
DECLARE @table_list AS TABLE([TABLE] NVARCHAR(255));
DECLARE @table_not_found AS TABLE([TABLE] NVARCHAR(255));
DECLARE @table_not_found_count AS INT
	, @table_not_found_item AS NVARCHAR(255);
INSERT @include_tables SELECT [TABLE_SCHEMA], [TABLE_NAME] FROM INFORMATION_SCHEMA.TABLES WHERE [TABLE_TYPE] = 'BASE TABLE';

IF NOT RTRIM(ISNULL(@tables, '')) = ''
BEGIN
	INSERT @table_list
	SELECT value
	FROM STRING_SPLIT(@tables, ',')
	WHERE RTRIM(value) <> ''

	UPDATE @table_list SET [TABLE] = 'dbo.' + [TABLE] WHERE CHARINDEX('.', [TABLE]) = 0

	DELETE @include_tables
	FROM @include_tables pt
	LEFT JOIN @table_list tl ON tl.[TABLE] = pt.[TABLE_SCHEMA] + '.' + pt.[TABLE_NAME]
	WHERE tl.[TABLE] IS NULL

	INSERT @table_not_found
	SELECT tl.[TABLE] 
	FROM @table_list tl
	LEFT JOIN @include_tables pt ON pt.[TABLE_SCHEMA] + '.' + pt.[TABLE_NAME] = tl.[TABLE]
	WHERE pt.[TABLE_NAME] IS NULL

	SELECT @table_not_found_count = COUNT(*) FROM @table_not_found
	IF @table_not_found_count != 0 AND @IgnoreMissingDestinationTables = 'N'
	BEGIN
		SELECT TOP 1 @table_not_found_item = [TABLE] FROM @table_not_found
		SET @error_message = 'Destination Table Not Found: ''' + @table_not_found_item + ''''
		SELECT @return_code AS [return code], @error_message AS [error message]
		RETURN
	END
END

DECLARE @SchemaResultSetSelect NVARCHAR(4000)
	, @SchemaResultSet NVARCHAR(MAX)
	, @SQLString NVARCHAR(4000)
	, @ParmDefinition NVARCHAR(4000)
	, @SchemaName NVARCHAR(255)
	, @TableName NVARCHAR(255)
	, @RowCountSelect NVARCHAR(4000)
	, @RowJson NVARCHAR(MAX)
	, @SchemaJson NVARCHAR(MAX)
	, @ColumnXML XML
	, @ColumnSTR VARCHAR(MAX)
	, @WithXML XML
	, @WithSTR VARCHAR(MAX)
	, @sql NVARCHAR(MAX)
	, @Json NVARCHAR(MAX)
	, @sql_platform NVARCHAR(64)
	, @product_version NVARCHAR(64)
	, @ReturnCode INT
	, @ResultSet NVARCHAR(MAX)
	, @IdentityInsertColumnSum INT
	, @IsIdentityInsert NVARCHAR(1)
	;
DECLARE @ServerName NVARCHAR(255)
	, @DatabaseName NVARCHAR(255)
	, @BegTime DATETIME
	, @EndTime DATETIME
	;

SELECT @RowJson = CAST(N'{EscapeSqlLiteral(file)}' AS NVARCHAR(MAX));
SET @RowJson =  JSON_MODIFY(@RowJson,'$.database_name', @db_name);
SELECT 
	@sql_platform = [sql_platform]
	, @product_version = [product_version]
	, @ServerName = [server_name]
	, @DatabaseName = [database_name]
	, @BegTime = [start_time]
	, @EndTime = [end_time]
	, @SchemaJson = [combined_select_schema]
	, @Json = [combined_result_set]
FROM OPENJSON(@RowJson)
WITH (
  [sql_platform] [nvarchar](64)
, [product_version] [nvarchar](64)
, [server_name] [nvarchar](255)
, [database_name] [nvarchar](255)
, [bimlsnap_version] [nvarchar](16)
, [start_time] [nvarchar](255)
, [end_time] [nvarchar](255)
, [combined_select_schema] [nvarchar](max)
, [combined_result_set] [nvarchar](max)
) rc;

IF @sql_platform != N'SQL Server'
BEGIN
	SET @error_message = 'This Import does not support the Originating SQL Platform of: ' + @sql_platform
	SELECT @return_code AS [return code], @error_message AS [error message]
	RETURN
END

IF @product_version < '13.0.4001.0'
BEGIN
	SET @error_message = 'The Originating SQL Product Version is: ' + @product_version + '. This import requires a minimum Originating version of 13.0.4001.0'
	SELECT @return_code AS [return code], @error_message AS [error message]
	RETURN
END

IF @Json IS NULL
BEGIN
	SET @error_message = 'Json [combined_result_set] is null'
	SELECT @return_code AS [return code], @error_message AS [error message]
	RETURN
END

IF @DatabaseName <> DB_NAME() AND @DatabaseNameOverrideOption <> N'Y'
BEGIN
	SET @error_message = 'Database names are Different. Attempting to Import into Database: ' + DB_NAME() + ', with an Export from Database: ' + @DatabaseName + '. Must use the Database Override Parameter for this Import action.'
	SELECT @return_code AS [return code], @error_message AS [error message]
	RETURN
END


SELECT 
	[schema_name]
	, [table_name]
	, [schema_result_set]
	, [result_set]
INTO #import_table
FROM OPENJSON(@Json) 
	WITH (
		[schema_name] nvarchar(255)
		, [table_name] nvarchar(255)
		, [schema_result_set] nvarchar(max)
		, [result_set] nvarchar(max)
	)

DECLARE @tableMetadata TABLE
(
	[is_hidden] BIT ,
	[column_ordinal] INT ,
	[name] NVARCHAR(256) ,
	[is_nullable] [bit] ,
	[system_type_id] [int] ,
	[system_type_name] [nvarchar](128) ,
	[max_length] [smallint] ,
	[precision] [tinyint] ,
	[scale] [tinyint] ,
	[is_identity_column] [bit] ,
	[is_computed_column] [bit]
)

DELETE @table_not_found
IF NOT RTRIM(ISNULL(@tables, '')) = ''
BEGIN
	INSERT @table_not_found
	SELECT [TABLE_SCHEMA] + '.' + [TABLE_NAME] AS [TABLE]
	FROM @include_tables
	EXCEPT
	SELECT [schema_name] + '.' + [table_name] AS [TABLE]
	FROM #import_table

	SELECT @table_not_found_count = COUNT(*) FROM @table_not_found
	IF @table_not_found_count != 0
	BEGIN
		SELECT TOP 1 @table_not_found_item = [TABLE] FROM @table_not_found
		SET @error_message = 'Table Not Found in JSON file: ''' + @table_not_found_item + ''''
		SELECT @return_code AS [return code], @error_message AS [error message]
		RETURN
	END
END
ELSE
BEGIN
	INSERT @table_not_found
	SELECT [schema_name] + '.' + [table_name] AS [TABLE]
	FROM #import_table
	EXCEPT
	SELECT [TABLE_SCHEMA] + '.' + [TABLE_NAME] AS [TABLE]
	FROM @include_tables

	SELECT @table_not_found_count = COUNT(*) FROM @table_not_found
	IF @table_not_found_count != 0 AND @IgnoreMissingDestinationTables = 'N'
	BEGIN
		SELECT TOP 1 @table_not_found_item = [TABLE] FROM @table_not_found
		SET @error_message = 'Destination Table Not Found: ''' + @table_not_found_item + ''''
		SELECT @return_code AS [return code], @error_message AS [error message]
		RETURN
	END
END

DECLARE MY_CURSOR
CURSOR LOCAL STATIC READ_ONLY FORWARD_ONLY
FOR
SELECT 
	t.[schema_name], t.[table_name], t.[schema_result_set]
FROM #import_table t
JOIN @include_tables i
ON i.[TABLE_SCHEMA] = t.[schema_name]
AND i.[TABLE_NAME] = t.[table_name]
OPEN MY_CURSOR
FETCH NEXT FROM MY_CURSOR INTO  @SchemaName, @TableName, @SchemaResultSet
BEGIN TRANSACTION;
WHILE @@FETCH_STATUS = 0
BEGIN
	BEGIN TRY
		SET NOCOUNT ON;

		DELETE @tableMetadata;

		WITH [result schema] AS
		(
			SELECT * 
			FROM OPENJSON(@SchemaResultSet) 
			WITH (
				[is_hidden] BIT ,
				[column_ordinal] INT ,
				[name] NVARCHAR(256) ,
				[is_nullable] [bit] ,
				[system_type_id] [int] ,
				[system_type_name] [nvarchar](128) ,
				[max_length] [smallint] ,
				[precision] [tinyint] ,
				[scale] [tinyint] ,
				[is_identity_column] [bit] ,
				[is_computed_column] [bit]
			)
		)
		INSERT @tableMetadata
		SELECT * FROM [result schema];

		IF EXISTS (
			SELECT 1
			FROM @tableMetadata
			WHERE [is_computed_column] <> 1
			AND (
				[name] IS NULL
				OR LEN([name]) > 128
				OR [system_type_name] IS NULL
				OR [system_type_name] LIKE '%[^a-zA-Z0-9_.(),]%'
				OR (CHARINDEX(')', [system_type_name]) > 0 AND CHARINDEX('(', [system_type_name]) = 0)
				OR (CHARINDEX('(', [system_type_name]) > 0
					AND (
						[system_type_name] NOT LIKE '%)'
						OR (
							SUBSTRING([system_type_name], CHARINDEX('(', [system_type_name]) + 1, LEN([system_type_name]) - CHARINDEX('(', [system_type_name]) - 1) LIKE '%[^0-9,]%'
							AND SUBSTRING([system_type_name], CHARINDEX('(', [system_type_name]) + 1, LEN([system_type_name]) - CHARINDEX('(', [system_type_name]) - 1) <> 'max'
						)
					)
				)
			)
		)
		BEGIN
			SET @error_message = 'Invalid column definition in JSON file for table: ''' + @SchemaName + '.' + @TableName + ''''
			ROLLBACK TRANSACTION;
			SELECT @return_code AS [return code], @error_message AS [error message]
			RETURN
		END

		SET @sql = 'SELECT @Result_Set_OUT = SUM(CAST([is_identity_column] AS INT)) FROM sys.dm_exec_describe_first_result_set (' + CHAR(10) 
		+ '''SELECT * FROM [' + @SchemaName + '].[' + @TableName + ']'', N'''', 0'+ CHAR(10) 
		+ ')'

		SET @ParmDefinition = N'@Result_Set_OUT NVARCHAR(MAX) OUTPUT'
		EXECUTE  @ReturnCode = sp_executesql
			@sql
			, @ParmDefinition 
			, @Result_Set_OUT = @IdentityInsertColumnSum OUTPUT;

		SET @IsIdentityInsert = 'N'
		IF @IdentityInsertColumnSum > 0 SET @IsIdentityInsert = 'Y'

		SELECT @ColumnXML = 
		(
			SELECT '    , ' + QUOTENAME([name]) + CHAR(10) 
			FROM @tableMetadata 
			WHERE [is_computed_column] <> 1
			ORDER BY [column_ordinal]
			FOR XML PATH('')
		);
		SET @ColumnSTR = '^^^' + CONVERT(VARCHAR(MAX), @ColumnXML)
		SET @ColumnSTR = CHAR(10) + REPLACE(@ColumnSTR,'^^^    , ', '         ');
		
		WITH [extended metadata] AS
		(
			SELECT 
				*
				, CASE [system_type_name] 
						WHEN 'VARCHAR'  THEN [system_type_name] + '(' + CAST([max_length] AS NVARCHAR) + ')'
						WHEN 'NVARCHAR' THEN [system_type_name] + '(' + CAST([max_length] AS NVARCHAR) + ')'
						WHEN 'text' THEN 'varchar(max)'
						WHEN 'ntext' THEN 'nvarchar(max)'
						ELSE [system_type_name]
						END [column_definition]
			FROM @tableMetadata
		)
		SELECT @WithXML =
		(SELECT '     , ' + QUOTENAME([name]) + ' ' +  [column_definition]  + CHAR(10)
			FROM [extended metadata]
			WHERE [is_computed_column] <> 1
			ORDER BY [column_ordinal]
			FOR XML PATH('')
		)
			
		SET @WithSTR = '^^^' + CONVERT(VARCHAR(MAX), @WithXML)
		SET @WithSTR = CHAR(10) + REPLACE(@WithSTR,'^^^     , ', '         ');
		

		IF @WithSTR IS NULL 
		BEGIN
			SET @error_message = 'get column list with datatypes: No Column(s) found' 
			ROLLBACK TRANSACTION;
			SELECT @return_code AS [return code], @error_message AS [error message]
			RETURN
		END

		SET @sql = CHAR(10) + ' DECLARE @SchemaJson NVARCHAR(MAX)' + CHAR(10)
		+ ' , @Json NVARCHAR(MAX);' + CHAR(10)
		+ ' TRUNCATE TABLE [' + @SchemaName + '].[' + @TableName + '];' + CHAR(10);
		
		IF @IsIdentityInsert = 'Y' SET @sql = @sql + ' SET IDENTITY_INSERT [' + @SchemaName + '].[' + @TableName + '] ON;'
		SET @sql = @sql
		+ ' SELECT @Json = [result_set] FROM #import_table ' + CHAR(10)
		+ 'WHERE [schema_name] = ''' + @SchemaName + ''' AND [table_name] = ''' + @TableName + ''';' + CHAR(10) 
		+ 'INSERT [' + @SchemaName + '].[' + @TableName + ']'+ CHAR(10) 
		+ '  (' + @ColumnSTR + ' )'+ CHAR(10) 
		+ 'SELECT '+ CHAR(10) 
		+ '  *'+ CHAR(10) 
		+ 'FROM '+ CHAR(10) 
		+ ' OPENJSON ( @json )' + CHAR(10) 
		+ 'WITH (' +  @WithSTR + CHAR(10) 
		+ '       ) rc ;'
		+ CHAR(10)
		+ CHAR(10);

		IF @IsIdentityInsert = 'Y' SET @sql = @sql + ' SET IDENTITY_INSERT [' + @SchemaName + '].[' + @TableName + '] OFF;'
		SET NOCOUNT OFF;

		EXECUTE  @ReturnCode = sp_executesql
			@sql
	END TRY
	BEGIN CATCH
		SET @error_message = 'Import Failed: ' + ERROR_MESSAGE()
		IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
		SELECT @return_code AS [return code], @error_message AS [error message]
		RETURN
	END CATCH

	FETCH NEXT FROM MY_CURSOR INTO  @SchemaName, @TableName, @SchemaResultSet
END
CLOSE MY_CURSOR
DEALLOCATE MY_CURSOR
COMMIT TRANSACTION;

SET @return_code = 0;
SET @error_message = '';
DROP TABLE #import_table;
SELECT @return_code AS [return code], @error_message AS [error message]
";
					// Loading runs in one transaction begun before the loop, so a failure on any
					// table rolls back every earlier truncate and insert and returns code 1 with
					// the error text. Column and WITH lists are joined with FOR XML PATH, and the
					// '^^^' marker swaps the first separator for spaces, so [Id], [Name] starts
					// without a leading comma. text and ntext become max types. IDENTITY_INSERT
					// wraps the insert when the live table has an identity column. Dynamic SQL,
					// which still sees #import_table, refills each table from its result_set
					// through OPENJSON.
					db.ExecuteQueryImport(query);
				}
				catch (Exception ex)
				{
					// The success text is replaced only when ExecuteQueryImport throws.
					messages = ex.Message;
				}
				// One string serves both outcomes, so callers tell success apart only by its text.
				return messages;
			}
		}
	}
}
