using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SQLite;
using System.Reflection;
using Velvarel.Core;
using Velvarel.Core.Synchronization;

namespace Velvarel.Node
{
	internal class SQLiteUtil : ISQLiteUtil
	{
		internal static ISQLiteUtil Instance
		{
			get { return instance; }
			set { instance = value; }
		}

		/// <summary>
		/// Provides case insensitive string comparison for select queries.
		/// </summary>
		[SQLiteFunction(Name = "UTF8CI", FuncType = FunctionType.Collation)]
		public class CaseInsensitiveCollation : SQLiteFunction
		{
			public override int Compare(string x, string y)
			{
				// Ordinal comparison ignores case without culture rules, so results do not depend
				// on the current culture.
				return string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
			}
		}

		/// <summary>
		/// Building the instance in the static initializer registers the collation once, when the
		/// type is first used. Replacing Instance later changes only which object executes the
		/// static helpers' commands.
		/// </summary>
		private static ISQLiteUtil instance = new SQLiteUtil();

		private SQLiteUtil()
		{
			// Register the UTF8 case insensitive collation as the default for string comparisons.
			SQLiteFunction.RegisterFunction(typeof(CaseInsensitiveCollation));
		}

		/// <summary>
		/// Execute a command against the database.
		/// </summary>
		/// <param name="conn">Connection to use.</param>
		/// <param name="sql">SQL to run against the database.</param>
		/// <param name="parameters">Anonymous type where property names and values specify named parameters. Pass null for no parameters.</param>
		public static void ExecuteNonQuery(SQLiteConnection conn, string sql, object parameters)
		{
			using (SQLiteCommand sqlCommand = new SQLiteCommand(sql, conn))
			{
				if (parameters != null)
				{
					SetInputParameters(sqlCommand.Parameters, parameters);
				}

				Instance.ExecuteNonQuery(sqlCommand);
			}
		}

		/// <summary>
		/// Execute a SELECT command and return the reader for each row returned.
		/// </summary>
		/// <param name="conn">Connection to use.</param>
		/// <param name="sql">SQL to run against the database.</param>
		/// <param name="parameters">Anonymous type where property names and values specify named parameters. Pass null for no parameters.</param>
		/// <returns>The SQLiteDataReader for the SQL command.</returns>
		public static IEnumerable<SQLiteDataReader> ExecuteReader(SQLiteConnection conn, string sql, object parameters = null)
		{
			using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
			{
				if (parameters != null)
				{
					SetInputParameters(cmd.Parameters, parameters);
				}

				using (SQLiteDataReader rdr = Instance.ExecuteReader(cmd))
				{
					while (rdr.Read())
					{
						// The same reader object is yielded for every row, so read its values
						// before moving to the next row. No query runs until the result is
						// enumerated. The reader and command are disposed when enumeration ends or
						// the enumerator is disposed.
						yield return rdr;
					}
				}
			}
		}

		public void OpenConnection(SQLiteConnection conn)
		{
			conn.Open();
		}

		public int ExecuteNonQuery(SQLiteCommand cmd)
		{
			return cmd.ExecuteNonQuery();
		}

		public SQLiteDataReader ExecuteReader(SQLiteCommand cmd)
		{
			return cmd.ExecuteReader();
		}

		public static long GetSafeInt64(object result)
		{
			// A NULL scalar, such as an aggregate over no rows, is read as 0.
			return result is DBNull ? 0L : Convert.ToInt64(result);
		}

		public static string GetConnectionString(string databaseFile)
		{
			SQLiteConnectionStringBuilder builder = new SQLiteConnectionStringBuilder();
			builder.DataSource = databaseFile;
			builder.Pooling = false;
			builder.DefaultTimeout = 30; // in seconds
			builder.DateTimeFormat = SQLiteDateFormats.ISO8601;
			builder.BinaryGUID = true;
			builder.DefaultIsolationLevel = IsolationLevel.ReadCommitted;
			builder.JournalMode = SQLiteJournalModeEnum.Persist;
			builder.SyncMode = SynchronizationModes.Full;
			builder.UseUTF16Encoding = false;

			var connectionString = builder.ToString();

			// The datetimekind=utc option makes DateTime values read back with Kind set to UTC.
			return connectionString + ";datetimekind=utc";
		}

		/// <summary>
		/// Execute statements form an embedded resource file against the database.
		/// </summary>
		/// <param name="conn">Connection to use.</param>
		/// <param name="resourceName">Full resource name for the embedded resource, including namespace.</param>
		public static void ExecuteScriptResource(SQLiteConnection conn, string resourceName)
		{
			// Begin a transaction - this is needed to avoid a SQLiteToken error on execution.
			using (SQLiteTransaction tran = conn.BeginTransaction())
			{
				using (SQLiteCommand cmd = new SQLiteCommand(conn))
				{
					// The resource is looked up in the assembly of the method calling this one, so
					// the caller must be in the assembly that embeds the script.
					cmd.CommandText = ResourceUtil.GetEmbeddedResourceAsString(Assembly.GetCallingAssembly(), resourceName);
					cmd.ExecuteNonQuery();
				}

				// If execution throws, the transaction is disposed uncommitted and rolled back.
				tran.Commit();
			}
		}

		public static void InsertSchemaVersion(SQLiteConnection conn, Version schemaVersion)
		{
			using (SQLiteTransaction tran = conn.BeginTransaction())
			{
				using (SQLiteCommand cmd = new SQLiteCommand(conn))
				{
					cmd.CommandText = "INSERT INTO SchemaVersion VALUES(@Major, @Minor)";
					cmd.Parameters.AddWithValue("@Major", schemaVersion.Major);
					cmd.Parameters.AddWithValue("@Minor", schemaVersion.Minor);
					cmd.ExecuteNonQuery();
				}

				tran.Commit();
			}
		}

		/// <summary>
		/// Determines the latest schema version, creates the SchemaVersion table if it does not exist (for -who knows why- historical reasons)
		/// </summary>
		/// <param name="conn">Connection to use for this check.</param>
		/// <returns>The last schema version.</returns>
		public static Version GetLatestSchemaVersion(SQLiteConnection conn)
		{
			// The result stays 0.0 when the table is missing or has no rows.
			Version lastVersion = new Version(0, 0);

			bool schemaTableDoesNotExist = false;

			using (SQLiteCommand cmd = new SQLiteCommand(conn))
			{
				cmd.CommandText = "SELECT MajorVersion, MinorVersion FROM SchemaVersion ORDER BY MajorVersion DESC, MinorVersion DESC LIMIT 1";
				try
				{
					using (SQLiteDataReader rdr = cmd.ExecuteReader())
					{
						if (rdr.Read())
						{
							lastVersion = new Version(rdr.GetInt32(0), rdr.GetInt32(1));
						}
					}
				}
				catch (SQLiteException)
				{
					// Any SQLiteException here is taken to mean the table is missing.
					schemaTableDoesNotExist = true;
				}
			}

			// If the SchemaVersion table does not exist, add it now.
			if (schemaTableDoesNotExist)
			{
				using (SQLiteTransaction tran = conn.BeginTransaction())
				{
					using (SQLiteCommand cmd = new SQLiteCommand(conn))
					{
						cmd.CommandText =
							"CREATE TABLE SchemaVersion (" +
							"MajorVersion INTEGER NOT NULL, " +
							"MinorVersion INTEGER NOT NULL);";
						cmd.ExecuteNonQuery();
					}

					tran.Commit();
				}
			}

			return lastVersion;
		}

		/// <summary>
		/// Converts a list of hashes to a byte array.
		/// </summary>
		/// <param name="hashes">The hashes to convert to a byte array.</param>
		/// <param name="hashSize">The size in bytes of each individual hash.</param>
		/// <returns>A byte array containing all hashes.</returns>
		public static byte[] SerializeHashes(IList<byte[]> hashes, int hashSize)
		{
			if (null != hashes)
			{
				// Every hash must have at least hashSize bytes, and any extra bytes are ignored.
				// For example, 3 hashes of 20 bytes give 60 bytes. An empty list gives an empty
				// array, which deserializes back to null.
				byte[] inData = new byte[hashSize * hashes.Count];
				int offset = 0;

				foreach (byte[] crc in hashes)
				{
					Buffer.BlockCopy(crc, 0, inData, offset, hashSize);
					offset += hashSize;
				}

				return inData;
			}

			return null;
		}

		/// <summary>
		/// Converts a byte array to a list of hashes.
		/// </summary>
		/// <param name="serializedHashes">The byte array containing the hashes to convert.</param>
		/// <param name="hashSize">The size in bytes of each individual hash.</param>
		/// <returns>A list of hashes.</returns>
		public static IList<byte[]> DeserializeHashes(byte[] serializedHashes, int hashSize)
		{
			// The length must be a multiple of hashSize. For example, 60 bytes with hashSize 20
			// gives 3 hashes, and 61 bytes throws. A hashSize of 0 throws DivideByZeroException.
			if ((serializedHashes.LongLength % hashSize) != 0)
			{
				throw new ArgumentException(string.Format("Improper serialized hashes length: {0}", serializedHashes.LongLength), "serializedHashes");
			}

			long count = serializedHashes.LongLength / hashSize;
			if (0L < count)
			{
				// The conversion throws OverflowException if the count exceeds the Int32 range.
				List<byte[]> hashes = new List<byte[]>(Convert.ToInt32(count));
				for (int i = 0; i < count; i++)
				{
					byte[] data = new byte[hashSize];
					Buffer.BlockCopy(serializedHashes, i * hashSize, data, 0, hashSize);
					hashes.Add(data);
				}

				return hashes;
			}

			return null;
		}

		/// <summary>
		/// Sets the input parameters on a SQLiteParameterCollection.
		/// </summary>
		/// <param name="paramCollection">SQLiteParameterCollection to update.</param>
		/// <param name="o">Object containing parameters.</param>
		private static void SetInputParameters(SQLiteParameterCollection paramCollection, object o)
		{
			foreach (PropertyDescriptor descriptor in TypeDescriptor.GetProperties(o))
			{
				// Each public property becomes a parameter named @ plus the property name. For
				// example, new { Id = 5 } adds @Id with the value 5.
				paramCollection.Add(new SQLiteParameter("@" + descriptor.Name, descriptor.GetValue(o)));
			}
		}
	}
}
