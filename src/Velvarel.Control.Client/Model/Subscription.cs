using System;
using Velvarel.Core;

namespace Velvarel.Control.Client.Model
{
    /// <summary>
    /// Links a user to a followed article, with the send frequency and the time of the last send.
    /// </summary>
    public class Subscription
    {
        public Subscription() { }

        /// <summary>
        /// Builds Article from the id and type. The parameterless constructor leaves Article null.
        /// </summary>
        public Subscription(OverlayId userId, SubscriptionType type, OverlayId articleId, SubscriptionArticleType articleType)
        {
            this.UserId = userId;
            this.Type = type;
            this.Article = new SubscriptionArticle(articleId, articleType);
        }

        /// <summary>
        /// Subscription Type to known In the Notifications World what Notication type we should send an email for
        /// </summary>
        public SubscriptionType Type { get; set; }

        /// <summary>
        /// UserId that has the Subscription
        /// </summary>
        public OverlayId UserId { get; set; }

        /// <summary>
        /// OrganizationId is where the userId belongs
        /// </summary>
        public Organization Organization { get; set; }

        /// <summary>
        /// The Article Type the user has signed up for
        /// </summary>
        public SubscriptionArticle Article { get; set; }

        /// <summary>
        /// Is the last time a subscription email was sent
        /// </summary>
        public DateTime LastSentTime { get; set; }

        /// <summary>
        /// This is how Frequently the subscription is suppose to be sent
        /// </summary>
        public Frequency Frequency { get; set; }

        /// <summary>
        /// Depending on the frequency this will how often the subscription period really is
        /// </summary>
        public int FrequencyValue { get; set; }

        /// <summary>
        /// Reads Article.Id and Article.Type, so Article must be set before this is called, or it
        /// throws NullReferenceException.
        /// </summary>
        public override string ToString()
        {
            return string.Format("subscription (UserId= {0}; Type= {1}; ArticleId = {2}; ArticleType = {3}, LastSentTime= {4};)",
                this.UserId.ToString(), this.Type.ToString(), this.Article.Id.ToString(), this.Article.Type.ToString(), this.LastSentTime);
        }
    }
}
