/*
 * Callbacks for transfer progress at three levels (file, block and fragment). Each level has a
 * start hook, a middle hook and a stop hook, and receives its matching event-args type.
 */
using Velvarel.Control.Client.Pipeline;

namespace Velvarel.Control.Client
{
    interface IVelvarelClientEvents
    {
        void OnFileStarting(FileItemEventArgs args);
        void OnFileTransferring(FileItemEventArgs args);
        void OnFileStopped(FileItemEventArgs args);

        void OnBlockStarting(BlockItemEventArgs args);
        void OnBlockFragmentsReady(BlockItemEventArgs args);
        void OnBlockStopped(BlockItemEventArgs args);

        void OnFragmentStarting(FragmentItemEventArgs args);
        void OnFragmentTransferring(FragmentItemEventArgs args);
        void OnFragmentStopped(FragmentItemEventArgs args);
    }
}
