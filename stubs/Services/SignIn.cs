// Stand-in for the sign-in service (auth.example, /api/v1/client/...): accounts made by user-create,
// sessions only for the right password, reset codes "e-mailed" by printing them on the console.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace ZenbeLio.Services
{
	public partial class ServicesServer
	{
		internal class Account
		{
			public string UserName;
			public string Email;
			public string Password;
		}

		private class ResetCode
		{
			public Account Account;
			public DateTime Issued;
		}

		[JsonProperty]
		private readonly List<Account> accounts = new List<Account>();
		[JsonProperty]
		private readonly Dictionary<string, Account> sessions = new Dictionary<string, Account>();
		private readonly Dictionary<string, ResetCode> resetCodes = new Dictionary<string, ResetCode>();

		// How long a password reset code stays good.
		public TimeSpan ResetCodeLifetime { get; set; } = TimeSpan.FromMinutes(30);

		private Account FindAccount(string nameOrEmail)
		{
			return accounts.FirstOrDefault(a => string.Equals(a.UserName, nameOrEmail, StringComparison.OrdinalIgnoreCase)
				|| string.Equals(a.Email, nameOrEmail, StringComparison.OrdinalIgnoreCase));
		}

		// The account of a session token, or null.
		private Account SessionAccount(Call call)
		{
			string token = call["SessionToken"];
			lock (sync)
			{
				return token != null && sessions.TryGetValue(token, out Account account) ? account : null;
			}
		}

		private string RequestSession(Call call)
		{
			lock (sync)
			{
				Account account = FindAccount(call["UserEmail"] ?? "");
				if (account == null || account.Password != call["UserPassword"])
				{
					return SendJson(call, Error("31", "Invalid username, email or password"));
				}
				string token = NewToken();
				sessions[token] = account;
				return SendJson(call, Success("SessionUsername", account.UserName, "SessionEmail", account.Email, "SessionToken", token));
			}
		}

		private string UserCreate(Call call)
		{
			string name = call["UserName"];
			string email = call["UserEmail"];
			string password = call["UserPassword"];
			if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
			{
				return SendJson(call, Error("20", "User name, e-mail and password are needed"));
			}
			lock (sync)
			{
				if (FindAccount(name) != null)
				{
					return SendJson(call, Error("25", "That user name is taken"));
				}
				if (FindAccount(email) != null)
				{
					return SendJson(call, Error("24", "That e-mail is taken"));
				}
				var account = new Account() { UserName = name, Email = email, Password = password };
				accounts.Add(account);
				AcceptPendingInvites(account);
				return SendJson(call, Success("UserName", name, "UserEmail", email));
			}
		}

		private string PasswordReset(Call call)
		{
			lock (sync)
			{
				Account account = FindAccount(call["UserEmail"] ?? "");
				if (account == null)
				{
					return SendJson(call, Error("51", "No such account"));
				}
				string code;
				do
				{
					code = RandomNumberGenerator.GetInt32(0, 1000000).ToString("000000");
				}
				while (resetCodes.ContainsKey(code));
				resetCodes[code] = new ResetCode() { Account = account, Issued = DateTime.UtcNow };
				WriteLine(string.Format("Password reset code for {0} <{1}>: {2}", account.UserName, account.Email, code));
				return SendJson(call, Success());
			}
		}

		private string PasswordChange(Call call)
		{
			lock (sync)
			{
				string code = (call["ResetCode"] ?? "").Trim();
				if (!resetCodes.TryGetValue(code, out ResetCode reset))
				{
					return SendJson(call, Error("52", "Wrong reset code"));
				}
				if (DateTime.UtcNow - reset.Issued > ResetCodeLifetime)
				{
					return SendJson(call, Error("53", "Expired reset code"));
				}
				if (string.IsNullOrEmpty(call["UserPassword"]))
				{
					return SendJson(call, Error("20", "A password is needed"));
				}
				reset.Account.Password = call["UserPassword"];
				resetCodes.Remove(code);
				return SendJson(call, Success());
			}
		}
	}
}
