/*
 * Extension methods read one column of the current SQLiteDataReader row as a typed value. Most of
 * them return null or the type's default for a database NULL rather than throwing. Packed hash
 * blobs are split into a list through SQLiteUtil.DeserializeHashes.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using Velvarel.Core.Synchronization;
using Velvarel.Core;

namespace Velvarel.Node
{
	internal static class SQLiteExtensions
	{
		public static string GetSafeString(this SQLiteDataReader rdr, int i)
		{
			return rdr.IsDBNull(i) ? null : rdr.GetString(i);
		}

		public static OverlayId GetOverlayId(this SQLiteDataReader rdr, int i)
		{
			byte[] bytes = ((byte[])rdr.GetValue(i));
			return new OverlayId(bytes);
		}

		public static VersionElement GetVersionElement(this SQLiteDataReader rdr, int i)
		{
			return rdr.IsDBNull(i) ? default(VersionElement) : new VersionElement(((byte[])rdr.GetValue(i)));
		}

		public static DateTime GetSafeDateTime(this SQLiteDataReader rdr, int i)
		{
			return rdr.IsDBNull(i) ? default(DateTime) : rdr.GetDateTime(i);
		}

		public static IList<byte[]> GetHashes(this SQLiteDataReader rdr, int i, int hashSize)
		{
			if (!rdr.IsDBNull(i))
			{
				// With a null buffer, GetBytes returns the blob's full length, which sizes the
				// array for the second call that copies it.
				long hashByteLength = rdr.GetBytes(i, 0, null, 0, 0);
				if (0L < hashByteLength)
				{
					byte[] data = new byte[hashByteLength];
					rdr.GetBytes(i, 0, data, 0, Convert.ToInt32(hashByteLength));
					return SQLiteUtil.DeserializeHashes(data, hashSize);
				}
			}

			// Both a NULL column and an empty blob yield null, not an empty list.
			return null;
		}

		public static byte[] GetByteArray(this SQLiteDataReader rdr, int i)
		{
			return rdr.IsDBNull(i) ? null : ((byte[]) rdr.GetValue(i));
		}
	}
}
