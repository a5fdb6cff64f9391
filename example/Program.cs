/*
 * Runs the csharpdata SQL helper end to end against the server named in args[0]. It recreates
 * table Item and runs the LastKey.sql script that sits beside the program. It adds rows with plain
 * SQL and with InsertDataRow, then lowers a price with UpdateDataRow. Last, it prints a page of
 * rows, the total price and two keys from SQL.LastKey.
 */
using System;
using System.Data;
using System.IO;
using csharpdata;

namespace example
{
	// Usage: Example "Server=127.0.0.1,PORT;User ID=…;Password=…"
	public class Program
	{
		public static void Main(string[] args)
		{
			SQL oSQL = new SQL(args[0]);
			oSQL.ExecuteSQL("drop table Item");
			oSQL.ExecuteSQL("create table Item (ID int identity(1,1) primary key, Name nvarchar(50), Price float, InStock bit default 1)");
			oSQL.ExecuteSQL(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "LastKey.sql")));
			oSQL.ExecuteSQL("insert into Item (Name, Price) values ('Hammer', 12.5)");
			oSQL.ExecuteSQL("insert into Item (Name, Price) values ('Saw', 20)");

			// Identity numbering starts at 1, so ID 0 matches no row and the query yields only the
			// Name and Price columns, which NewRow needs.
			DataRow oDataRow = oSQL.GetDataTable("select Name, Price from Item where ID = 0").NewRow();
			oDataRow["Name"] = "Drill";
			oDataRow["Price"] = 55.0;
			DataRow oInserted = oSQL.InsertDataRow(oDataRow, "Item", "ID", "Name, Price");
			Console.WriteLine("inserted: ID " + oInserted["ID"] + ", " + oInserted["Name"] + ", in stock " + oInserted["InStock"]);

			DataRow oSaw = oSQL.GetDataRow("select * from Item where Name = 'Saw'");
			oSaw["Price"] = 18.0;
			oSQL.UpdateDataRow(oSaw, "Item", "ID");

			int iTotalRows = 0;
			// Page 0 with two rows per page gives IDs 1 and 2; iTotalRows receives the count of
			// all rows, here 3.
			foreach (DataRow oRow in oSQL.GetRecords("select * from Item order by ID", 0, 2, ref iTotalRows).Rows)
				Console.WriteLine("row: " + oRow["ID"] + " " + oRow["Name"] + " " + oRow["Price"]);
			Console.WriteLine("rows in all: " + iTotalRows);
			// After the update the sum is 12.5 + 18 + 55 = 85.5, returned as a double because the
			// default is 0.0.
			Console.WriteLine("total price: " + oSQL.GetScalar("select sum(Price) from Item", 0.0));

			SQL.LastKey oLastKey = new SQL.LastKey(args[0]);
			Console.WriteLine("next request key: " + oLastKey.GetNextKey(SQL.LastKey.enumLastKey.CKEY_REQUEST));
			Console.WriteLine("next request key: " + oLastKey.GetNextKey(SQL.LastKey.enumLastKey.CKEY_REQUEST));
		}
	}
}
