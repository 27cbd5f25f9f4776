/*
 * Confirms or reconfirms lists of fragment ids and returns a result for each id. Both operations
 * come in two forms. One blocks and returns the dictionary. The other is an iterator of async
 * results that gives the dictionary through the passed Async. BatchSizeLimit gives a per-batch
 * size figure alongside them.
 */
using System.Collections.Generic;
using Velvarel.Control.Client.Model;
using Velvarel.Core.Asynchronous;

namespace Velvarel.Storage.Node.Contribution
{
    public interface IFragmentConfirmer
    {
        uint BatchSizeLimit { get; }
        Dictionary<FragmentId, FragmentConfirmResult> ConfirmFragments(List<FragmentId> fragmentsToConfirm);
        IEnumerator<System.IAsyncResult> ConfirmFragmentsAsync(Async<Dictionary<FragmentId, FragmentConfirmResult>> outer, List<FragmentId> fragmentsToConfirm);
        Dictionary<FragmentId, FragmentConfirmResult> ReconfirmFragments(List<FragmentId> fragmentsToConfirm);
        IEnumerator<System.IAsyncResult> ReconfirmFragmentsAsync(Async<Dictionary<FragmentId, FragmentConfirmResult>> outer, List<FragmentId> fragmentsToConfirm);
    }
}
