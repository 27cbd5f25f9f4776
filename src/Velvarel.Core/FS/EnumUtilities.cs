/*
 * Maps System.IO file mode, access and share values to the values passed to AlphaFS, and throws
 * for values it refuses. The methods hold no state, and any value outside the handled cases throws
 * instead of passing through.
 */
using System;
using System.IO;

namespace Velvarel.Core.FS
{
	static class EnumUtil
	{
		public static System.IO.FileMode ToAlphaFileMode(FileMode mode)
		{
			switch(mode)
			{
				// Append is rejected outright; every other named mode maps to the mode of the same
				// name.
				case FileMode.Append:
					throw new NotSupportedException("FileMode.Append not supported by AlphaFS");
				case FileMode.Create:
					return System.IO.FileMode.Create;
				case FileMode.CreateNew:
					return System.IO.FileMode.CreateNew;
				case FileMode.Open:
					return System.IO.FileMode.Open;
				case FileMode.OpenOrCreate:
					return System.IO.FileMode.OpenOrCreate;
				case FileMode.Truncate:
					return System.IO.FileMode.Truncate;
				default:
					// Reached only by a numeric value that matches no named mode.
					throw new ArgumentException();
			}
		}

		public static System.IO.FileAccess ToAlphaFileAccess(FileAccess access)
		{
			switch (access)
			{
				case FileAccess.Read:
					return System.IO.FileAccess.Read;
				case FileAccess.Write:
					return System.IO.FileAccess.Write;
				case FileAccess.ReadWrite:
					return System.IO.FileAccess.ReadWrite;
				default:
					throw new ArgumentException();
			}
		}

		public static System.IO.FileShare ToAlphaFileShare(FileShare share)
		{
			// Inheritable is rejected even when combined with other flags; for example,
			// Read|Inheritable throws.
			if ((share & FileShare.Inheritable) == FileShare.Inheritable)
			{
				throw new NotSupportedException("AlphaFS doesn't support FileShare.Inheritable");
			}

			if(share == FileShare.None)
			{
				return System.IO.FileShare.None;
			}

			// Only the Read, Write and Delete bits are copied; for example, ReadWrite sets both
			// Read and Write, and Read|Delete maps to Read|Delete.
			System.IO.FileShare fileShare = System.IO.FileShare.None;

			if ((share & FileShare.Read) == FileShare.Read)
			{
				fileShare |= System.IO.FileShare.Read;
			}

			if ((share & FileShare.Write) == FileShare.Write)
			{
				fileShare |= System.IO.FileShare.Write;
			}

			if ((share & FileShare.Delete) == FileShare.Delete)
			{
				fileShare |= System.IO.FileShare.Delete;
			}

			return fileShare;
		}
	}
}
