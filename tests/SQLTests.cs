using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using csharpdata;
using Xunit;

namespace tests
{
	// Starts the SQL Server stand-in in-process on a free port with a new database file,
	// and fills table Items with 7 rows.
	public class StandIn
	{
		/// <summary>
		/// The field initializer runs before the constructor body, so the server is already
		/// listening when CreateTable connects; Start(0, …) returns the free port it bound, and
		/// that port goes into the connection string.
		/// </summary>
		public readonly string sConnection = "Server=127.0.0.1," + stubs.SqlServer.Start(0, Path.GetTempFileName()) + ";User ID=test;Password=test";

		public StandIn()
		{
			// On a new table the identity column numbers the seven rows 1 to 7, which the ID
			// assertions below depend on.
			SQLTests.CreateTable(new SQL(sConnection), "Items", 7);
		}
	}

	public class SQLTests : IClassFixture<StandIn>
	{
		readonly string sConnection;
		readonly SQL oSQL;

		public SQLTests(StandIn oStandIn)
		{
			sConnection = oStandIn.sConnection;
			oSQL = new SQL(sConnection);
		}

		// Row i: Name "n<i>", Amount 2 * i, Active when i is odd, Added 2026-01-0<i> 10:30, Note by default "none".
		public static void CreateTable(SQL oSQL, string sTable, int iRows)
		{
			// Failure.Exception makes a setup error throw at once instead of showing up later as a
			// wrong assertion.
			oSQL.ExecuteSQL("create table " + sTable + " (ID int identity(1,1) primary key, Name nvarchar(50), Amount float, Active bit, Added datetime, Note nvarchar(20) default 'none')", SQL.Failure.Exception);
			for (int i = 1; i <= iRows; i++)
				oSQL.ExecuteSQL("insert into " + sTable + " (Name, Amount, Active, Added) values ('n" + i + "', " + 2 * i + ", " + i % 2 + ", '2026-01-0" + i + " 10:30:00')", SQL.Failure.Exception);
		}

		static object[] Column(DataTable oTable)
		{
			// Takes the first column of every row, so one assertion can compare a whole column as
			// an array.
			return oTable.Rows.Cast<DataRow>().Select(oRow => oRow[0]).ToArray();
		}

		[Fact]
		public void GetConnection_KeepsOneOpenConnection_AndFailsAsAsked()
		{
			SqlConnection oConnection = oSQL.GetConnection(SQL.Failure.Exception);
			Assert.NotNull(oSQL.GetDataTable("select * from Items"));
			Assert.Equal(ConnectionState.Open, oConnection.State);
			// The second call must hand back the very same connection object, still open after a
			// query ran on it.
			Assert.Same(oConnection, oSQL.GetConnection(SQL.Failure.Exception));

			// Binding port 0 and then stopping the listener yields a port with nothing listening.
			// Connect Timeout=2 keeps the failing attempts short.
			TcpListener oListener = new TcpListener(IPAddress.Loopback, 0);
			oListener.Start();
			string sUnreachable = "Server=127.0.0.1," + ((IPEndPoint)oListener.LocalEndpoint).Port + ";User ID=test;Password=test;Connect Timeout=2";
			oListener.Stop();
			// The same failure gives null under Silent and a SqlException under Exception.
			Assert.Null(new SQL(sUnreachable).GetConnection(SQL.Failure.Silent));
			Assert.Throws<SqlException>(() => new SQL(sUnreachable).GetConnection(SQL.Failure.Exception));
		}

		[Fact]
		public void GetDataTable_ReturnsRows_AndBadSqlFailsAsAsked()
		{
			Assert.Equal(new object[] { 1, 2, 3, 4, 5, 6, 7 }, Column(oSQL.GetDataTable("select ID from Items order by ID")));
			// Without a Failure argument, a bad query yields null rather than throwing.
			Assert.Null(oSQL.GetDataTable("select * from NoSuchTable"));
			Assert.Throws<SqlException>(() => oSQL.GetDataTable("select * from NoSuchTable", SQL.Failure.Exception));
			Assert.Equal(new object[] { "n3" }, Column(oSQL.GetDataTable("select Name from Items where ID = 3")));
		}

		[Fact]
		public void GetDataRow_ReturnsFirstRow_OrNull()
		{
			// Ordering by ID descending puts row 7 first: Amount 14.0, Active true because 7 is
			// odd, and Note 'none' from the default.
			Assert.Equal(new object[] { 7, "n7", 14.0, true, new DateTime(2026, 1, 7, 10, 30, 0), "none" }, oSQL.GetDataRow("select * from Items order by ID desc").ItemArray);
			Assert.Null(oSQL.GetDataRow("select * from Items where ID = 0"));
		}

		[Fact]
		public void GetScalar_ReturnsValueInItsType_OrTheDefault()
		{
			// The type of the default picks the result type: count(*) comes back as int 7 here and
			// as double 7.0 with default 0.0 below.
			Assert.Equal(7, oSQL.GetScalar("select count(*) from Items", 0));
			Assert.Equal(6.0, oSQL.GetScalar("select Amount from Items where ID = 3", 0.0));
			Assert.True(oSQL.GetScalar("select Active from Items where ID = 3", false));
			Assert.Equal(new DateTime(2026, 1, 3, 10, 30, 0), oSQL.GetScalar("select Added from Items where ID = 3", DateTime.MinValue));
			Assert.Equal("n3", oSQL.GetScalar("select Name from Items where ID = 3"));
			// No row, a missing table, and an aggregate over no rows, which is NULL, all give the
			// default that was passed.
			Assert.Equal(-1, oSQL.GetScalar("select ID from Items where ID = 0", -1));
			Assert.Equal("default", oSQL.GetScalar("select Name from NoSuchTable", "default"));
			Assert.Equal(-1, oSQL.GetScalar("select max(ID) from Items where ID = 0", -1));
			Assert.Equal("default", oSQL.GetScalar("select max(Name) from Items where ID = 0", "default"));
			Assert.Equal(7.0, oSQL.GetScalar("select count(*) from Items", 0.0));
		}

		[Fact]
		public void ExecuteSQL_ChangesData_AndBadSqlFailsAsAsked()
		{
			CreateTable(oSQL, "Statements", 2);
			oSQL.ExecuteSQL("update Statements set Name = 'changed' where ID = 2");
			Assert.Equal(new object[] { "n1", "changed" }, Column(oSQL.GetDataTable("select Name from Statements order by ID")));
			// Without a Failure argument, bad SQL must not throw; the same statement with
			// Failure.Exception must throw.
			oSQL.ExecuteSQL("update NoSuchTable set Name = 'x'");
			Assert.Throws<SqlException>(() => oSQL.ExecuteSQL("update NoSuchTable set Name = 'x'", SQL.Failure.Exception));
		}

		[Fact]
		public void InsertDataRow_ReturnsEachNewRowWithKeyAndDefault()
		{
			CreateTable(oSQL, "Inserts", 0);
			// The empty table still supplies the four columns for NewRow.
			DataRow oInput = oSQL.GetDataTable("select Name, Amount, Active, Added from Inserts").NewRow();
			oInput.ItemArray = new object[] { "first", 1.5, true, new DateTime(2026, 2, 1, 8, 0, 0) };
			// The returned row holds the generated ID and the Note default as well as the input
			// values. The same input row is reused, so the second result must still show ID 2 and
			// its own values.
			DataRow oFirst = oSQL.InsertDataRow(oInput, "Inserts", "ID", "Name, Amount, Active, Added");
			oInput.ItemArray = new object[] { "second", 2.5, false, new DateTime(2026, 2, 2, 8, 0, 0) };
			DataRow oSecond = oSQL.InsertDataRow(oInput, "Inserts", "ID", "Name, Amount, Active, Added");
			Assert.Equal(new object[] { 1, "first", 1.5, true, new DateTime(2026, 2, 1, 8, 0, 0), "none" }, oFirst.ItemArray);
			Assert.Equal(new object[] { 2, "second", 2.5, false, new DateTime(2026, 2, 2, 8, 0, 0), "none" }, oSecond.ItemArray);
		}

		[Fact]
		public void UpdateDataRow_StoresChangedColumnsOfThatRowOnly()
		{
			CreateTable(oSQL, "Updates", 3);
			DataRow oRow = oSQL.GetDataRow("select * from Updates where ID = 2");
			oRow["Name"] = "changed";
			oRow["Active"] = true;
			Assert.True(oSQL.UpdateDataRow(oRow, "Updates", "ID"));
			// No row has ID 9, so this update changes nothing and must report false.
			oRow["ID"] = 9;
			Assert.False(oSQL.UpdateDataRow(oRow, "Updates", "ID"));
			DataTable oTable = oSQL.GetDataTable("select Name, Amount, Active from Updates order by ID");
			// Rows 1 and 3 keep their values, Active true since 1 and 3 are odd. Row 2 shows only
			// the two changed columns; Amount stays at 4.0.
			Assert.Equal(new object[] { "n1", 2.0, true }, oTable.Rows[0].ItemArray);
			Assert.Equal(new object[] { "changed", 4.0, true }, oTable.Rows[1].ItemArray);
			Assert.Equal(new object[] { "n3", 6.0, true }, oTable.Rows[2].ItemArray);
		}

		[Fact]
		public void GetRecords_ReturnsOnePage_AndTheCountOfAllRows()
		{
			int iTotalRows = 0;
			// Pages count from 0, so page 1 of three rows skips IDs 1 to 3 and returns 4, 5 and 6;
			// the total still counts all seven rows.
			Assert.Equal(new object[] { 4, 5, 6 }, Column(oSQL.GetRecords("select ID from Items order by ID", 1, 3, ref iTotalRows)));
			Assert.Equal(7, iTotalRows);
		}

		[Fact]
		public void BuildSelectSQL_And_BuildCountSQL()
		{
			Assert.Equal("select ID, Name from Items WHERE ID in (1,2) AND Active = 1 order by Name,ID", oSQL.BuildSelectSQL("Items", "ID", "1,2", "ID, Name", "Active = 1", "Name"));
			Assert.Equal("select * from Items order by ID desc", oSQL.BuildSelectSQL("Items", "ID", "", "*", "", "ID desc"));
			Assert.Equal("select top 3 * from Items WHERE Active = 1 order by ID", oSQL.BuildSelectSQL("Items", "ID", "", "*", "Active = 1", "", 3));
			// For page 2 of three rows the expected SQL skips the first 2 × 3 = 6 keys through a
			// "not in (select top 6 …)" subquery that repeats the filter.
			Assert.Equal("select top 3 * from Items WHERE Active = 1 AND ID not in (select top 6 ID from Items WHERE Active = 1 order by ID) order by ID", oSQL.BuildSelectSQL("Items", "ID", "", "*", "Active = 1", "", 3, 2));
			Assert.Equal("select top 3 * from Items WHERE ID not in (select top 3 ID from Items order by ID) order by ID", oSQL.BuildSelectSQL("Items", "ID", "", "*", "", "", 3, 1));
			string sCount = oSQL.BuildCountSQL("Items", "ID", "1,2,3", "Active = 1");
			Assert.Equal("select count(ID) from Items where ID in (1,2,3) and Active = 1", sCount);
			// Of IDs 1, 2 and 3 only the odd ones, 1 and 3, are active, so the count is 2.
			Assert.Equal(2, oSQL.GetScalar(sCount, 0));
		}

		[Fact]
		public void GetDefaultViewList_ReturnsTheRowsOfALaterPage()
		{
			// The active rows are 1, 3, 5 and 7, so page 1 with two rows per page holds 5 and 7.
			Assert.Equal(new object[] { 5, 7 }, Column(oSQL.GetDefaultViewList("Items", "ID", "", "ID, Name", "Active = 1", "", 2, 1)));
		}

		[Fact]
		public void GetNextKey_CountsEachKeyTypeOnItsOwn()
		{
			oSQL.ExecuteSQL(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "LastKey.sql")), SQL.Failure.Exception);
			SQL.LastKey oLastKey = new SQL.LastKey(sConnection);
			// Each key type keeps its own counter in table LastKey: request keys go 1 then 2, and
			// the first booking key is 1.
			Assert.Equal(1, oLastKey.GetNextKey(SQL.LastKey.enumLastKey.CKEY_REQUEST));
			Assert.Equal(2, oLastKey.GetNextKey(SQL.LastKey.enumLastKey.CKEY_REQUEST));
			Assert.Equal(1, oLastKey.GetNextKey(SQL.LastKey.enumLastKey.CKEY_BOOKING));
			DataTable oTable = oSQL.GetDataTable("select Type, LastKey, TableName from LastKey order by Type");
			Assert.Equal(new object[] { 10, 2, "Request" }, oTable.Rows[0].ItemArray);
			Assert.Equal(new object[] { 770, 1, "BookingDetail" }, oTable.Rows[1].ItemArray);

			// two callers at once, each with its own connection, get each key once
			Func<object[]> fKeys = () =>
			{
				SQL.LastKey oKeys = new SQL.LastKey(sConnection);
				return Enumerable.Range(0, 20).Select(i => oKeys.GetNextKey(SQL.LastKey.enumLastKey.CKEY_ROLE)).ToArray();
			};
			// LongRunning gives each task its own thread, so both callers really run at once, each
			// through its own LastKey and connection.
			object[][] aKeys = Task.WhenAll(Task.Factory.StartNew(fKeys, TaskCreationOptions.LongRunning), Task.Factory.StartNew(fKeys, TaskCreationOptions.LongRunning)).Result;
			// Forty calls in all must yield exactly 1 to 40, so no key is handed out twice or
			// skipped.
			Assert.Equal(Enumerable.Range(1, 40).Cast<object>(), aKeys[0].Concat(aKeys[1]).OrderBy(o => o));
		}
	}
}
