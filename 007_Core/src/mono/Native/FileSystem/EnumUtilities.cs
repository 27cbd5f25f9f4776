using System;
using System.IO;

namespace Velvarel.Core.FS
{
	static class EnumUtil
	{
		public static global::Alphaleonis.Win32.Filesystem.FileMode ToAlphaFileMode(FileMode mode)
		{
			switch(mode)
			{
				case FileMode.Append:
					throw new NotSupportedException("FileMode.Append not supported by AlphaFS");
				case FileMode.Create:
					return global::Alphaleonis.Win32.Filesystem.FileMode.Create;
				case FileMode.CreateNew:
					return global::Alphaleonis.Win32.Filesystem.FileMode.CreateNew;
				case FileMode.Open:
					return global::Alphaleonis.Win32.Filesystem.FileMode.Open;
				case FileMode.OpenOrCreate:
					return global::Alphaleonis.Win32.Filesystem.FileMode.OpenOrCreate;
				case FileMode.Truncate:
					return global::Alphaleonis.Win32.Filesystem.FileMode.Truncate;
				default:
					throw new ArgumentException();
			}
		}

		public static global::Alphaleonis.Win32.Filesystem.FileAccess ToAlphaFileAccess(FileAccess access)
		{
			switch (access)
			{
				case FileAccess.Read:
					return global::Alphaleonis.Win32.Filesystem.FileAccess.Read;
				case FileAccess.Write:
					return global::Alphaleonis.Win32.Filesystem.FileAccess.Write;
				case FileAccess.ReadWrite:
					return global::Alphaleonis.Win32.Filesystem.FileAccess.ReadWrite;
				default:
					throw new ArgumentException();
			}
		}

		public static global::Alphaleonis.Win32.Filesystem.FileShare ToAlphaFileShare(FileShare share)
		{
			if ((share & FileShare.Inheritable) == FileShare.Inheritable)
			{
				throw new NotSupportedException("AlphaFS doesn't support FileShare.Inheritable");
			}

			if(share == FileShare.None)
			{
				return global::Alphaleonis.Win32.Filesystem.FileShare.None;
			}

			global::Alphaleonis.Win32.Filesystem.FileShare fileShare = global::Alphaleonis.Win32.Filesystem.FileShare.None;

			if ((share & FileShare.Read) == FileShare.Read)
			{
				fileShare |= global::Alphaleonis.Win32.Filesystem.FileShare.Read;
			}

			if ((share & FileShare.Write) == FileShare.Write)
			{
				fileShare |= global::Alphaleonis.Win32.Filesystem.FileShare.Write;
			}

			if ((share & FileShare.Delete) == FileShare.Delete)
			{
				fileShare |= global::Alphaleonis.Win32.Filesystem.FileShare.Delete;
			}

			return fileShare;
		}
	}
}
