/*
 * Uploads each fragment that has reached the Uploading state to remote store nodes, trying the
 * block's upload targets one after another until one accepts it. The work runs as iterator-based
 * asynchronous steps. HandleEventsAsync walks the batch, SendFragmentAsync owns the fragment's
 * read stream and the retry loop over targets, and UploadFragmentAsync performs one PUT and
 * records a per-target result in the shared target set. A conflict response counts as a successful
 * duplicate, and other errors move on to the next target. Running out of targets reports failure
 * through the fragment job, whose returned deferred event is then dispatched.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using log4net;
using Velvarel.Control.Client.Model;
using Velvarel.Core;
using Velvarel.Core.Asynchronous;
using Velvarel.Core.IO;
using Velvarel.Core.Log;
using Velvarel.Core.Rest;
using Velvarel.Core.Seda;

using FileAccess = Velvarel.Core.FS.FileAccess;

namespace Velvarel.Control.Client.Pipeline.Upload
{
   // this stage uploads the generated fragments to remote STORs
   internal class FragmentUploader : CancelingStageAsyncEventHandler<FragmentUploadJob>
   {
      private static readonly ILog Log = LogManager.GetLogger(typeof( FragmentUploader ));

      /// <summary>
      /// The cast assumes the hosting stage implements IRateLimitedStage, which supplies the
      /// throttled copy method and the success, failure and cancel counters.
      /// </summary>
      private IRateLimitedStage RateLimitedStage { get { return ( IRateLimitedStage )Stage; } }

      /// <summary>
      /// Each yield hands an async result to the driver, which resumes the iterator when that
      /// result completes.
      /// </summary>
      protected override IEnumerator<IAsyncResult> HandleEventsAsync( Async outer, IEnumerable<FragmentUploadJob> events )
      {
         foreach ( var localFragJob in events )
         {
            if ( IsCanceled )
            {
               yield break;
            }

            // When set, this throws a simulated unhandled exception for the first fragment
            // reached.
            if ( FragmentUploader.PoisonHandling )
            {
               throw new ApplicationException( "simulated unhandled exception from fragment uploader stage" );
            }

            if ( localFragJob.CurrentState != FragmentUploadJob.State.Uploading )
            {
               Log.DebugFormat( "fragment [{0}] in state {1}, not uploading", localFragJob.LongName, localFragJob.CurrentState );
               continue;
            }

            // The global fragment identity combines the block ID, the fragment number and the hash
            // recorded at generation.
            var fragId = new FragmentId
                            {
                               BlockId = localFragJob.Parent.BlockId.Value,
                               FragmentNumber = localFragJob.FragmentNumber,
                               Hash = localFragJob.Hash
                            };
             
            Log.DebugFormat( "fragment [{0}] global ID is {1}.", localFragJob.LongName, fragId.PrimaryFragmentName );

            localFragJob.UploadStarted();

            yield return Async<bool>.BeginExecute( x => SendFragmentAsync( x, localFragJob, fragId ), outer );

            try
            {
               // SendFragmentAsync reports its normal outcomes through the job itself. Only an
               // exception that escapes it, such as a stream-length mismatch, is handled below.
               // Fatal errors are rethrown, and non-fatal ones go straight to the parent unless
               // the job was cancelled.
               var success = Async<bool>.EndExecute( outer.DequeueAsyncResult() );
               if ( success )
                  yield break;
            }
            catch ( Exception ex )
            {
               if ( ExceptionUtil.IsFatal( ex ) )
               {
                  throw;
               }

               if ( localFragJob.CurrentState != FragmentUploadJob.State.Cancelled )
               {
                  ExceptionLogger.DebugWithException( Log, ex, "sending fragment [{0}] to node threw exception", localFragJob.LongName );
                  localFragJob.Parent.FragmentUploadFailed( localFragJob.FragmentNumber, ex );
               }
            }
         }
      }

      private IEnumerator<IAsyncResult> SendFragmentAsync( Async<bool> outer, FragmentUploadJob fragJob, FragmentId fragId )
      {
         var localFragJob = fragJob;

         // Targets are taken one at a time from the parent's shared target set. A null target
         // means none are left, so an empty set skips the loop and fails the upload with a null
         // error.
         var localTarget = localFragJob.Parent.TargetSet.DequeueTarget();
         Exception failure = null;
         var duplicate = false;

         using ( var fragmentLocalStream = localFragJob.GetFragmentStream( FileAccess.Read ) )
         {
            // A stream whose length differs from Size is rejected before any target is tried.
            if ( fragmentLocalStream.Length != localFragJob.Size )
            {
               throw new ApplicationException( string.Format( "fragment [{0}] is {1} bytes: expected {2} bytes",
                                                              localFragJob.LongName, fragmentLocalStream.Length, localFragJob.Size ) );
            }
         
            using ( RegisterStream( fragmentLocalStream ) )
            {
               while ( localTarget != null )
               {
                  // A cancelled stage or fragment clears the target, so the fragment takes the
                  // failure path. UploadFailed then returns null if the fragment itself is no
                  // longer Uploading.
                  if ( IsCanceled || localFragJob.CurrentState != FragmentUploadJob.State.Uploading )
                  {
                     Log.DebugFormat( "fragment [{0}] in state {1}, not uploading", localFragJob.LongName, localFragJob.CurrentState );
                     localTarget = null;
                     break;
                  }

                  // Each attempt rewinds the stream, because an earlier failed attempt may have
                  // read part of it.
                  fragmentLocalStream.Position = 0;

                  // These copies fix this attempt's values, so the lambda does not capture
                  // localTarget, which is reassigned below. Each attempt also gets its own request
                  // ID for the logs.
                  var localFragmentLocalStream = fragmentLocalStream;
                  var localTarget1 = localTarget;
                  var requestId = Guid.NewGuid().ToString();

                  yield return Async<bool>.BeginExecute( x => UploadFragmentAsync( x, fragId, localFragmentLocalStream, localTarget1, localFragJob, requestId ), outer );

                  try
                  {
                     // True means the node already held the fragment. Leaving the loop with
                     // localTarget still set marks success.
                     duplicate = Async<bool>.EndExecute( outer.DequeueAsyncResult() );

                     if ( Log.IsDebugEnabled ) Log.DebugFormat( "uploading fragment [{0}] to host {1} with request ID {2} succeeded{3}", 
                               localFragJob.LongName, localTarget.EndPoint, requestId, !duplicate ? string.Empty : " (was a duplicate)" );

                     break;
                  }
                  catch ( Exception ex )
                  {
                     if ( ExceptionUtil.IsFatal( ex ) )
                     {
                        throw;
                     }

                     if ( !ExceptionUtil.IsCancelled( ex ) && Log.IsDebugEnabled )
                     {
                        string statusCode = null;
                        var restException = ex as RestfulException;
                        if ( restException != null )
                        {
                           statusCode = string.Format( " (response: {0})", restException.StatusCode );
                        }

                        var logMessage = string.Format( "uploading fragment [{0}] to {1} with request ID {2} failed{3}",
                                                        fragId, localTarget.EndPoint, requestId, statusCode );

                        ExceptionLogger.WarnWithException( Log, ex, logMessage );
                     }

                     // Only the last failure is kept, and it is the one passed to UploadFailed.
                     failure = ex;
                  }

                  localTarget = localFragJob.Parent.TargetSet.DequeueTarget();
               }
            }
         }

         IDeferredEvent upload;
         // A non-null target after the loop is exactly the success case. No receipt is passed.
         if ( localTarget != null )
            upload = localFragJob.UploadSucceeded( localTarget, null, duplicate );
         else
            upload = localFragJob.UploadFailed( failure );

         // The job returns null when it was no longer uploading, and then nothing is dispatched.
         if ( upload != null )
         {
            yield return upload.BeginDispatch( outer.Callback, null );
            upload.EndDispatch( outer.DequeueAsyncResult() );
         }

         // The result is false on every path that reaches this line.
         outer.Return = false;
      }

      internal static INodeClient AlternateNodeClient { private get; set; }
      internal static bool PoisonHandling { private get; set; }
      private static long uploadCount;
      private IEnumerator<IAsyncResult> UploadFragmentAsync( Async<bool> outer, FragmentId fragId, Stream fragmentLocalStream, FragmentUploadTarget target, FragmentUploadJob fragmentJob, string requestId )
      {
         Log.DebugFormat( "uploading fragment ID {0} to host {1}, reason {2}...", fragId, target.EndPoint, fragmentJob.Parent.UploadReason );
         
         // When AlternateNodeClient is set, it replaces the per-endpoint NodeClient for every
         // upload.
         var client = AlternateNodeClient ?? new NodeClient( target.EndPoint );
         // A random overlay ID gives each upload a connection group of its own.
         client.ConnectionGroup = OverlayId.Random().ToString();
         // The interlocked increment gives each upload a distinct number across threads. That
         // number registers the operation and serves as the async state.
         var myUploadCount = Interlocked.Increment( ref uploadCount );

         using ( RegisterRestfulOperation( client, myUploadCount ) )
         {
            // Progress from the throttled copy goes to the job's BytesUploaded, which raises
            // transfer events whenever the count changes.
            var copyMethod = RateLimitedStage.CreateCopyMethod( 0, fragmentJob.BytesUploaded, true );

            yield return client.BeginPutFragment( fragId, fragmentLocalStream, copyMethod, fragmentJob.Parent.UploadReason, requestId, outer.Callback, myUploadCount );

            try
            {
               client.EndPutFragment( outer.DequeueAsyncResult() );
               RateLimitedStage.IncrementSucceededCount();

               // single return value indicates this upload created a new fragment
               outer.Return = false;

                  // Per-target results are keyed by TargetId in the shared target set, so the last
                  // attempt against a target determines its entry.
                  fragmentJob.Parent.TargetSet.TargetResults[ target.TargetId ] = UploadTargetResult.Successful;
            }
            catch ( RestfulException ex )
            {
               // A 409 Conflict counts as success. The result is true so the caller marks the
               // fragment as a duplicate, the target is recorded as AlreadyUploaded, the stage
               // counts it as cancelled, and the iterator ends without rethrowing.
               if ( ex.StatusCode == HttpStatusCode.Conflict )
               {
                  // for now pretend that this is okay 
                  Log.DebugFormat( "fragment {0} upload to host {1} was a duplicate", fragId, target.EndPoint );
                  RateLimitedStage.IncrementCancelledCount();

                  // store might not have supported duplicate return 
                  outer.Return = true;
                  fragmentJob.Parent.TargetSet.TargetResults[ target.TargetId ] = UploadTargetResult.AlreadyUploaded;
                  
                  yield break;
               }

               // Other REST errors are classed as cancelled or failed, recorded for this target,
               // and rethrown so that SendFragmentAsync moves on to the next target.
               if ( ex.Status == RestfulStatus.OperationCanceled )
               {
                    fragmentJob.Parent.TargetSet.TargetResults[ target.TargetId ] = UploadTargetResult.Canceled;
                  RateLimitedStage.IncrementCancelledCount();
               }
               else
               {
                  fragmentJob.Parent.TargetSet.TargetResults[ target.TargetId ] = UploadTargetResult.RestfulException;
                  RateLimitedStage.IncrementFailedCount();
               }

               throw;
            }
            catch ( Exception ex )
            {
               // A rethrow from the REST catch above never reaches this clause, because sibling
               // catch clauses only see exceptions from the try block. Fatal errors leave without
               // recording a target result.
               if ( ExceptionUtil.IsFatal( ex ) )
               {
                  throw;
               }

               fragmentJob.Parent.TargetSet.TargetResults[ target.TargetId ] = UploadTargetResult.GeneralException;
               RateLimitedStage.IncrementFailedCount();
               throw;
            }
         }
      }
   }
}
