/*
 * Wraps one SQL Server connection string and opens a single SqlConnection on first use, which
 * every query helper on the instance then shares. The helpers build on each other: GetConnection
 * feeds GetDataAdapter and GetCommand, and those feed GetDataTable, GetDataRow, the GetScalar
 * overloads and ExecuteSQL. Most helpers take a Failure flag that chooses between returning null
 * or a default value and rethrowing. Further helpers build SELECT and COUNT text for filtered,
 * ordered and paged lists, and insert or update a DataRow through a SqlCommandBuilder. The nested
 * LastKey class keeps a counter row per type in a LastKey table and hands out the next value under
 * a process-wide lock.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace csharpdata
{

	/// <summary>
	/// Utility class for SQL Server queries.
	/// Contains simple query functions via the ADO.NET Components
	/// combined with "time-saving" functions for typical database usage.
	/// </summary>
	public class SQL
	{
		/// <summary>
		/// Chooses how a helper handles a caught exception. Silent makes it return null, or a
		/// caller-supplied default in the typed GetScalar overloads. Exception rethrows with a bare
		/// throw, so the caller gets the original exception and stack trace.
		/// </summary>
		public enum Failure
		{
			Silent,		// Suppress all errors
			Exception	// Throw exceptions
		}
		/// <summary>
		/// Connection string given to the public constructor, and read only when GetConnection
		/// first creates the shared SqlConnection.
		/// </summary>
		protected string gConnection = null; //variable holds default connection

		protected string gInsertableColumns = string.Empty;//string holds list of columns on the table we are inserting to

		protected bool bInsertableColumns = false;//flag is set to true if we have read the columns already so we dont need to again

		/// <summary>
		/// The one connection that all commands and adapters on this instance are bound to.
		/// GetConnection assigns it on its first call and returns this same object on every later
		/// call.
		/// </summary>
		protected SqlConnection sqConnection = null;

		/// <summary>
		/// Being private, this constructor means callers can only create an instance by passing a
		/// connection string.
		/// </summary>
		private SQL()
		{}

		public SQL(string sConnection)
		{
			gConnection = sConnection;
		}

		~SQL()
		{
			if (sqConnection!=null)
				sqConnection.Close();
		}

		#region Data Source - SQL version


		/// <summary>
		/// On the first call it creates the connection from gConnection and opens it. A bad
		/// connection string and a failed Open both land in the same catch. Later calls skip the
		/// try and return the stored object directly.
		/// </summary>
		public SqlConnection GetConnection(Failure SilentFail)
        {
			if (sqConnection == null)
            {
				try
                {
					sqConnection = new SqlConnection(gConnection);
					sqConnection.Open();
					return sqConnection;
				}
				catch
				{
					if (SilentFail == Failure.Silent)
						return null;
					else
						throw;
				}
			}
			else
            {
				return sqConnection;			
			}

		}



		/// <summary>
		/// Shorthand for the overload below in Silent mode.
		/// </summary>
		public SqlDataAdapter GetDataAdapter(string sSQL)
		{
			return GetDataAdapter (sSQL, Failure.Silent);
		}
		/// <summary>
		/// Creates an adapter whose SelectCommand is sSQL, bound to the shared connection. Nothing
		/// runs against the server until a caller calls Fill or Update on the adapter.
		/// </summary>
		public SqlDataAdapter GetDataAdapter(string sSQL, Failure SilentFail)
		{
			SqlConnection oConnection = GetConnection(SilentFail);
			{
				try
				{
					return new SqlDataAdapter(sSQL,oConnection);
				}
				catch
				{
					if (SilentFail == Failure.Silent) 
						return null;
					else
						throw;
				}
			
				
			}

		}
		



		/// <summary>
		/// Shorthand for the overload below in Silent mode.
		/// </summary>
		public DataTable GetDataTable (string sSQL)
		{
			return GetDataTable (sSQL, Failure.Silent);
		}
		/// <summary>
		/// Runs sSQL through a fresh adapter and returns one table with the result's columns and
		/// all of its rows. A query that matches nothing gives a table with columns and zero rows,
		/// not null. The using block disposes the adapter once the table has been returned.
		/// </summary>
		public DataTable GetDataTable (string sSQL, Failure SilentFail)
			
		{
			using(SqlDataAdapter oDataAdapter = GetDataAdapter (sSQL, SilentFail)) 
			{

				DataTable oDataTable = new DataTable();
				try
				{
					oDataAdapter.Fill(oDataTable);	
					return oDataTable;
				}
				catch
				{
					if (SilentFail == Failure.Silent) 
						return null;
					else
						throw;
				}
			
				
			}

		}
			/// <summary>
			/// Returns the first row of the query result, using Silent mode.
			/// </summary>
			public DataRow GetDataRow (string sSQL)
	{
		return GetDataRow (sSQL, Failure.Silent);
	}
	public DataRow GetDataRow (string sSQL, Failure SilentFail)
	{
		DataTable oDataTable = GetDataTable(sSQL);
		try
		{
			// A result with no rows makes Rows[0] throw, and the catch below turns that into null
			// in Silent mode or rethrows it otherwise.
			return oDataTable.Rows[0];
		}
		catch
		{
			if (SilentFail == Failure.Silent) 
				return null;
			else
				throw;
		}
	}


		/// <summary>
		/// Shorthand for the overload below in Silent mode.
		/// </summary>
		public SqlCommand GetCommand(string sSQL)
		{
			return GetCommand (sSQL, Failure.Silent);
		}
		/// <summary>
		/// Builds a command for sSQL bound to the shared connection, without running it. Callers
		/// execute it and dispose it themselves, as GetScalar and ExecuteSQL do with using.
		/// </summary>
		public SqlCommand GetCommand(string sSQL, Failure SilentFail)
		{
			SqlConnection oConnection = GetConnection(Failure.Silent);
			{
				try
				{
					return new SqlCommand(sSQL, oConnection);
				}
				catch
				{
					if (SilentFail == Failure.Silent) 
						return null;
					else
						throw;
				}
			
				
			}

		}
		
		/// <summary>
		/// ExecuteScalar returns the first column of the first row and ignores any other columns
		/// and rows. It gives null when the result has no rows and DBNull.Value when that cell is
		/// SQL NULL. The command is disposed after it runs.
		/// </summary>
		public object GetScalar (string sSQL, Failure SilentFail)
		{
			using(SqlCommand getScalarCommand = GetCommand(sSQL, SilentFail))
			{
				try 		{	return getScalarCommand.ExecuteScalar();	}
				catch 	{	
					if (SilentFail == Failure.Silent)
						return null;
					else
						throw;
				}
				
			}
		}

		/// <summary>
		/// Like the overload below, with an empty string as the default.
		/// </summary>
		public string GetScalar (string sSQL) { return GetScalar (sSQL, string.Empty); }
		/// <summary>
		/// Both null (no row, or a silent failure) and DBNull become defaultValue; anything else
		/// goes through ToString. Example: "select count(*) ..." returning 3 gives "3", and a query
		/// that matches no row gives defaultValue.
		/// </summary>
		public string GetScalar (string sSQL, string defaultValue)
		{ object result = GetScalar (sSQL, Failure.Silent); return (result!=null && result!=DBNull.Value)?result.ToString():defaultValue; }

		/// <summary>
		/// The query runs silently, but Convert.ToInt32 sits outside any catch, so a value it
		/// cannot convert (such as the text "abc") still throws FormatException to the caller. A
		/// decimal 2.5 converts to 2, because Convert rounds halves to even.
		/// </summary>
		public int	GetScalar (string sSQL, int defaultValue) 
		{object result = GetScalar(sSQL, Failure.Silent); return (result!=null && result!=DBNull.Value)?Convert.ToInt32(result):(defaultValue);}
		
		public double GetScalar (string sSQL, double defaultValue) 
		{object result = GetScalar(sSQL, Failure.Silent); return (result!=null && result!=DBNull.Value)?Convert.ToDouble(result):(defaultValue);}

		/// <summary>
		/// A bit column converts directly; a numeric result is true when it is non-zero; text must
		/// read "True" or "False", ignoring case, or Convert throws.
		/// </summary>
		public bool GetScalar (string sSQL, bool defaultValue) 
		{object result = GetScalar(sSQL, Failure.Silent); return (result!=null && result!=DBNull.Value)?Convert.ToBoolean(result):(defaultValue);}

		/// <summary>
		/// A datetime column converts directly; a text result is parsed with the current culture,
		/// and any other type throws from Convert.
		/// </summary>
		public DateTime GetScalar (string sSQL, DateTime defaultValue) 
		{object result = GetScalar(sSQL, Failure.Silent); return (result!=null && result!=DBNull.Value)?Convert.ToDateTime(result):(defaultValue);}

		/// <summary>
		/// Runs the statement in Silent mode, so any error is swallowed.
		/// </summary>
		public void ExecuteSQL (string sSQL)
		{ ExecuteSQL (sSQL, Failure.Silent); }
		/// <summary>
		/// Runs sSQL with ExecuteNonQuery and discards the affected-row count, so callers cannot
		/// tell whether any row changed. In Silent mode the caught exception is dropped, not
		/// returned.
		/// </summary>
		public void ExecuteSQL (string sSQL, Failure SilentFail)
		{
			using(SqlCommand oCommand = GetCommand(sSQL, SilentFail))
			{
				try
				{
					oCommand.ExecuteNonQuery();
				}
				catch
				{
					if (SilentFail != Failure.Silent) 
						throw;
				}
				
			}
		}



	
		#endregion

		#region Datarow
			/// <summary>
			/// /inserts datarow
			/// </summary>
			/// <param name="oInputDataRow">Datarow containings data to be inserted</param>
			/// <param name="sTable">table to insert data into</param>
			/// <param name="sKeyField">primary key field that may have been inserted automatically in table</param>
			/// <param name="sInsertableColumns">list of columns that need to be inserted, currently required due to a couple of problems with the table adpater and sqlcommandbuilder</param>
			/// <returns>Datarow containing new record inserted with any default values or auto inserted fields</returns>
			public DataRow InsertDataRow(DataRow oInputDataRow, string sTable, string sKeyField, string sInsertableColumns )
			{

				
				// Loads the listed columns of every row in sTable. The adapter only needs them to
				// learn the schema and to give the command builder a SELECT to derive its INSERT
				// from.
				string  sql="select "+sInsertableColumns+" from "+sTable;
				DataRow oDataRow;
				DataSet oDataSet = new DataSet();
	
				using (SqlDataAdapter updateAdapter = GetDataAdapter(sql) )
				{
					try
					{
						// AddWithKey brings in primary-key and auto-increment information, so the
						// table knows its key and the new row can be added with generated values
						// left for the server.
						updateAdapter.MissingSchemaAction = MissingSchemaAction.AddWithKey;
						updateAdapter.Fill(oDataSet);
						using(SqlCommandBuilder builder
							 = new SqlCommandBuilder(updateAdapter))
						{
							// The builder has to exist before Update runs, because it supplies the
							// InsertCommand that Update uses for the added row.
							oDataRow = oDataSet.Tables[0].NewRow();
							// ItemArray copies values by position, so the input row's values must
							// line up, in count and order, with the columns in sInsertableColumns
							// and not with column names.
							oDataRow.ItemArray = oInputDataRow.ItemArray;
							oDataSet.Tables[0].Rows.Add(oDataRow);
							// Update sends only rows in the Added state, so exactly one INSERT
							// runs here; the rows loaded by Fill are unchanged and are left alone.
							updateAdapter.Update(oDataSet);
						}
										
						// Reads SCOPE_IDENTITY() on the shared connection, turns it into an int
						// and uses it to fetch the stored row again. The returned row then carries
						// server defaults and generated values that the input row lacked.
						using(SqlCommand selectCommand = GetCommand("SELECT Scope_Identity()"))
						{
							int PK_ID = Convert.ToInt32(selectCommand.ExecuteScalar());
							// The key goes into the text as an integer, so sKeyField must be a
							// numeric column, and the re-read runs through GetDataRow in Silent
							// mode.
							return GetDataRow("select * from "+sTable+" where "+sKeyField+"="+PK_ID);
						}
					}
					catch
					{
						// This method takes no Failure flag, so an error at any step (the schema
						// fill, the builder, the INSERT, the identity read or the re-read) comes
						// back as null.
						return null;
					}
				
				}


			}
			/// <summary>
			/// /updates datarow, only datarow columns that match the table columns are currently updated
			/// </summary>
			/// <param name="oInputDataRow">Datarow containings data to be updated</param>
			/// <param name="sTable">table to insert data into</param>
			/// <param name="sKeyField">primary key field that may have been inserted automatically in table</param>
			/// <returns>true when the row was updated, false on an error or when no row has that key</returns>
			public bool UpdateDataRow(DataRow oInputDataRow, string sTable, string sKeyField)
			{
				//where we grab the data to update
				string sql="select * from "+sTable+" where "+sKeyField+" = @KeyValue";
				// Holds the single row fetched by key, which receives the new values.
				DataRow oDataRow;
				DataSet oDataSet = new DataSet();
				
				// The key value travels as the @KeyValue parameter, but sTable and sKeyField are
				// joined into the text as given.
				using (SqlDataAdapter updateAdapter=GetDataAdapter(sql) )
				{
					try
					{
						// The key is read from the input row by column name, so the input row must
						// contain a column named sKeyField.
						updateAdapter.SelectCommand.Parameters.AddWithValue("@KeyValue", oInputDataRow[sKeyField]);
						updateAdapter.Fill(oDataSet);
						// A SqlCommandBuilder created on the adapter generates the UPDATE that
						// Update uses. It needs a primary key or unique column on sTable, and
						// without one Update throws and the method returns false.
						SqlCommandBuilder builder
							= new SqlCommandBuilder(updateAdapter);
						// When no row has the key, Rows[0] throws and the catch turns that into
						// false.
						oDataRow = oDataSet.Tables[0].Rows[0];
						// Values are copied by position, so the input row's columns must match the
						// order of the table's columns as returned by select *.
						oDataRow.ItemArray = oInputDataRow.ItemArray;
						// The generated UPDATE compares against the values read by Fill. If the
						// row changed in between, no row matches, Update throws
						// DBConcurrencyException and the method returns false.
						updateAdapter.Update(oDataSet);	
						return true;
					}
					catch
					{
						return false;
					}
				
				
				}
				

			}
			


		#endregion

		// Construct a DataTable containing only the specified rows from the database.
		public DataTable GetRecords (
			string sSQL,
			int startPage,
			int rowsPerPage,
			ref int totalRows)
		{
			// Create the DataSet
			DataSet set = new DataSet ();

			// The adapter comes from GetDataAdapter in Silent mode.
			using(SqlDataAdapter adapter = GetDataAdapter(sSQL))
			{
				try
				{
					// Fill runs the whole query but keeps only rowsPerPage rows, starting at the
					// zero-based record startPage * rowsPerPage. For example, startPage 2 with 10
					// rows per page keeps records 20 to 29. The query then runs a second time into
					// a "rowCount" table, and only the number of rows that Fill reports is kept,
					// as totalRows.
					adapter.Fill(set,
						startPage * rowsPerPage,
						rowsPerPage, "temp");
		
					// Fill a DataTable with the total row count
					totalRows = adapter.Fill (set, "rowCount");
				
					// Return a DataTable from the DataSet
					return set.Tables["temp"];
				}
				catch
				{
					// totalRows is assigned only after the second Fill succeeds, so on any failure
					// it keeps the caller's value and the method returns null.
					return null;
				}
			}

			
		}

		/// <summary>
		/// Same as the full overload with a page size of 0, which means no TOP and no paging.
		/// </summary>
		public string BuildSelectSQL(string sTable, string sKeyField, string sKeyIDs, string sFields, string sWhere, string sOrderBy)
		{
			return BuildSelectSQL(sTable, sKeyField, sKeyIDs, sFields, sWhere, sOrderBy, 0, 0);
		}
		/// <summary>
		/// Same as the full overload on page 0, so it returns only the first iPageSize rows.
		/// </summary>
		public string BuildSelectSQL(string sTable, string sKeyField, string sKeyIDs, string sFields, string sWhere, string sOrderBy, int iPageSize)
		{
			return BuildSelectSQL(sTable, sKeyField, sKeyIDs, sFields, sWhere, sOrderBy, iPageSize, 0);
		}

		/// <summary>
		/// Builds the text from pieces placed as given. sKeyIDs is a comma-separated list for IN
		/// (...), sWhere is a raw condition, and an empty string leaves either one out.
		/// </summary>
		public string BuildSelectSQL(string sTable, string sKeyField, string sKeyIDs, string sFields, string sWhere, string sOrderBy, int iPageSize, int iPageNo)
		{
			string sql, whereClause, notInClause;
			string sRowId = "";
			string sNotIn = "";
			string sOrderByStr = "";

			// whereClause starts as " WHERE " and turns into " AND " once a condition has been
			// added, so later pieces join correctly. Its final value is also used to attach the
			// NOT IN paging condition.
			whereClause = " WHERE ";

			// sRowId collects the complete filter and is used in both the outer query and the
			// paging subquery, so the two select the same rows.
			if (sKeyIDs != "")
			{
				sRowId = sRowId + whereClause + sKeyField + " in (" + sKeyIDs + ")"; 
				whereClause = " AND ";
			}

			if (sWhere != "")
			{
				sRowId = sRowId + whereClause + sWhere;
				whereClause = " AND ";
			}

			// With no sOrderBy, rows are ordered by the key. Otherwise the key is added as a last
			// sort column unless its name already appears in sOrderBy, ignoring case. Example: key
			// "ID" with "Name" gives " order by Name,ID", and with "ID desc" the text stays "
			// order by ID desc".
			if (sOrderBy == "")
				sOrderByStr = " order by " + sKeyField;
			else
				if ((sOrderBy.ToLower() + ",").IndexOf(sKeyField.ToLower()) >= 0 || (sOrderBy.ToLower() + ",").IndexOf(sKeyField.ToLower() + " desc") >= 0)
					sOrderByStr = " order by " + sOrderBy;
				else
					sOrderByStr = " order by " + sOrderBy + "," + sKeyField;

			// A page size of 0 returns every matching row in the chosen order.
			if (iPageSize == 0)
				sql = "select " + sFields + " from " + sTable + sRowId + sOrderByStr;
			else
			{
				// Pages are zero-based. A later page excludes the keys of all earlier rows through
				// a TOP subquery that uses the same filter and order. Example: table T, key ID,
				// fields *, no filters, size 20, page 3 gives "select top 20 * from T WHERE ID not
				// in (select top 60 ID from T order by ID) order by ID". When the key is unique,
				// ending the sort on the key gives both queries one fixed order, so pages neither
				// repeat nor skip rows.
				if (iPageNo != 0)
				{
					notInClause = whereClause + sKeyField + " not in (select top " + iPageSize * iPageNo + " " + sKeyField + " from " + sTable + sRowId + sOrderByStr + ")";
			
					sNotIn = sNotIn + notInClause;

					sql = "select top " + iPageSize + " " + sFields + " from " + sTable + sRowId + sNotIn + sOrderByStr;

				}
				else
				{
					// Page 0 has no earlier rows to exclude, so TOP alone is enough.
					sql = "select top " + iPageSize + " " + sFields + " from " + sTable + sRowId + sOrderByStr;
				}
			}
			return sql;
		}

		/// <summary>
		/// Uses the same filter rules as BuildSelectSQL, with no ordering or paging, so it counts
		/// the rows that the unpaged select would return. COUNT(key) leaves out rows whose key is
		/// NULL.
		/// </summary>
		public string BuildCountSQL(string sTable, string sKeyField, string sKeyIDs, string sWhere)
		{
			string sql = "select count(" + sKeyField + ") from " + sTable;
			string sWhereClause = " where ";

			if (sKeyIDs != "")
			{
				sql = sql + sWhereClause + sKeyField + " in (" + sKeyIDs + ")"; 
				sWhereClause = " and ";
			}

			if (sWhere != "")
			{
				sql = sql + sWhereClause + sWhere;
				sWhereClause = " and ";
			}

			return sql;
		}

		/// <summary>
		/// sDefaultView is used as the table or view name in the FROM clause.
		/// </summary>
		public DataTable GetDefaultViewList (string sDefaultView, string sKeyField, string sKeyIDs, 
											 string sFields, string sWhere, string sOrderBy,
											 int iPageSize, int iPageNo)
		{
			DataTable dtList;

			// A page size of 0 picks the unpaged overload. Both paths run through GetDataTable in
			// Silent mode, so a failed query returns null.
			if (iPageSize == 0)
				dtList = GetDataTable(BuildSelectSQL(sDefaultView, sKeyField, sKeyIDs, sFields, sWhere, sOrderBy));
			else
				dtList = GetDataTable(BuildSelectSQL(sDefaultView, sKeyField, sKeyIDs, sFields, sWhere, sOrderBy, iPageSize, iPageNo));

			return dtList;

		}

		private string SQLStr(string sInput)
		{
			return sInput.Replace("'", "''");
		}

		/// <summary>
		/// Hands out increasing numbers per type from a table named LastKey that has Type, LastKey
		/// and TableName columns.
		/// </summary>
		public class LastKey
		{
			/// <summary>
			/// Each member's integer value is stored in the Type column of the LastKey table, so
			/// changing a value would point that member at a different counter row. The declaration
			/// order has no effect, since every value is given explicitly.
			/// </summary>
			public enum enumLastKey
			{
				CKEY_REQUEST					= 10,
				CKEY_REQUEST_TYPE				= 15,
				CKEY_ORDERTYPE					= 30,
				CKEY_ORDERINSPECTION			= 40,
				CKEY_ORDERTENDER				= 50,
				CKEY_INVOICE					= 60,
				CKEY_ASSET						= 70,
				CKEY_BUILDING					= 80,
				CKEY_BUILDINGFLOOR				= 90,
				CKEY_HAZARD						= 100,
				CKEY_ACTION						= 110,
				CKEY_PRIORITY					= 120,
				CKEY_CATEGORYWORK				= 130,
				CKEY_MAINT_CATEGORY				= 135,
				CKEY_CONTRACT					= 140,
				CKEY_SCHEDULEVERSION			= 150,
				CKEY_SCHEDULEFOLDERS			= 160,
				CKEY_SCHEDULE					= 170,
				CKEY_BUDGETCENTRE				= 200,
				CKEY_BUDGET						= 210,
				CKEY_BUDGETHEADER				= 220,
				CKEY_ESTIMATE					= 230,
				CKEY_ESTIMATEITEM				= 240,
				CKEY_DOCUMENTREGISTER			= 250,
				CKEY_PMTASK						= 260,
				CKEY_ASSET_TYPE					= 270,
				CKEY_HAZARD_TYPE				= 280,
				CKEY_EMPLOYEE					= 290,
				CKEY_SKILL						= 300,
				CKEY_DEL_TRADE					= 310,
				CKEY_DEL_GRADE					= 320,
				CKEY_QUERIES					= 330,
				CKEY_QUERYLINES					= 340,
				CKEY_REPORTS					= 350,
				CKEY_PMDUEDATES					= 360,
				CKEY_UNIT_OF_MEASURE			= 370,
				CKEY_UNIT_OF_WORK				= 375,
				CKEY_BUDGET_PERIOD				= 380,
				CKEY_BUDGET_YEAR				= 390,
				CKEY_CONTRACTOR					= 400,
				CKEY_DOCUMENT_TYPE				= 410,
				CKEY_MAINT_PRIORITY				= 420,
				CKEY_ASSIGNED_LABOUR			= 430,
				CKEY_PMWEEKS					= 440,
				CKEY_PMYEAR						= 450,
				CKEY_CONDITIONREPORT			= 470,
				CKEY_PM_BATCH					= 480,
				CKEY_WORK_ACTUAL				= 490,
				CKEY_TIMESHEET					= 500,
				CKEY_SALESINVOICE				= 510,
				CKEY_REPORT_VERSION				= 520,
				CKEY_WI_TIME_FORECAST			= 530,
				CKEY_WI_MONEY_FORECAST			= 540,
				CKEY_ELEMENT_CATEGORY			= 550,
				CKEY_SCORE_TYPE					= 560,
				CKEY_PART_TYPE					= 570,
				CKEY_CONDITION_SCORE			= 580,
				CKEY_ELEMENT					= 590,
				CKEY_PART						= 600,
				CKEY_TIME_TYPE					= 610,
				CKEY_GRID_TYPE					= 620,
				CKEY_BUILDING_TYPE				= 630,
				CKEY_WORKS						= 640,
				CKEY_MEDIA_TYPE					= 650,
				CKEY_DOC_COPY					= 660,
				CKEY_ACCOUNT_CODE				= 670,
				CKEY_TIMESHEET_WORK				= 680,
				CKEY_WORK_IDENTIFIED			= 700,
				CKEY_WORK_CODE					= 720,
				CKEY_TIME_STAGE					= 740,
				CKEY_PORDER_DETAIL				= 750,

				CKEY_EVENTLOG					= 760,
				CKEY_BOOKING					= 770,
				CKEY_BOOKING_DELEGATE			= 780,
				CKEY_BOOKING_FACILITY			= 800,
				CKEY_BOOKING_PREPARATION		= 810,
				CKEY_BOOKING_MENU				= 820,
				CKEY_BOOKING_MENU_ITEM			= 830,
				CKEY_BOOKING_LAYOUT				= 840,
				CKEY_BOOKING_FACILITY_TYPE		= 850,
				CKEY_PERIODEND_REPORT			= 860,
				CKEY_HISTORYLOG					= 870,
				CKEY_COMMSLOG					= 880,
				CKEY_EXPORT_BATCH1				= 900,
				CKEY_EXPORT_BATCH2				= 901,
				CKEY_EXPORT_BATCH_COST			= 902,
				CKEY_USER_DEFINED_FIELD			= 910,
				CKEY_USER_DEFINED_DATA			= 920,
				CKEY_STOCK						= 930,
				CKEY_SUPPLIER_PART				= 940,
				CKEY_ASSIGNED_PART				= 950,
				CKEY_STOCK_MOVEMENT				= 960,
				CKEY_ACTUAL_PART				= 970,
				CKEY_ORDER_REF					= 980,
				CKEY_CLIENT						= 790,
				CKEY_ORDER_MIN					= 1000,
				CKEY_ORDER_MAX					= 1999,
				CKEY_CONTRACT_DETAIL			= 2000,
				CKEY_CONTRACT_LOCATION			= 2010,
				CKEY_CONTRACT_CATEGORY			= 2020,
				CKEY_CONTRACT_CATEGORY_LOCATION	= 2030,
				CKEY_CONTRACT_DOCUMENT			= 2040,
				CKEY_PMREPORT_HEADER			= 2050,
				CKEY_BATCH						= 2060,
				CKEY_BOOKING_BLOCK				= 2070,
				CKEY_BOOKING_LOG				= 2080,
				CKEY_CONTRACTOR_ADDRESS			= 2090,
				CKEY_INVOICE_LINE_ITEM			= 2100,
				CKEY_DRAW_OBJECT				= 2110,

			    CKEY_PERSONNEL					= 2120,
				CKEY_SALES_INVOICE				= 2130,
				CKEY_SALES_INVOICE_LINE_ITEM	= 2140,
				CKEY_CUSTOMER					= 2150,
				CKEY_CERTIFICATE				= 2160,
				CKEY_SUPPLIER_DISCOUNT			= 2170,
				CKEY_PART_GROUP					= 2180,
				CKEY_LOOKUP_TYPE				= 2190,
				CKEY_LOOKUP_DATA				= 2200,
				CKEY_ADDRESS					= 2210,
				CKEY_EVENT_TYPE					= 2220,
				CKEY_TEMPLATE					= 2230,
				CKEY_ACTUAL_LABOUR				= 2240,
				CKEY_APPLICATION				= 2250,
				CKEY_EXPENSE_TYPE				= 2260,
				CKEY_TEXTGROUP					= 2270,
				CKEY_TEXTITEM					= 2280,
				CKEY_SALESINVOICETYPE			= 2290,

                CKEY_PEOPLE                     = 2300,
                CKEY_VISITOR                    = 2310,
                CKEY_DELEGATE                   = 2320,
                CKEY_VISITOR_STATUS             = 2330,
                CKEY_ACTIVITY                   = 2340,
                CKEY_PEOPLE_ACTIVITY            = 2350,
                CKEY_CATERING                   = 2360,
                CKEY_PEOPLE_GROUP               = 2370,
                CKEY_PEOPLE_GROUPED             = 2380,
                CKEY_PEOPLE_PERMISSION          = 2390,
                CKEY_MESSAGE                    = 2400,
                CKEY_ROLE                       = 2410,

                CKEY_REQUEST_MIN			    = 3000,
                CKEY_REQUEST_MAX			    = 3999,

                CKEY_QUESTIONNAIRE_TYPE         = 4000,
                CKEY_QUESTIONNAIRE              = 4001,
                CKEY_QUESTION                   = 4002,
                CKEY_QUESTIONNAIRE_INSTANCE     = 4003,
                CKEY_QUESTION_RESULT            = 4004,
            }

			/// <summary>
			/// A private SQL instance, so key requests go over their own connection, separate from
			/// any other SQL object.
			/// </summary>
			private SQL oSQL;
			/// <summary>
			/// The lock is static, so all LastKey instances in this process share it. It orders
			/// callers only inside this process.
			/// </summary>
			private static readonly object oKeyLock = new object();

			public LastKey(string sConnection)
			{
				oSQL = new SQL(sConnection);
			}

			/// <summary>
			/// Under the lock it runs four steps in order: count the row for this type, insert it
			/// with LastKey 0 if it is missing, add 1 in the database, and read the new value back.
			/// Example: the first call for CKEY_ASSET inserts (70, 0, "Asset"), raises the counter
			/// to 1 and returns 1, and the next call returns 2.
			/// </summary>
			public object GetNextKey(enumLastKey Index)
			{
				// one caller at a time, so that no two callers insert the same type or get the same key
				lock (oKeyLock)
				{
					// The type goes into the text as the enum's integer value.
					using(SqlCommand CountCommand = oSQL.GetCommand("SELECT COUNT(*) FROM LastKey WHERE Type = " + (int) Index))
					{
						// Read the data from the database
						int count = (int) CountCommand.ExecuteScalar();

						// A count of 0 means this type has no counter row yet, so it is created
						// before the increment below, which would otherwise change no row.
						if (count == 0)
						{
							using(SqlCommand InsertCommand = oSQL.GetCommand("INSERT LastKey(Type,LastKey,TableName) VALUES(@Type, @LastKey, @TableName)"))
							{
								InsertCommand.Parameters.Add(new SqlParameter("@Type", (int) Index));
								// The starting value is 0, so the first key this method returns
								// for a type is 1.
								InsertCommand.Parameters.Add(new SqlParameter("@LastKey", SqlDbType.BigInt)).Value = 0;
								// Types that GetTableName does not map are stored with an empty
								// table name.
								InsertCommand.Parameters.Add(new SqlParameter("@TableName", GetTableName(Index)));
								InsertCommand.ExecuteNonQuery();
							}
						}
					}
					// The increment happens on the server, in its own statement apart from the
					// read that follows. Only the lock keeps two callers in this process from
					// reading the same value.
					using(SqlCommand UpdateCommand = oSQL.GetCommand("UPDATE LastKey SET LastKey = LastKey + 1 WHERE Type = " + (int) Index))
					{
						// The result of ExecuteScalar is ignored here; this step only changes the
						// counter.
						UpdateCommand.ExecuteScalar();
					}
					// Reads back the counter just raised, which becomes the key returned to the
					// caller.
					using(SqlCommand ReadCommand = oSQL.GetCommand("SELECT LastKey FROM LastKey WHERE Type = " + (int) Index))
					{
						return (int)ReadCommand.ExecuteScalar();
					}
				}
			}

			/// <summary>
			/// Gives the table name stored with a newly created counter row. Several types map to
			/// the same name, and any type with no case here gets an empty string.
			/// </summary>
			private string GetTableName(enumLastKey Index)
			{
				switch(Index)
				{
					case enumLastKey.CKEY_REQUEST :			
						return "Request";
                    case enumLastKey.CKEY_REQUEST_TYPE :			
						return "RequestType";
					case enumLastKey.CKEY_ORDERTYPE :			
						return "OrderType";
					case enumLastKey.CKEY_ORDERINSPECTION :		
						return "OrderInspection";
					case enumLastKey.CKEY_ORDERTENDER	:		
						return "OrderTender";
					case enumLastKey.CKEY_INVOICE :				
						return "Invoice";
					case enumLastKey.CKEY_ASSET :				
						return "Asset";
					case enumLastKey.CKEY_BUILDING :			
						return "Building";
					case enumLastKey.CKEY_BUILDINGFLOOR :		
						return "BuildingFloor";
					case enumLastKey.CKEY_HAZARD :				
						return "Hazard";
					case enumLastKey.CKEY_ACTION :				
						return "Action";
					case enumLastKey.CKEY_PRIORITY :			
						return "Priority";
					case enumLastKey.CKEY_CATEGORYWORK :		
						return "CategoryWork";
					case enumLastKey.CKEY_CONTRACT :			
						return "Contract";
					case enumLastKey.CKEY_SCHEDULEVERSION :		
						return "ScheduleVersion";
					case enumLastKey.CKEY_SCHEDULEFOLDERS :		
						return "ScheduleFolders";
					case enumLastKey.CKEY_SCHEDULE :			
						return "Schedule";
					case enumLastKey.CKEY_BUDGETCENTRE :		
						return "BudgetCentre";
					case enumLastKey.CKEY_BUDGET :				
						return "Budget";
					case enumLastKey.CKEY_BUDGETHEADER	:		
						return "BudgetHeader";
					case enumLastKey.CKEY_ESTIMATE :			
						return "Estimate";
					case enumLastKey.CKEY_ESTIMATEITEM :		
						return "EstimateItem";
					case enumLastKey.CKEY_DOCUMENTREGISTER :	
						return "DocumentRegister";
					case enumLastKey.CKEY_PMTASK :				
						return "PMTasks";
					case enumLastKey.CKEY_PMWEEKS :				
						return "PMWeeks";
					case enumLastKey.CKEY_PMYEAR :				
						return "PMYear";
					case enumLastKey.CKEY_ASSET_TYPE :			
						return "AssetType";
					case enumLastKey.CKEY_HAZARD_TYPE :			
						return "HazardType";
					case enumLastKey.CKEY_EMPLOYEE :			
						return "DELEmployee";
					case enumLastKey.CKEY_SKILL :				
						return "DELEmployeeSkill";
					case enumLastKey.CKEY_DEL_TRADE :			
						return "DELTrade";
					case enumLastKey.CKEY_DEL_GRADE :			
						return "DELGrade";
					case enumLastKey.CKEY_QUERIES :				
						return "Queries";
					case enumLastKey.CKEY_QUERYLINES	:		
						return "QueryLines";
					case enumLastKey.CKEY_REPORTS	:		
						return "Reports";
					case enumLastKey.CKEY_PMDUEDATES :			
						return "PMDueDates";
					case enumLastKey.CKEY_UNIT_OF_MEASURE :		
						return "UnitOfMeasure";
					case enumLastKey.CKEY_UNIT_OF_WORK :		
						return "UnitOfWork";
					case enumLastKey.CKEY_BUDGET_PERIOD :		
						return "BudgetPeriod";
					case enumLastKey.CKEY_BUDGET_YEAR :			
						return "BudgetYear";
					case enumLastKey.CKEY_CONTRACTOR :			
						return "SubContractor";
					case enumLastKey.CKEY_DOCUMENT_TYPE :		
						return "DocumentType";
					case enumLastKey.CKEY_MAINT_CATEGORY :		
						return "MaintCategory";
					case enumLastKey.CKEY_MAINT_PRIORITY :		
						return "MaintPriority";
					case enumLastKey.CKEY_ASSIGNED_LABOUR :		
						return "AssignedLabour";
					case enumLastKey.CKEY_CONDITIONREPORT :		
						return "ConditionReport";
					case enumLastKey.CKEY_PM_BATCH :			
						return "PMBatch";
					case enumLastKey.CKEY_WORK_ACTUAL :			
						return "WorkActual";
					case enumLastKey.CKEY_TIMESHEET :			
						return "TimeSheet";
					case enumLastKey.CKEY_TIMESHEET_WORK :		
						return "TimeSheetWork";
					case enumLastKey.CKEY_SALESINVOICE :		
						return "SalesInvoice";
					case enumLastKey.CKEY_REPORT_VERSION :		
						return "ReportVersion";
					case enumLastKey.CKEY_WI_TIME_FORECAST :	
						return "WIForecastTime";
					case enumLastKey.CKEY_WI_MONEY_FORECAST :	
						return "WIForecastMoney";
					case enumLastKey.CKEY_ELEMENT_CATEGORY :	
						return "ElementCategory";
					case enumLastKey.CKEY_SCORE_TYPE :			
						return "ScoreType";
					case enumLastKey.CKEY_PART_TYPE :			
						return "PartType";
					case enumLastKey.CKEY_CONDITION_SCORE :		
						return "ConditionScore";
					case enumLastKey.CKEY_ELEMENT :				
						return "Element";
					case enumLastKey.CKEY_PART :				
						return "Parts";
					case enumLastKey.CKEY_TIME_TYPE :			
						return "TimeSheetTime";
					case enumLastKey.CKEY_GRID_TYPE :			
						return "GridType";
					case enumLastKey.CKEY_BUILDING_TYPE :		
						return "BuildingType";
					case enumLastKey.CKEY_MEDIA_TYPE :			
						return "MediaTypes";
					case enumLastKey.CKEY_ACCOUNT_CODE :		
						return "AccountCode";
					case enumLastKey.CKEY_DOC_COPY :			
						return "DocumentCopy";
					case enumLastKey.CKEY_WORK_IDENTIFIED :		
						return "WorkIdentified";
					case enumLastKey.CKEY_WORK_CODE :			
						return "WorkIdentified";
					case enumLastKey.CKEY_TIME_STAGE :			
						return "StageCodes";
					case enumLastKey.CKEY_PORDER_DETAIL :		
						return "POrderDetail";
					case enumLastKey.CKEY_EVENTLOG :			
						return "EventLog";
					case enumLastKey.CKEY_BOOKING :				
						return "BookingDetail";
					case enumLastKey.CKEY_BOOKING_DELEGATE :	
						return "BookingDelegate";
					case enumLastKey.CKEY_BOOKING_FACILITY :	
						return "BookingFacility";
					case enumLastKey.CKEY_BOOKING_PREPARATION :	
						return "BookinPreparation";
					case enumLastKey.CKEY_BOOKING_MENU :		
						return "BookingMenu";
					case enumLastKey.CKEY_BOOKING_MENU_ITEM :	
						return "BookingMenuItem";
					case enumLastKey.CKEY_BOOKING_LAYOUT :		
						return "BookingLayout";
					case enumLastKey.CKEY_BOOKING_FACILITY_TYPE :	
						return "BookingFacilityType";
					case enumLastKey.CKEY_EXPORT_BATCH1	:		
						return "LastKey";
					case enumLastKey.CKEY_EXPORT_BATCH2	:		
						return "LastKey";
					case enumLastKey.CKEY_PERIODEND_REPORT :	
						return "PeriodEndReport";
					case enumLastKey.CKEY_HISTORYLOG :			
						return "HistoryLog";
					case enumLastKey.CKEY_COMMSLOG :			
						return "CommsLog";
					case enumLastKey.CKEY_USER_DEFINED_FIELD:	
						return "UserDefinedField";
					case enumLastKey.CKEY_USER_DEFINED_DATA :	
						return "UserDefinedData";
					case enumLastKey.CKEY_STOCK :				
						return "Stock";
					case enumLastKey.CKEY_SUPPLIER_PART	:		
						return "SupplierParts";
					case enumLastKey.CKEY_ASSIGNED_PART	:		
						return "AssignedParts";
					case enumLastKey.CKEY_STOCK_MOVEMENT :		
						return "StockMovements";
					case enumLastKey.CKEY_ACTUAL_PART	:		
						return "ActualPart";
					case enumLastKey.CKEY_ORDER_REF		:		
						return "OrderRef";
					case enumLastKey.CKEY_ORDER_MIN	:			
						return "OrderType";
					case enumLastKey.CKEY_ORDER_MAX	:			
						return "OrderType";
					case enumLastKey.CKEY_CONTRACT_DETAIL :		
						return "ContractDetail";
					case enumLastKey.CKEY_CONTRACT_LOCATION :	
						return "ContractLocation";
					case enumLastKey.CKEY_CONTRACT_CATEGORY :	
						return "ContracCategory";
					case enumLastKey.CKEY_CONTRACT_CATEGORY_LOCATION :	
						return "ContractCategoryLocation";
					case enumLastKey.CKEY_CONTRACT_DOCUMENT :	
						return "ContractDocument";
					case enumLastKey.CKEY_CLIENT :				
						return "Client";
					case enumLastKey.CKEY_PMREPORT_HEADER :		
						return "PMScheduleHeader";
					case enumLastKey.CKEY_BATCH	:				
						return "Batch";
					case enumLastKey.CKEY_BOOKING_BLOCK :		
						return "BookingBlock";
					case enumLastKey.CKEY_BOOKING_LOG :			
						return "BookingLog";
					case enumLastKey.CKEY_CONTRACTOR_ADDRESS :	
						return "ContractorAddress";
					case enumLastKey.CKEY_INVOICE_LINE_ITEM :	
						return "InvoiceLineItem";
					case enumLastKey.CKEY_DRAW_OBJECT :			
						return "DrawObject";
					case enumLastKey.CKEY_PERSONNEL :			
						return "Personnel";
					case enumLastKey.CKEY_SALES_INVOICE :		
						return "SalesInvoice";
					case enumLastKey.CKEY_SALES_INVOICE_LINE_ITEM :	
						return "SalesInvoiceLineItem";
					case enumLastKey.CKEY_CUSTOMER :			
						return "Customer";
					case enumLastKey.CKEY_CERTIFICATE :			
						return "Invoice";
					case enumLastKey.CKEY_SUPPLIER_DISCOUNT :	
						return "SupplierDiscount";
					case enumLastKey.CKEY_PART_GROUP :			
						return "PartGroup";
					case enumLastKey.CKEY_LOOKUP_TYPE :			
						return "LookupType";
					case enumLastKey.CKEY_LOOKUP_DATA :			
						return "LookupData";
					case enumLastKey.CKEY_ADDRESS :				
						return "Address";
					case enumLastKey.CKEY_EVENT_TYPE :			
						return "EventType";
					case enumLastKey.CKEY_TEMPLATE :			
						return "TemplateRecord";
					case enumLastKey.CKEY_ACTUAL_LABOUR :		
						return "ActualLabour";
					case enumLastKey.CKEY_APPLICATION :			
						return "Application";
					case enumLastKey.CKEY_EXPENSE_TYPE :		
						return "ExpenseType";
					case enumLastKey.CKEY_TEXTGROUP :			
						return "TextSelectionGroup";
					case enumLastKey.CKEY_TEXTITEM :			
						return "TextSelection";
					case enumLastKey.CKEY_SALESINVOICETYPE :	
						return "SalesInvoiceType";
					case enumLastKey.CKEY_PEOPLE :			    
						return "People";
					case enumLastKey.CKEY_VISITOR :			    
						return "Visitor";
					case enumLastKey.CKEY_DELEGATE :			
						return "Delegate";
					case enumLastKey.CKEY_VISITOR_STATUS :		
						return "VisitorStatus";
					case enumLastKey.CKEY_ACTIVITY :			
						return "Activity";
					case enumLastKey.CKEY_PEOPLE_ACTIVITY :		
						return "PeopleActivity";
					case enumLastKey.CKEY_CATERING :			
						return "Catering";
					case enumLastKey.CKEY_PEOPLE_GROUP :		
						return "PeopleGroup";
					case enumLastKey.CKEY_PEOPLE_GROUPED :		
						return "PeopleGrouped";
					case enumLastKey.CKEY_PEOPLE_PERMISSION :	
						return "PeoplePermission";
					case enumLastKey.CKEY_MESSAGE :			    
						return "Message";
					case enumLastKey.CKEY_ROLE :	       	        
						return "Role";
                    case enumLastKey.CKEY_REQUEST_MIN :			
						return "RequestType";
                    case enumLastKey.CKEY_REQUEST_MAX :			
						return "RequestType";
                    case enumLastKey.CKEY_QUESTIONNAIRE_TYPE :	
						return "QuestionnaireType";
                    case enumLastKey.CKEY_QUESTIONNAIRE :	    
						return "Questionnaire";
                    case enumLastKey.CKEY_QUESTION :	        
						return "Question";
                    case enumLastKey.CKEY_QUESTIONNAIRE_INSTANCE :			
						return "QuestionnaireInstance";
                    case enumLastKey.CKEY_QUESTION_RESULT :			
						return "QuestionResult";
					default :
						return "";
				}
			}
		}
	}
}
