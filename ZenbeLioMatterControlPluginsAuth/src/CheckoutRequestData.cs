/*
 * Request model for a checkout holding tokens, contact email, card details, product keys, coupon
 * codes and a nested billing address; every member except AffiliateCode is settable.
 */
using System.Collections.Generic;
using ZenbeLio.MatterControl.SettingsManagement;

namespace ZenbeLio.MatterControl.Plugins.AuthenticationPlugin
{
	public class CheckoutRequestData
	{
		public string SessionToken { get; set; }
		public string ClientToken { get; set; }
		public string EmailAddress { get; set; }
		public string CardType { get; set; }
		public string CardNumber { get; set; }
		public string CardExpireMonth { get; set; }
		public string CardExpireYear { get; set; }
		public string CardCode { get; set; }
		/// <summary>
		/// Read-only and not stored: each read returns the current OemSettings affiliate code.
		/// </summary>
		public string AffiliateCode { get { return OemSettings.Instance.AffiliateCode; } }
		public List<string> ProductKeys { get; set; }
		public CheckoutBillingAddress BillingAddress { get; set; }
		public List<string> CouponCodes { get; set; }
	}

	/// <summary>
	/// CheckoutAddressForm fills this in, with State holding a US dropdown value or free province
	/// text, depending on CountryCode.
	/// </summary>
	public class CheckoutBillingAddress
	{
		public string Recipient { get; set; }
		public string AddressOne { get; set; }
		public string AddressTwo { get; set; }
		public string State { get; set; }
		public string City { get; set; }
		public string PostalCode { get; set; }
		public string CountryCode { get; set; }
	}
}
