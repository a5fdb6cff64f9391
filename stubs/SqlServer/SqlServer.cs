// Stand-in for SQL Server, for tests and the example only: it speaks the TDS wire protocol
// that System.Data.SqlClient talks on 127.0.0.1 and runs the SQL it is sent in SQLite,
// after rewriting the few T-SQL forms that SQLite lacks. Usage: SqlServer PORT FILE (port 0: a free one).
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace stubs
{
	public static class SqlServer
	{
		static readonly object oLock = new object();
		static readonly byte[] aCollation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
		const RegexOptions I = RegexOptions.IgnoreCase;

		static void Main(string[] args)
		{
			Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + Start(int.Parse(args[0]), args[1]));
			Thread.Sleep(Timeout.Infinite);
		}

		// Listens on the port (0 for a free one) and returns the port it bound.
		public static int Start(int iPort, string sFile)
		{
			TcpListener oListener = new TcpListener(IPAddress.Loopback, iPort);
			oListener.Start();
			new Thread(() =>
			{
				while (true)
				{
					TcpClient oClient = oListener.AcceptTcpClient();
					new Thread(() => Serve(oClient, sFile)) { IsBackground = true }.Start();
				}
			}) { IsBackground = true }.Start();
			return ((IPEndPoint)oListener.LocalEndpoint).Port;
		}

		static void Serve(TcpClient oClient, string sFile)
		{
			using (oClient)
			using (SqliteConnection oDb = new SqliteConnection("Data Source=" + sFile))
			{
				oDb.Open();
				Stream oStream = oClient.GetStream();
				try
				{
					while (true)
					{
						byte[] aHeader = new byte[8];
						MemoryStream oIn = new MemoryStream();
						do
						{
							oStream.ReadExactly(aHeader);
							byte[] aPart = new byte[(aHeader[2] << 8 | aHeader[3]) - 8];
							oStream.ReadExactly(aPart);
							oIn.Write(aPart);
						} while ((aHeader[1] & 1) == 0);
						MemoryStream oOut = new MemoryStream();
						BinaryWriter w = new BinaryWriter(oOut);
						// Every prelogin request gets the same fixed reply, whatever options the
						// client sent, while SQL Server answers with settings it negotiates.
						if (aHeader[0] == 0x12)
							w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 10, 0, 0, 0, 0, 0, 2 });
						else if (aHeader[0] == 0x10)
							Login(w);
						else
							lock (oLock)
								Run(w, oOut, oDb, oIn.ToArray(), aHeader[0] == 0x03);
						Send(oStream, oOut.ToArray());
					}
				}
				catch (EndOfStreamException) { }
				catch (IOException) { }
			}
		}

		static void Send(Stream oStream, byte[] aReply)
		{
			int i = 0;
			for (byte iPacket = 1; ; iPacket++)
			{
				int n = Math.Min(4088, aReply.Length - i);
				bool bLast = i + n == aReply.Length;
				oStream.Write(new byte[] { 4, (byte)(bLast ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, iPacket, 0 });
				oStream.Write(aReply, i, n);
				i += n;
				if (bLast)
					return;
			}
		}

		/// <summary>
		/// Every login succeeds, because the login packet is never read, so any user name and
		/// password are accepted; SQL Server rejects unknown logins.
		/// </summary>
		static void Login(BinaryWriter w)
		{
			Token(w, 0xE3, t => { t.Write((byte)7); t.Write((byte)5); t.Write(aCollation); t.Write((byte)0); });
			Token(w, 0xE3, t => { t.Write((byte)4); BVarChar(t, "4096"); BVarChar(t, "4096"); });
			Token(w, 0xAD, t => { t.Write((byte)1); t.Write(new byte[] { 0x74, 0, 0, 4 }); BVarChar(t, "SQL Server stand-in"); t.Write(new byte[] { 10, 0, 0, 0 }); });
			Done(w, 0xFD, 0, 0, 0);
		}

		// Runs a SQL batch or an sp_executesql RPC and writes its reply.
		static void Run(BinaryWriter w, MemoryStream oOut, SqliteConnection oDb, byte[] aIn, bool bRpc)
		{
			byte iDone = (byte)(bRpc ? 0xFF : 0xFD);
			int p = BitConverter.ToInt32(aIn, 0);
			try
			{
				using SqliteCommand oCommand = oDb.CreateCommand();
				string sSQL = null;
				if (!bRpc)
					sSQL = Encoding.Unicode.GetString(aIn, p, aIn.Length - p);
				else
				{
					int iName = BitConverter.ToUInt16(aIn, p);
					// The procedure name is skipped unread, so any RPC runs as if it were
					// sp_executesql, with its first parameter as the SQL text and its second
					// ignored; SQL Server runs the procedure that is named.
					p += (iName == 0xFFFF ? 4 : 2 + 2 * iName) + 2;
					for (int iParam = 0; p < aIn.Length; iParam++)
					{
						string sName = Encoding.Unicode.GetString(aIn, p + 1, 2 * aIn[p]);
						p += 1 + 2 * aIn[p];
						bool bDefault = (aIn[p++] & 2) != 0;
						object oValue = ReadValue(aIn, ref p);
						if (iParam == 0)
							sSQL = (string)oValue;
						else if (iParam > 1 && bDefault)
							throw new Exception("The parameterized query expects the parameter '" + sName + "', which was not supplied.");
						else if (iParam > 1)
							oCommand.Parameters.AddWithValue(sName, oValue ?? DBNull.Value);
					}
				}
				// Under SET FMTONLY ON the statement is still executed, inside a transaction that
				// is rolled back when disposed, and only column metadata is sent back; SQL Server
				// returns the metadata without executing the statement.
				bool bFormatOnly = Regex.IsMatch(sSQL, @"SET\s+FMTONLY\s+ON", I);
				using SqliteTransaction oTransaction = bFormatOnly ? oDb.BeginTransaction() : null;
				oCommand.Transaction = oTransaction;
				oCommand.CommandText = Translate(sSQL);
				using SqliteDataReader oReader = oCommand.ExecuteReader();
				for (bool bMore = oReader.FieldCount > 0; bMore; bMore = oReader.NextResult())
					WriteResult(w, oReader, bFormatOnly, iDone);
				if (oReader.RecordsAffected >= 0)
					Done(w, iDone, 0x11, 0xC5, oReader.RecordsAffected);
			}
			catch (Exception e)
			{
				w.Flush();
				oOut.SetLength(0);
				Token(w, 0xAA, t =>
				{
					// Every failure is sent as error number 50000 with severity 16 and the SQLite
					// message, not the error number SQL Server would give.
					t.Write(50000); t.Write((byte)1); t.Write((byte)16);
					byte[] aMessage = Encoding.Unicode.GetBytes(e.Message);
					t.Write((ushort)(aMessage.Length / 2)); t.Write(aMessage);
					BVarChar(t, "stand-in"); BVarChar(t, ""); t.Write(0);
				});
				Done(w, (byte)(bRpc ? 0xFE : 0xFD), 2, 0, 0);
				return;
			}
			if (bRpc)
			{
				w.Write((byte)0x79); w.Write(0);
			}
			Done(w, (byte)(bRpc ? 0xFE : 0xFD), 0, 0, 0);
		}

		// The T-SQL that the library and its callers send, in SQLite's words.
		static string Translate(string sSQL)
		{
			sSQL = Regex.Replace(sSQL, @"SET\s+(FMTONLY|NO_BROWSETABLE)\s+(ON|OFF)\s*;?", "", I);
			sSQL = Regex.Replace(sSQL, @"Scope_Identity\s*\(\s*\)", "last_insert_rowid()", I);
			sSQL = Regex.Replace(sSQL, @"^(\s*insert\s+)(?!into\b)", "$1into ", I);
			sSQL = Regex.Replace(sSQL, @"\bint\s+identity\s*\(\s*\d+\s*,\s*\d+\s*\)\s+primary\s+key", "INTEGER PRIMARY KEY AUTOINCREMENT", I);
			for (Match m; (m = Regex.Match(sSQL, @"\bselect\s+top\s+(\d+)\s+", I)).Success; )
			{
				int i = m.Index + m.Length;
				for (int iDepth = 0; i < sSQL.Length && !(iDepth == 0 && (sSQL[i] == ')' || sSQL[i] == ';')); i++)
				{
					if (sSQL[i] == '\'' && sSQL.IndexOf('\'', i + 1) > 0)
						i = sSQL.IndexOf('\'', i + 1);
					iDepth += sSQL[i] == '(' ? 1 : sSQL[i] == ')' ? -1 : 0;
				}
				sSQL = sSQL.Insert(i, " LIMIT " + m.Groups[1].Value).Remove(m.Index, m.Length).Insert(m.Index, "select ");
			}
			return sSQL;
		}

		static object ReadValue(byte[] a, ref int p)
		{
			byte iType = a[p++];
			if (iType == 0xE7 || iType == 0xA7)
			{
				Encoding oEncoding = iType == 0xE7 ? Encoding.Unicode : Encoding.Latin1;
				bool bMax = BitConverter.ToUInt16(a, p) == 0xFFFF;
				p += 7;
				int n = BitConverter.ToUInt16(a, p);
				if (!bMax)
				{
					p += 2;
					return n == 0xFFFF ? null : oEncoding.GetString(a, (p += n) - n, n);
				}
				bool bNull = BitConverter.ToInt64(a, p) == -1;
				MemoryStream oText = new MemoryStream();
				for (p += 8; !bNull && (n = BitConverter.ToInt32(a, p)) > 0; p += n)
					oText.Write(a, p += 4, n);
				p += bNull ? 0 : 4;
				return bNull ? null : oEncoding.GetString(oText.ToArray());
			}
			int iLength = a[++p];
			p += 1 + iLength;
			int i = p - iLength;
			if (iLength == 0)
				return null;
			switch (iType)
			{
				case 0x26: return iLength == 8 ? BitConverter.ToInt64(a, i) : iLength == 4 ? BitConverter.ToInt32(a, i) : iLength == 2 ? BitConverter.ToInt16(a, i) : a[i];
				case 0x68: return a[i] != 0;
				case 0x6D: return iLength == 8 ? BitConverter.ToDouble(a, i) : BitConverter.ToSingle(a, i);
				case 0x6F: return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(a, i)).AddTicks(BitConverter.ToUInt32(a, i + 4) * TimeSpan.TicksPerSecond / 300);
			}
			throw new NotSupportedException("The stand-in does not take parameters of type 0x" + iType.ToString("X2"));
		}

		// One result set: COLMETADATA, TABNAME, COLINFO, the rows, a DONE.
		static void WriteResult(BinaryWriter w, SqliteDataReader oReader, bool bFormatOnly, byte iDone)
		{
			DataTable oSchema = oReader.GetSchemaTable();
			int iCount = oReader.FieldCount;
			string[] aTypes = new string[iCount];
			List<object[]> aRows = new List<object[]>();
			for (int i = 0; i < iCount; i++)
				aTypes[i] = (oSchema.Rows[i]["DataTypeName"] as string ?? "").ToLower();
			while (!bFormatOnly && oReader.Read())
			{
				object[] aRow = new object[iCount];
				for (int i = 0; i < iCount; i++)
					aRow[i] = oReader.IsDBNull(i) ? null : Regex.IsMatch(aTypes[i], "date|time") ? oReader.GetDateTime(i) : oReader.GetValue(i);
				aRows.Add(aRow);
			}
			List<string> aTables = new List<string>();
			char[] aKinds = new char[iCount];
			w.Write((byte)0x81); w.Write((ushort)iCount);
			for (int i = 0; i < iCount; i++)
			{
				DataRow oColumn = oSchema.Rows[i];
				string sTable = oColumn["BaseTableName"] as string ?? "";
				if (sTable != "" && !aTables.Contains(sTable))
					aTables.Add(sTable);
				object oFirst = aRows.Count > 0 ? aRows[0][i] : null;
				string sType = aTypes[i];
				aKinds[i] = sType.Contains("bigint") ? 'l' : sType.Contains("int") ? 'i' : sType.Contains("bit") ? 'b'
					: Regex.IsMatch(sType, "float|real|double") ? 'f' : Regex.IsMatch(sType, "date|time") ? 'd'
					: sType != "" ? 's' : oFirst is long l ? (l == (int)l ? 'i' : 'l') : oFirst is double ? 'f' : 's';
				w.Write(0);
				w.Write((ushort)(1 | (sTable != "" ? 0x08 : 0) | (oColumn["IsAutoIncrement"] is true ? 0x10 : 0)));
				switch (aKinds[i])
				{
					case 'i': w.Write(new byte[] { 0x26, 4 }); break;
					case 'l': w.Write(new byte[] { 0x26, 8 }); break;
					case 'b': w.Write(new byte[] { 0x68, 1 }); break;
					case 'f': w.Write(new byte[] { 0x6D, 8 }); break;
					case 'd': w.Write(new byte[] { 0x6F, 8 }); break;
					default: w.Write((byte)0xE7); w.Write((ushort)8000); w.Write(aCollation); break;
				}
				BVarChar(w, oReader.GetName(i));
			}
			Token(w, 0xA4, t => aTables.ForEach(sTable => { t.Write((byte)1); t.Write((ushort)sTable.Length); t.Write(Encoding.Unicode.GetBytes(sTable)); }));
			Token(w, 0xA5, t =>
			{
				for (int i = 0; i < iCount; i++)
				{
					DataRow oColumn = oSchema.Rows[i];
					string sBase = oColumn["BaseColumnName"] as string ?? "";
					int iTable = aTables.IndexOf(oColumn["BaseTableName"] as string ?? "") + 1;
					bool bRenamed = iTable > 0 && sBase != oReader.GetName(i);
					t.Write((byte)(i + 1)); t.Write((byte)iTable);
					t.Write((byte)((iTable == 0 ? 0x04 : 0) | (oColumn["IsKey"] is true ? 0x08 : 0) | (bRenamed ? 0x20 : 0)));
					if (bRenamed)
						BVarChar(t, sBase);
				}
			});
			foreach (object[] aRow in aRows)
			{
				w.Write((byte)0xD1);
				for (int i = 0; i < iCount; i++)
					WriteValue(w, aKinds[i], aRow[i]);
			}
			Done(w, iDone, 0x11, 0xC1, aRows.Count);
		}

		static void WriteValue(BinaryWriter w, char cKind, object oValue)
		{
			if (cKind == 's')
			{
				byte[] aText = oValue == null ? null : Encoding.Unicode.GetBytes(Convert.ToString(oValue, CultureInfo.InvariantCulture));
				w.Write((ushort)(aText == null ? 0xFFFF : aText.Length));
				w.Write(aText ?? new byte[0]);
				return;
			}
			w.Write((byte)(oValue == null ? 0 : cKind == 'i' ? 4 : cKind == 'b' ? 1 : 8));
			if (oValue == null)
				return;
			switch (cKind)
			{
				case 'i': w.Write(Convert.ToInt32(oValue)); break;
				case 'l': w.Write(Convert.ToInt64(oValue)); break;
				case 'b': w.Write((byte)(Convert.ToInt64(oValue) != 0 ? 1 : 0)); break;
				case 'f': w.Write(Convert.ToDouble(oValue)); break;
				case 'd':
					DateTime dValue = (DateTime)oValue;
					w.Write((dValue.Date - new DateTime(1900, 1, 1)).Days);
					w.Write((uint)(dValue.TimeOfDay.Ticks * 300 / TimeSpan.TicksPerSecond));
					break;
			}
		}

		static void Token(BinaryWriter w, byte iToken, Action<BinaryWriter> fWrite)
		{
			MemoryStream oBody = new MemoryStream();
			fWrite(new BinaryWriter(oBody));
			w.Write(iToken); w.Write((ushort)oBody.Length); w.Write(oBody.ToArray());
		}

		static void Done(BinaryWriter w, byte iToken, ushort iStatus, ushort iCommand, long iRows)
		{
			w.Write(iToken); w.Write(iStatus); w.Write(iCommand); w.Write(iRows);
		}

		static void BVarChar(BinaryWriter w, string sText)
		{
			w.Write((byte)sText.Length); w.Write(Encoding.Unicode.GetBytes(sText));
		}
	}
}
