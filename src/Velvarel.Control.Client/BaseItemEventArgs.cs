/*
 * Carries per-item transfer event data. Key joins FolderId and RelativePath with no separator, so
 * FolderId 7 with path "/a.txt" gives "7/a.txt". Reading Key throws unless both are set.
 */
using System;

namespace Velvarel.Control.Client
{
	public class BaseItemEventArgs : EventArgs
	{
    	public bool Uploading { get; set; } // Uploading from local storage to the cloud (or failing to)
    	public ulong? FolderId { get; set; }
    	public bool Recovery { get; set; }
    	public string RelativePath { get; set; }
    	public Exception Failure { get; set; }
    	public bool Cancelled { get; set; }
    	public bool Skipped { get; set; }

    	public string Key
		{
			get
			{
				if(!FolderId.HasValue || RelativePath == null)
				{
					throw new ApplicationException("Can not construct a key without a folder ID or relative path");
				}

				return FolderId + RelativePath;
			}
		}
	}
}
