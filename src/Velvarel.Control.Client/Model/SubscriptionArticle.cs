/*
 * Pairs an id with an article type; both are set once by the constructor and are read-only from
 * outside.
 */
using System;
using Velvarel.Core;

namespace Velvarel.Control.Client.Model
{
	public class SubscriptionArticle
	{
		public SubscriptionArticle(OverlayId id, SubscriptionArticleType type)
		{
			Id = id;
			Type = type;
		}

		public OverlayId Id { get; private set; }
		public SubscriptionArticleType Type { get; private set; }
	}
}
