/*
 * Tracks one fragment of a block upload through a guarded state machine. It starts in Generating,
 * moves to Uploading once a hash is reported, and ends in Succeeded, Failed or Cancelled. Fragment
 * bytes sit in a byte array when Size is at most MaximumMemoryStreamSize, and in the file cache
 * under a per-fragment blob name otherwise. State changes happen under one lock, and each terminal
 * transition raises the parent's fragment-stopped event. Success, failure and cancellation are
 * also reported to the parent context, which supplies the upload target set, the event sink and
 * the block identifiers.
 */
using System;
using System.IO;
using log4net;
using Velvarel.Control.Client.Model;
using Velvarel.Core;
using Velvarel.Core.FS;
using Velvarel.Core.Log;
using Velvarel.Core.Seda;
using FragmentTarget = Velvarel.Control.Client.Model.FragmentUploadTarget;
using FileAccess = Velvarel.Core.FS.FileAccess;
using FileMode = Velvarel.Core.FS.FileMode;

namespace Velvarel.Control.Client.Pipeline.Upload
{
   internal class FragmentUploadJob : Event
   {
      public enum Type
      {
         Data,
         ErrorCorrection
      }

      public enum State
      {
         Generating,
         Uploading,
         Succeeded,
         Failed,
         Cancelled
      }

      private static readonly ILog BackingLog = LogManager.GetLogger( typeof( FragmentUploadJob ) );
      public static uint MaximumMemoryStreamSize { get; private set; }

      static FragmentUploadJob()
      {
         // This is read once per process, when the type is first used. A value that is not a valid
         // unsigned 32-bit number makes Convert.ToUInt32 throw, and that surfaces as a
         // TypeInitializationException on any later use of the type.
         var size = System.Environment.GetEnvironmentVariable( "MaximumMemoryStreamSize" );
         if ( size != null )
         {
            MaximumMemoryStreamSize = Convert.ToUInt32( size );
            Log.InfoFormat( "Using a MaximumMemoryStreamSize of {0}", MaximumMemoryStreamSize );
         }
         else
         {
            // With this default, a 16384-byte fragment is held in memory and a 16385-byte fragment
            // goes to the file cache.
            MaximumMemoryStreamSize = 16384;
         }
      }

      public string Name { get; private set; }
      public string LongName { get; private set; }

      public byte FragmentNumber { get; private set; }
      public Type FragmentType { get; private set; }
      public HashId Hash { get; private set; }
      public uint BytesTransferred { get; private set; }
      public OverlayId BlockAlias { get { return parentJob.AliasId; } }
      public ulong FolderId { get { return parentJob.FolderId; } }

      public IBlockUploadContext Parent { get { return parentJob; } }
      public FragmentTarget FinalTarget { get; private set; }
      public string FinalTargetReceipt { get; private set; }
      public State CurrentState { get { return state; } }
      public Exception Failure { get; private set; }

      internal static ILog MockLog { get; set; }

      /// <summary>
      /// Setting MockLog replaces the class logger. The static constructor runs before MockLog can
      /// be assigned, so its message always goes to the class logger.
      /// </summary>
      private static ILog Log { get { return MockLog ?? BackingLog; } }
      private string BlobName { get; set; }

      private readonly IBlockUploadContext parentJob;
      private readonly IFileCache fileCache;
      private State state;
      private readonly object guard = new object();
      private byte[] fragmentData;

      public FragmentUploadJob( IBlockUploadContext parentJob, byte fragmentNumber, Type fragmentType, uint size, IFileCache fileCache )
      {
         this.parentJob = parentJob;
         // The parent context doubles as this event's cancel token.
         CancelToken = this.parentJob;
         FragmentNumber = fragmentNumber;
         this.fileCache = fileCache;
         FragmentType = fragmentType;
         Size = size;
         // The number is padded to three digits, so fragment 7 is named 007, its blob is 007.blob,
         // and its long name is the parent's long name followed by :007.
         Name = FragmentNumber.ToString( "D3" );
         BlobName = string.Format( "{0}.blob", Name );
         LongName = string.Format( "{0}:{1}", this.parentJob.LongName, Name );
      }

      public Stream GetFragmentStream( FileAccess access )
      {
         // Only Generating and Uploading may open streams. Cancelled gets
         // OperationCanceledException, while Succeeded and Failed get InvalidOperationException.
         if ( state != State.Generating && state != State.Uploading )
         {
            var message = string.Format( "refusing to open stream for {0} when cancelled", LongName );

            if ( state == State.Cancelled )
            {
               throw new OperationCanceledException( message );
            }

            throw new InvalidOperationException( message );
         }

         lock ( guard )
         {
            // In memory, only one write pass is allowed: a write allocates a buffer of exactly
            // Size bytes, a second write request is refused, and a read needs a prior write. The
            // MemoryStream wraps the shared array without growing it, so writes past Size fail and
            // readers see the bytes the writer filled in.
            if ( Size <= MaximumMemoryStreamSize )
            {
               var forWriting = access != FileAccess.Read;

               if ( forWriting )
               {
                  if ( fragmentData != null )
                  {
                     throw new IOException( "Request to write fragment content with existing content" );
                  }

                  fragmentData = new byte[ Size ];
               }
               else if ( fragmentData == null )
               {
                  throw new FileNotFoundException( "Request to read fragment content but none saved" );
               }

               return new MemoryStream( fragmentData, forWriting );
            }

            // Larger fragments live in the file cache. A read opens the existing blob, and any
            // other access asks for a new one.
            return fileCache.GetStream( BlobName,
                                       access == FileAccess.Read
                                          ? FileMode.Open
                                          : FileMode.CreateNew,
                                       access );
         }
      }

      public void Cancel()
      {
         // Only a call made while the fragment is still active notifies the parent, so repeated or
         // late cancels do nothing. The parent is notified after the lock is released.
         var cancel = false;

         lock ( guard )
         {
            if ( state == State.Generating || state == State.Uploading )
            {
               SetState( State.Cancelled );
               cancel = true;
            }
         }

         if ( cancel )
         {
            parentJob.FragmentUploadCancelled( FragmentNumber );
         }
      }

      public IDeferredEvent GenerationSucceeded( HashId hash )
      {
         lock ( guard )
         {
            // Only Generating moves to Uploading and records the hash. A fragment that was already
            // cancelled is ignored silently, and any other state is only logged. The return value
            // is always null.
            if ( state == State.Generating )
            {
               Hash = hash;
               SetState( State.Uploading );
            }
            else if ( state != State.Cancelled )
            {
               Log.WarnFormat( "upload fragment {0} generation succeeded but in state {1}.", LongName, state );
            }
         }

         return null;
      }

      public void UploadStarted()
      {
         parentJob.Events.OnFragmentStarting( ToFragmentItemEventArgs() );
      }

      public void BytesUploaded( long byteCount )
      {
         // Progress events fire only when the reported count changes, and the count is stored as
         // uint.
         if ( byteCount != BytesTransferred )
         {
            BytesTransferred = ( uint )byteCount;
            parentJob.Events.OnFragmentTransferring( ToFragmentItemEventArgs() );
         }
      }

      public IDeferredEvent UploadSucceeded( FragmentTarget finalTarget, string finalTargetReceipt, bool duplicate )
      {
         lock ( guard )
         {
            // Only an upload in progress can succeed; after a cancel the result is dropped and
            // null is returned. A duplicate is recorded with the 409 outcome. The stored blob is
            // deleted before the terminal state raises the stopped event, and the parent's
            // deferred event is handed back for the caller to dispatch.
            if ( state == State.Uploading )
            {
               FinalTarget = finalTarget;
               FinalTargetReceipt = finalTargetReceipt;
               parentJob.TargetSet.FragmentDone( duplicate ? UploadTargetSet.FragmentOutcome.Destination409 : UploadTargetSet.FragmentOutcome.TransferSuccess );
               CleanupFiles();
               SetState( State.Succeeded );
               return parentJob.FragmentUploadSucceeded( FragmentNumber );
            }
         }

         return null;
      }

      public IDeferredEvent UploadFailed( Exception error )
      {
         lock ( guard )
         {
            // This works like UploadSucceeded: only an active upload records the failure outcome,
            // deletes the blob and becomes Failed. A null error skips the warning.
            if ( state == State.Uploading )
            {
               parentJob.TargetSet.FragmentDone( UploadTargetSet.FragmentOutcome.TransferFailure );

               if ( error != null )
               {
                  ExceptionLogger.WarnWithExceptionMessage( Log, error, "upload fragment [{0}] exhausted upload targets", LongName );
               }

               CleanupFiles();
               SetState( State.Failed );
               Failure = error;
               return parentJob.FragmentUploadFailed( FragmentNumber, error );
            }
         }

         return null;
      }

      public Fragment ToFragment()
      {
         var frag = new Fragment
         {
            Position = FragmentNumber,
            Hash = Hash,
            NodeEndPoint = FinalTarget == null ? new System.Net.IPEndPoint( 0, 0 ) : FinalTarget.EndPoint
         };

         return frag;
      }

      public FragmentItemEventArgs ToFragmentItemEventArgs()
      {
         // The cancelled flag is taken from the current state, so args built inside SetState
         // during a cancel carry it.
         var eventArgs = parentJob.CreateFragmentItemEventArgs( Failure, state == State.Cancelled );

         eventArgs.FragmentNumber = FragmentNumber;
         eventArgs.FragmentSize = Size;
         eventArgs.BytesTransferred = BytesTransferred;

         return eventArgs;
      }

      /// <summary>
      /// Every caller holds guard. Setting the same state twice does nothing, and only the three
      /// terminal states raise OnFragmentStopped.
      /// </summary>
      private void SetState( State nextState )
      {
         if ( state != nextState )
         {
            Log.DebugFormat( "upload fragment [{0}]: state: {1} --> {2}.", LongName, state, nextState );
            state = nextState;

            switch ( state )
            {
               case State.Succeeded:
               case State.Failed:
               case State.Cancelled:
                  parentJob.Events.OnFragmentStopped( ToFragmentItemEventArgs() );
                  break;
            }
         }
      }

      private void CleanupFiles()
      {
         // This runs whatever the storage mode, so it is also called for fragments kept in memory.
         fileCache.DeleteStoredFile( BlobName );
      }
   }
}
