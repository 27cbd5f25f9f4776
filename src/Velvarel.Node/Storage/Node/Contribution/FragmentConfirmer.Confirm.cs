/*
 * Two entry points that share one confirmation routine and differ only in the cloud client
 * Begin/End pair they pass, confirm or reconfirm. The outer Async's result is a dictionary of
 * confirm results keyed by fragment id.
 */
using System;
using System.Collections.Generic;
using Velvarel.Control.Client.Model;
using Velvarel.Core.Asynchronous;

namespace Velvarel.Storage.Node.Contribution
{
    public partial class FragmentConfirmer
    {
        public IEnumerator<IAsyncResult> ConfirmFragmentsAsync(Async<Dictionary<FragmentId, FragmentConfirmResult>> outer, List<FragmentId> fragmentsToConfirm)
        {
            return ConfirmFragmentsAsync(outer, fragmentsToConfirm, cloudClient.BeginConfirmFragments, cloudClient.EndConfirmFragments);
        }

        public IEnumerator<IAsyncResult> ReconfirmFragmentsAsync(Async<Dictionary<FragmentId, FragmentConfirmResult>> outer, List<FragmentId> fragmentsToConfirm)
        {
            return ConfirmFragmentsAsync(outer, fragmentsToConfirm, cloudClient.BeginReconfirmFragments, cloudClient.EndReconfirmFragments);
        }
    }
}
