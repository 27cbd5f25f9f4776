/*
 * Wraps a control-client Node for display, exposing its id and customer id; the node's name,
 * copied once at construction, is its text.
 */
using Velvarel.Core;

namespace Velvarel.Node.Application
{
	public class NodeViewModel : ViewModelBase
	{
		public NodeViewModel(Velvarel.Control.Client.Model.Node node)
		{
			Node = node;
			DisplayName = node.Name;
		}

		public Velvarel.Control.Client.Model.Node Node { get; private set; }

		public OverlayId Id
		{
			get { return Node.Id; }
		}

		public OverlayId? CustomerId
		{
			get { return Node.CustomerId; }
		}

		public override string ToString()
		{
			return DisplayName;
		}
	}
}
