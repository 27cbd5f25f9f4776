/*
 * Wraps a directory so the rest of the program uses one type, whether it runs on Mono or not. On
 * Mono, each member forwards to System.IO.DirectoryInfo. Otherwise it forwards to AlphaFS's
 * DirectoryInfo, which is built from a long-form path, and results are turned back into regular
 * paths unless the caller passed a long path. Every member re-checks MonoUtil.IsRunningOnMono and
 * casts the shared instance field to the matching type, so that check must give the same answer
 * for the object's whole lifetime. Enumeration methods wrap each entry in this layer's
 * DirectoryInfo or FileInfo, and several AlphaFS exceptions are rethrown as standard IO
 * exceptions.
 */
using System;
using System.IO;
using FileAttributes = System.IO.FileAttributes;

namespace Velvarel.Core.FS
{
	public class DirectoryInfo : FileSystemInfo
	{
		/// <summary>
		/// Holds either a System.IO.DirectoryInfo or an AlphaFS DirectoryInfo, chosen by the Mono
		/// check at construction; every member casts it back to the same type.
		/// </summary>
		private object instance;
		/// <summary>
		/// Only the public constructor sets this, so it stays null for instances built from
		/// enumeration results or from Root and Parent.
		/// </summary>
		private string originalPath;
		/// <summary>
		/// True only when the caller's path was already in long form; Name and FullName then return
		/// AlphaFS's long form unchanged.
		/// </summary>
		private bool originallyProvidedLongPath = false;

		/// <summary>
		/// Validates the path before either branch runs, so a rejected path throws before any
		/// wrapped object exists.
		/// </summary>
		public DirectoryInfo(string path)
		{
			PathUtil.CheckPathArgument(path, "path", false);
			originalPath = path;
			if (MonoUtil.IsRunningOnMono)
			{
				instance = new global::System.IO.DirectoryInfo(path);
			}
			else
			{
				originallyProvidedLongPath = PathUtil.IsLongPath(path);
				// The trailing separator is trimmed before the long-path conversion; for example
				// "C:\data\" becomes "C:\data", and that is then converted to its long form.
				instance = new global::Alphaleonis.Win32.Filesystem.DirectoryInfo(PathUtil.GetLongPath(PathUtil.TrimTrailingPathSeparator(path)));
			}
		}

		/// <summary>
		/// Used to wrap entries returned by the Mono branch; originallyProvidedLongPath stays
		/// false, so no path conversion applies here.
		/// </summary>
		internal DirectoryInfo(global::System.IO.DirectoryInfo directoryInfo)
		{
			if (directoryInfo == null)
			{
				throw new ArgumentNullException();
			}

			instance = directoryInfo;
		}

		internal DirectoryInfo(global::Alphaleonis.Win32.Filesystem.DirectoryInfo directoryInfo)
		{
			// Casting to object gives a plain reference null check, whatever equality operator the
			// AlphaFS type defines.
			if ((object) directoryInfo == null)
			{
				throw new ArgumentNullException();
			}

			instance = directoryInfo;
		}

		public override string Name
		{
			get
			{
				if (MonoUtil.IsRunningOnMono)
				{
					return ((global::System.IO.DirectoryInfo) instance).Name;
				}

				string name = ((global::Alphaleonis.Win32.Filesystem.DirectoryInfo) instance).Name;
				// If the caller gave a regular path, the long-path form that AlphaFS holds
				// internally is converted back before it is returned.
				return originallyProvidedLongPath ? name : PathUtil.GetRegularPathIfNeeded(name);
			}
		}
		public override string Extension
		{
			get
			{
				if (MonoUtil.IsRunningOnMono)
				{
					return ((global::System.IO.DirectoryInfo) instance).Extension;
				}

				return ((global::Alphaleonis.Win32.Filesystem.DirectoryInfo) instance).Extension;
			}
		}
		public override bool Exists
		{
			get
			{
				if (MonoUtil.IsRunningOnMono)
				{
					return ((global::System.IO.DirectoryInfo) instance).Exists;
				}

				return ((global::Alphaleonis.Win32.Filesystem.DirectoryInfo) instance).Exists;
			}
		}
		public override FileAttributes Attributes
		{
			get
			{
				if (MonoUtil.IsRunningOnMono)
				{
					return ((global::System.IO.DirectoryInfo) instance).Attributes;
				}

				var nativeInstance = (global::Alphaleonis.Win32.Filesystem.DirectoryInfo) instance;
				// For a missing directory this returns 0 (no flags) instead of reading attributes
				// from AlphaFS.
				return nativeInstance.Exists ? nativeInstance.Attributes : 0;
			}
			set
			{
				if (MonoUtil.IsRunningOnMono)
				{
					((global::System.IO.DirectoryInfo) instance).Attributes = value;
				}
				else
				{
					((global::Alphaleonis.Win32.Filesystem.DirectoryInfo) instance).Attributes = value;
				}
			}
		}
		public override DateTime CreationTime
		{
			get
			{
				if (MonoUtil.IsRunningOnMono)
				{
					return ((global::System.IO.DirectoryInfo) instance).CreationTime;
				}

				DateTime creationTime = ((global::Alphaleonis.Win32.Filesystem.DirectoryInfo) instance).CreationTime;
				// AlphaFS's DateTime.MinValue is replaced by file time zero converted to local
				// time, so missing values read as that fixed point instead of MinValue.
				return creationTime != DateTime.MinValue ? creationTime : DateTime.FromFileTime(0);
			}
			set
			{
				if (MonoUtil.IsRunningOnMono)
				{
					((global::System.IO.DirectoryInfo) instance).CreationTime = value;
				}
				else
				{
					((global::Alphaleonis.Win32.Filesystem.DirectoryInfo) instance).CreationTime = value;
					// Refresh reloads the wrapped object's state after the write, so later reads
					// are fetched again.
					Refresh();
				}
			}
		}
		public override DateTime CreationTimeUtc
		{
			get
			{
				if (MonoUtil.IsRunningOnMono)
				{
					return ((global::System.IO.DirectoryInfo) instance).CreationTimeUtc;
				}

				DateTime creationTimeUtc = ((global::Alphaleonis.Win32.Filesystem.DirectoryInfo) instance).CreationTimeUtc;
				// Same substitution as the local getter, but file time zero is kept in UTC.
				return creationTimeUtc != DateTime.MinValue ? creationTimeUtc : DateTime.FromFileTimeUtc(0);
			}
			set
			{
				if (MonoUtil.IsRunningOnMono)
				{
					((global::System.IO.DirectoryInfo) instance).CreationTimeUtc = value;
				}
				else
				{
					((global::Alphaleonis.Win32.Filesystem.DirectoryInfo) instance).CreationTimeUtc = value;
					Refresh();
				}
			}
		}
		public override DateTime LastAccessTime
		{
			get
			{
				if (MonoUtil.IsRunningOnMono)
				{
					return ((global::System.IO.DirectoryInfo) instance).LastAccessTime;
				}

				DateTime lastAccessTime = ((global::Alphaleonis.Win32.Filesystem.DirectoryInfo) instance).LastAccessTime;
				return lastAccessTime != DateTime.MinValue ? lastAccessTime : DateTime.FromFileTime(0);
			}
			set
			{
				if (MonoUtil.IsRunningOnMono)
				{
					((global::System.IO.DirectoryInfo) instance).LastAccessTime = value;
				}
				else
				{
					((global::Alphaleonis.Win32.Filesystem.DirectoryInfo) instance).LastAccessTime = value;
					Refresh();
				}
			}
		}
		public override DateTime LastAccessTimeUtc
		{
			get
			{
				if (MonoUtil.IsRunningOnMono)
				{
					return ((global::System.IO.DirectoryInfo) instance).LastAccessTimeUtc;
				}

				DateTime lastAccessTimeUtc = ((global::Alphaleonis.Win32.Filesystem.DirectoryInfo) instance).LastAccessTimeUtc;
				return lastAccessTimeUtc != DateTime.MinValue ? lastAccessTimeUtc : DateTime.FromFileTimeUtc(0);
			}
			set
			{
				if (MonoUtil.IsRunningOnMono)
				{
					((global::System.IO.DirectoryInfo) instance).LastAccessTimeUtc = value;
				}
				else
				{
					((global::Alphaleonis.Win32.Filesystem.DirectoryInfo) instance).LastAccessTimeUtc = value;
					Refresh();
				}
			}
		}
		public override DateTime LastWriteTime
		{
			get
			{
				if (MonoUtil.IsRunningOnMono)
				{
					return ((global::System.IO.DirectoryInfo) instance).LastWriteTime;
				}

				DateTime lastWriteTime = ((global::Alphaleonis.Win32.Filesystem.DirectoryInfo) instance).LastWriteTime;
				return lastWriteTime != DateTime.MinValue ? lastWriteTime : DateTime.FromFileTime(0);
			}
			set
			{
				if (MonoUtil.IsRunningOnMono)
				{
					((global::System.IO.DirectoryInfo) instance).LastWriteTime = value;
				}
				else
				{
					((global::Alphaleonis.Win32.Filesystem.DirectoryInfo) instance).LastWriteTime = value;
					Refresh();
				}
			}
		}
		public override DateTime LastWriteTimeUtc
		{
			get
			{
				if (MonoUtil.IsRunningOnMono)
				{
					return ((global::System.IO.DirectoryInfo) instance).LastWriteTimeUtc;
				}

				DateTime lastWriteTimeUtc = ((global::Alphaleonis.Win32.Filesystem.DirectoryInfo) instance).LastWriteTimeUtc;
				return lastWriteTimeUtc != DateTime.MinValue ? lastWriteTimeUtc : DateTime.FromFileTimeUtc(0);
			}
			set
			{
				if (MonoUtil.IsRunningOnMono)
				{
					((global::System.IO.DirectoryInfo) instance).LastWriteTimeUtc = value;
				}
				else
				{
					((global::Alphaleonis.Win32.Filesystem.DirectoryInfo) instance).LastWriteTimeUtc = value;
					Refresh();
				}
			}
		}
		public override string FullName
		{
			get
			{
				if (MonoUtil.IsRunningOnMono)
				{
					return ((global::System.IO.DirectoryInfo) instance).FullName;
				}

				string fullName = ((global::Alphaleonis.Win32.Filesystem.DirectoryInfo) instance).FullName;
				return originallyProvidedLongPath ? fullName : PathUtil.GetRegularPathIfNeeded(fullName);
			}
		}
		public DirectoryInfo Root
		{
			get
			{
				if (MonoUtil.IsRunningOnMono)
				{
					return new DirectoryInfo(((global::System.IO.DirectoryInfo) instance).Root);
				}

				// A new wrapper is built on each access, so two reads return distinct objects.
				return new DirectoryInfo(((global::Alphaleonis.Win32.Filesystem.DirectoryInfo) instance).Root);
			}
		}
		public DirectoryInfo Parent
		{
			get
			{
				// Returns null when the wrapped directory has no parent, for example at a drive
				// root.
				if (MonoUtil.IsRunningOnMono)
				{
					global::System.IO.DirectoryInfo parent = ((global::System.IO.DirectoryInfo) instance).Parent;
					if(parent != null)
					{
						return new DirectoryInfo(parent);
					}

					return null;
				}

				global::Alphaleonis.Win32.Filesystem.DirectoryInfo nativeParent = ((global::Alphaleonis.Win32.Filesystem.DirectoryInfo) instance).Parent;
				if ((object) nativeParent != null)
				{
					return new DirectoryInfo(nativeParent);
				}

				return null;
			}
		}

		public override void Delete()
		{
			if (MonoUtil.IsRunningOnMono)
			{
				((global::System.IO.DirectoryInfo) instance).Delete();
			}
			else
			{
				// AlphaFS's DirectoryNotEmptyException is rethrown as IOException with the same
				// message, which matches the exception type System.IO uses for a non-empty
				// directory.
				try
				{
					((global::Alphaleonis.Win32.Filesystem.DirectoryInfo) instance).Delete();
				}
				catch (global::Alphaleonis.Win32.Filesystem.DirectoryNotEmptyException ex)
				{
					throw new IOException(ex.Message);
				}
			}
		}

		public void Delete(bool recursive)
		{
			if (MonoUtil.IsRunningOnMono)
			{
				((global::System.IO.DirectoryInfo) instance).Delete(recursive);
			}
			else
			{
				// The same exception mapping as Delete() applies when recursive is false and the
				// directory still has entries.
				try
				{
					((global::Alphaleonis.Win32.Filesystem.DirectoryInfo) instance).Delete(recursive);
				}
				catch (global::Alphaleonis.Win32.Filesystem.DirectoryNotEmptyException ex)
				{
					throw new IOException(ex.Message);
				}

			}
		}

		public override void Refresh()
		{
			if (MonoUtil.IsRunningOnMono)
			{
				((global::System.IO.DirectoryInfo) instance).Refresh();
			}
			else
			{
				((global::Alphaleonis.Win32.Filesystem.DirectoryInfo) instance).Refresh();
			}
		}

		public FileSystemInfo[] GetFileSystemInfos()
		{
			FileSystemInfo[] retfsiis;

			// Entries keep their index order from the underlying call. Each one is wrapped by its
			// runtime type: directories become DirectoryInfo, and everything else goes to
			// FileInfo.
			if (MonoUtil.IsRunningOnMono)
			{
				global::System.IO.FileSystemInfo[] fsiis = ((global::System.IO.DirectoryInfo) instance).GetFileSystemInfos();
				retfsiis = new FileSystemInfo[fsiis.Length];
		
				for (int i = 0; i < fsiis.Length; i++)
				{
					global::System.IO.FileSystemInfo fsii = fsiis[i];

					if (fsii is global::System.IO.DirectoryInfo)
					{
						retfsiis[i] = new DirectoryInfo(fsii as global::System.IO.DirectoryInfo);
					}
					else
					{
						retfsiis[i] = new FileInfo(fsii as global::System.IO.FileInfo);
					}
				}
			}
			else
			{
				// On the AlphaFS branch a missing directory is reported up front as
				// DirectoryNotFoundException, before any enumeration runs.
				ThrowIfNotExist();
				global::Alphaleonis.Win32.Filesystem.FileSystemInfo[] fsiis = ((global::Alphaleonis.Win32.Filesystem.DirectoryInfo) instance).GetFileSystemInfos();
				retfsiis = new FileSystemInfo[fsiis.Length];

				for (int i = 0; i < fsiis.Length; i++)
				{
					global::Alphaleonis.Win32.Filesystem.FileSystemInfo fsii = fsiis[i];

					if (fsii is global::Alphaleonis.Win32.Filesystem.DirectoryInfo)
					{
						retfsiis[i] = new DirectoryInfo(fsii as global::Alphaleonis.Win32.Filesystem.DirectoryInfo);
					}
					else
					{
						retfsiis[i] = new FileInfo(fsii as global::Alphaleonis.Win32.Filesystem.FileInfo);
					}
				}
			}

			return retfsiis;
		}

		public DirectoryInfo[] GetDirectories()
		{
			// "*" matches every subdirectory name.
			return GetDirectories("*");
		}

		public DirectoryInfo[] GetDirectories(string searchPattern)
		{
			DirectoryInfo[] retDI;

			if (MonoUtil.IsRunningOnMono)
			{
				global::System.IO.DirectoryInfo[] fsDi = ((global::System.IO.DirectoryInfo) instance).GetDirectories(searchPattern);
				retDI = new DirectoryInfo[fsDi.Length];

				for (int i = 0; i < fsDi.Length; i++)
				{
					retDI[i] = new DirectoryInfo(fsDi[i]);
				}
			}
			else
			{
				// The same existence check as GetFileSystemInfos.
				ThrowIfNotExist();
				global::Alphaleonis.Win32.Filesystem.DirectoryInfo[] alphaDi = ((global::Alphaleonis.Win32.Filesystem.DirectoryInfo) instance).GetDirectories(searchPattern);
				retDI = new DirectoryInfo[alphaDi.Length];

				for (int i = 0; i < alphaDi.Length; i++)
				{
					retDI[i] = new DirectoryInfo(alphaDi[i]);
				}
			}

			return retDI;
		}

		public FileInfo[] GetFiles()
		{
			return GetFiles("*");
		}

		public FileInfo[] GetFiles(string searchPattern)
		{
			FileInfo[] retfis;

			if (MonoUtil.IsRunningOnMono)
			{
				global::System.IO.FileInfo[] fsFis = ((global::System.IO.DirectoryInfo) instance).GetFiles(searchPattern);
				retfis = new FileInfo[fsFis.Length];

				for (int i = 0; i < fsFis.Length; i++)
				{
					retfis[i] = new FileInfo(fsFis[i]);
				}
			}
			else
			{
				// The same existence check as GetFileSystemInfos.
				ThrowIfNotExist();
				global::Alphaleonis.Win32.Filesystem.FileInfo[] alphaFis = ((global::Alphaleonis.Win32.Filesystem.DirectoryInfo) instance).GetFiles(searchPattern);
				retfis = new FileInfo[alphaFis.Length];

				for (int i = 0; i < alphaFis.Length; i++)
				{
					retfis[i] = new FileInfo(alphaFis[i]);
				}
			}

			return retfis;
		}

		public void MoveTo(string destDirName)
		{
			if (MonoUtil.IsRunningOnMono)
			{
				((global::System.IO.DirectoryInfo) instance).MoveTo(destDirName);
			}
			else
			{
				// Only the AlphaFS branch validates the destination here and converts it to long
				// form when needed; the Mono branch passes it straight through.
				PathUtil.CheckPathArgument(destDirName, "destDirName", true);
				try
				{
					((global::Alphaleonis.Win32.Filesystem.DirectoryInfo) instance).MoveTo(PathUtil.GetLongPathIfNeeded(destDirName));
				}
				catch (global::Alphaleonis.Win32.Filesystem.AlreadyExistsException)
				{
					// The message names the destination exactly as the caller gave it, not its
					// long form.
					throw new IOException(string.Format("Destination directory '{0}' already exists.", destDirName));
				}
			}
		}

		public override string ToString()
		{
			if (MonoUtil.IsRunningOnMono)
			{
				return ((global::System.IO.DirectoryInfo) instance).ToString();
			}

			// Returns the caller's original path text when the public constructor was used;
			// otherwise it falls back to FullName.
			return originalPath ?? FullName;
		}

		/// <summary>
		/// Valid only on the AlphaFS branch, because it casts instance to the AlphaFS type.
		/// </summary>
		private void ThrowIfNotExist()
		{
			var nativeInstance = (global::Alphaleonis.Win32.Filesystem.DirectoryInfo) instance;
			if (!nativeInstance.Exists)
			{
				throw new DirectoryNotFoundException(
					string.Format("Could not find a part of the path '{0}'.", nativeInstance.FullName));
			}
		}
	}
}
