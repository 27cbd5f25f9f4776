/*
 * Billing record for an organization. It holds the cardholder name, card type, number, security
 * code and expiry, all as strings, plus the billing address parts, the payment info type and a
 * first-time-update flag.
 */
using Velvarel.Core;
using Velvarel.Core.Serialization;

namespace Velvarel.Control.Client.Model
{
	public class PaymentInformation
	{
		public Organization OwnerOrganization { get; set; }

		public OverlayId OrganizationId { get; set; }

		public string NameOnCard { get; set; }
		public string CreditCardType { get; set; }
		public string CreditCardNumber { get; set; }
		public string CreditCardCcv { get; set; }
		public string ExpirationMonth { get; set; }
		public string ExpirationYear { get; set; }

		public string BillingStreet { get; set; }
		public string BillingCity { get; set; }
		public string BillingState { get; set; }
		public string BillingPostalCode { get; set; }
		public string BillingCountry { get; set; }
		public PaymentInfoType PaymentInfoType { get; set; }
		public bool IsFirstTimeUpdate { get; set; }
	}
}
