// Stand-in for the store (store-api.example), the redemption service (redemptions.example) and the
// permission (licence) service (permissions.example). A billing stand-in answers unpaid: orders
// are always declined, no code is ever accepted, no permission is ever granted.
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ZenbeLio.Services
{
	public partial class ServicesServer
	{
		// The lines of store.txt whose first field is the kind asked for.
		private string[][] StoreEntries(string kind)
		{
			return File.ReadAllLines(Path.Combine(DataFolder, "store.txt"))
				.Where(line => !line.StartsWith("#"))
				.Select(line => line.Split('\t'))
				.Where(fields => fields[0] == kind)
				.ToArray();
		}

		private string ProductInfo(Call call)
		{
			var products = new JArray();
			string[][] entries = StoreEntries("product");
			foreach (JToken key in call.Values["ProductKeys"] as JArray ?? new JArray())
			{
				string[] product = entries.FirstOrDefault(e => e[1] == (string)key);
				if (product == null)
				{
					return SendJson(call, Error("41", "Unknown product " + key));
				}
				products.Add(new JObject()
				{
					["ProductName"] = product[2],
					["ProductType"] = product[3],
					["ProductWeight"] = product[4],
					["ProductBasePrice"] = product[5],
				});
			}
			JObject answer = Success();
			answer["Products"] = products;
			return SendJson(call, answer);
		}

		private string DiscountInfo(Call call)
		{
			string code = (call["CouponCode"] ?? "").Trim();
			string[] coupon = StoreEntries("coupon").FirstOrDefault(e => string.Equals(e[1], code, StringComparison.OrdinalIgnoreCase));
			if (coupon == null)
			{
				return SendJson(call, Error("42", "Unknown coupon"));
			}
			return SendJson(call, Success("CouponCode", coupon[1], "DiscountRate", coupon[2], "DiscountAmount", coupon[3]));
		}

		private string OrderProcess(Call call)
		{
			if (SessionAccount(call) == null)
			{
				return SendJson(call, Error("40", "Unknown session"));
			}
			return SendJson(call, Error("53", "Payment declined"));
		}

		private string CodeRedeem(Call call)
		{
			if (SessionAccount(call) == null)
			{
				return SendJson(call, Error("52", "Unknown session"));
			}
			return SendJson(call, Error("51", "Invalid or expired code"));
		}

		private string PermissionVerify(Call call)
		{
			return SendJson(call, Success("Exists", "false"));
		}
	}
}
