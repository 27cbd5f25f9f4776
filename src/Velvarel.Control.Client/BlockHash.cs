using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Velvarel.Control.Client.Model;
using Velvarel.Core;
using Velvarel.Core.Asynchronous;
using Velvarel.Core.IO;

namespace Velvarel.Control.Client
{
	/// <summary>
	/// Block hashing is a two phase process.
	/// 1. Generate a strong hash of the block content representing the "key hash"
	/// 2. Generate a quick and dirty hash of the block content that can be used to quickly validate a block retrieved from the cloud
	/// 
	/// The "key hash" is generated with larger data sets taking more time.
	/// The "validation hash" is desiged for speed allowing for a fast integrity check
	/// </summary>
	public class BlockHash
	{
		/// <summary>
		/// 20 is the size of SHA1
		/// </summary>
		public const int ValidationHashLength = 20;

		/// <summary>
		/// When true, ExtractBlockAsync computes only the validation hash and leaves KeyHash unset.
		/// </summary>
		private readonly bool onlyValidation;

		/// <summary>
		/// This should only be set in response to a call to ExtractBlockAsync. 
		/// It should not be set otherwise, nor should any assumption be made about the value of a strong hash created in the absence of a call to ExtractBlockAsync.
		/// In other words, the null-value should never be used.
		/// </summary>
		public byte[] KeyHash { get; private set; }

		/// <summary>
		/// This value is set during calls to ExtractBlockAsync.
		/// The size is one of { null, 0, <see cref="ValidationHashLength"/> }.
		/// In the former two cases, the value was not extracted and the assumption that a validation hash exists is erroneous.
		/// In the latter case the value represents the validation hash and should be used.
		/// </summary>
		public byte[] ValidationHash { get; private set; }

		public BlockHash(bool onlyValidation = false)
		{
			this.onlyValidation = onlyValidation;
		}

		public BlockHash(byte[] keyHash, byte[] validationHash)
		{
			KeyHash = keyHash;
			ValidationHash = validationHash;
		}

		internal static Action<uint> BlockValidationWatcher { get; set; }

		/// <summary>
		/// Splits the source into consecutive blocks of fullBlockSize, the last possibly shorter.
		/// Each block is copied to target, and one validation hash per block is returned in block
		/// order.
		/// </summary>
		public static IEnumerator<IAsyncResult> ComputeBlockValidationHashesAsync(Async<IList<byte[]>> outer, Stream source, Stream target, long sourceSize, long fullBlockSize = 0)
		{
			if(fullBlockSize < 1)
			{
				// 0 indicates use the default block size not the max.
				fullBlockSize = BlockFormat.GetBlockFormat(2).MaxBlockSize;
            }

			// Capacity estimate is one slot per full block plus one for the remainder. For
			// example, 10 bytes in 4-byte blocks gives 3.
			var outputData = new List<byte[]>((int)(sourceSize / fullBlockSize) + 1);
			var totalBlockExtracted = 0L;
			var blockNumber = 0u;
    		// This is a do-while, so a zero-length source still yields one hash for an empty
    		// block.
    		do
    		{
    			// The last block takes whatever remains. For example, a 10-byte source with 4-byte
    			// blocks gives 4, 4, then 2.
    			var blockSize = Math.Min(fullBlockSize, sourceSize - totalBlockExtracted);
    			var blockHash = new BlockHash(onlyValidation: true);
    			var loopInner = Async.BeginExecute(x => blockHash.ExtractBlockAsync(x, source, target, blockSize), outer);
    			yield return loopInner;
    			Async.EndExecute(outer.DequeueAsyncResult());
    			outputData.Add(blockHash.ValidationHash);
				totalBlockExtracted += blockSize;
				// The watcher receives the zero-based block number after that block's hash has
				// been stored.
				if(BlockValidationWatcher != null)
				{
					BlockValidationWatcher.Invoke(blockNumber);
				}
				blockNumber++;
			}
			while(totalBlockExtracted < sourceSize);
			outer.Return = outputData;
		}

		public static IAsyncResult BeginComputeBlockValidationHashes(Stream source, Stream target, long sourceSize, long fullBlockSize, AsyncCallback callback, object state)
		{
			return Async<IList<byte[]>>.BeginExecute(
					outer => ComputeBlockValidationHashesAsync(outer, source, target, sourceSize, fullBlockSize), callback, state);
		}

		public static IList<byte[]> EndComputeBlockValidationHashes(IAsyncResult result)
		{
			return Async<IList<byte[]>>.EndExecute(result);
		}

		public static IList<byte[]> ComputeBlockValidationHashes(Stream source, Stream target, long sourceSize, long fullBlockSize = 0)
		{
			return Async<IList<byte[]>>.Execute(outer => ComputeBlockValidationHashesAsync(outer, source, target, sourceSize, fullBlockSize));
		}

		// Read from a stream while simultaneously calculating the key and validation hashes.
		// The hashes are stored in KeyHash and ValidationHash.
		public IEnumerator<IAsyncResult> ExtractBlockAsync(Async outer, Stream source, Stream target, long blockSize)
		{
			HashAlgorithm keyHasher = null;
			HashAlgorithm validationHasher = null;
			HashStream keyStream = null;
			HashStream validationStream = null;

			try
			{
				long outCount;
				// Both hashers are sized from blockSize before any data is read.
				validationHasher = CreateValidationHashProvider(blockSize);
				if(onlyValidation)
				{
					validationStream = new HashStream(target, validationHasher, CryptoStreamMode.Write);
				}
				else
				{
					keyHasher = CreateKeyHashProvider(blockSize);
					keyStream = new HashStream(target, keyHasher, CryptoStreamMode.Write);
					// Writes pass through the validation hasher, then the key hasher, then into
					// target, so a single copy feeds both hashes.
					validationStream = new HashStream(keyStream, validationHasher, CryptoStreamMode.Write);
				}
				var localStream = validationStream;

				var loopInner = Async<long>.BeginExecute(x => source.CopyToAsyncBoundedRead(x, localStream, blockSize), outer);
				yield return loopInner;
				outCount = Async<long>.EndExecute(outer.DequeueAsyncResult());

				// A copy that yields fewer bytes than requested fails the whole block instead of
				// producing a hash of a partial block.
				if(outCount != blockSize)
				{
					throw new ApplicationException(string.Format("Expected to extract {0} bytes, but extracted {1} instead", blockSize, outCount));
				}

				// Close the stream first so that HashAlgorithm knows we are done
				validationStream.Close();
				validationStream = null; //Prevent double close
				if(keyHasher != null)
				{
					// Close the stream first so that HashAlgorithm knows we are done
					keyStream.Close();
					keyStream = null; //Prevent double close
					KeyHash = keyHasher.Hash;
				}
				ValidationHash = validationHasher.Hash;
			}
			finally
			{
				// Streams still set here were not closed, which means an exception occurred before
				// the hashes were read.
				if(validationStream != null)
				{
					validationStream.Dispose();
				}
				if(keyStream != null)
				{
					keyStream.Dispose();
				}
				if(keyHasher != null)
				{
					keyHasher.Clear();
				}
				if(validationHasher != null)
				{
					validationHasher.Clear();
				}
			}
    	}

		/// <summary>
		/// SHA-256 is used for the key hash.
		/// </summary>
		public static HashAlgorithm CreateKeyHashProvider(long size)
		{
			return CryptoUtil.CreateSHA256(size);
		}

		/// <summary>
		/// SHA-1 is used for the validation hash; its 20-byte output matches ValidationHashLength.
		/// </summary>
		public static HashAlgorithm CreateValidationHashProvider(long size)
		{
			return CryptoUtil.CreateSHA1(size);
		}
	}
}
