/*
 * Pairs a change outcome with the optional version of that change and is marked for model
 * serialization. ToString prints both, and a missing version prints as empty text.
 */
using Velvarel.Core.Serialization;
using Velvarel.Core.Synchronization;

namespace Velvarel.Control.Client.Model
{
    [ModelSerializable]
    public class ItemChangeOutcome
    {
        public ChangeOutcome Outcome { get; set; }
        public VersionElement? ChangeVersion { get; set; }

        public override string ToString()
        {
            return string.Format("{0} {1}.", Outcome, ChangeVersion);
        }
    }
}
