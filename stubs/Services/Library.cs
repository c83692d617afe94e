// Stand-in for the cloud library (cloud-library.example /api/1/client/..., /dl/1/retrieve/...) and
// sharing (cloud-share.example /api/1/client/share/...): collections and items with uploaded files,
// thumbnails, search, downloads, share codes and invites. Each user has a root collection and the
// locked special collections "purchased" and "sharedwithme".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZenbeLio.Services
{
	public partial class ServicesServer
	{
		private class Collection
		{
			public string Key = NewToken();
			public string Name;
			public string KeyName;
			public Account Owner;
			public Collection Parent;
			public List<Collection> Children = new List<Collection>();
			public List<Holding> Items = new List<Holding>();
			public DateTime Created = DateTime.UtcNow;
			public DateTime Modified = DateTime.UtcNow;
			public bool IsLocked;
		}

		private class Holding
		{
			public Item Item;
			public string PermissionType;
			public DateTime Created = DateTime.UtcNow;
		}

		private class Item
		{
			public string Key = NewToken();
			public string Name;
			public Account Owner;
			public string FileKey;
			public string FileExtension;
			public byte[] File;
			public string ThumbnailUrl;
			public DateTime Created = DateTime.UtcNow;
		}

		private class PendingUpload
		{
			public Account Account;
			public string ItemKey;
			public Item Item;
			public Collection Collection;
			public string Name;
			public string FileName;
			public string TargetFileKey;
		}

		private const long bytesAllowed = 1000000000;

		[JsonProperty]
		private readonly Dictionary<string, Collection> collections = new Dictionary<string, Collection>();
		[JsonProperty]
		private readonly Dictionary<string, Item> items = new Dictionary<string, Item>();
		private readonly Dictionary<string, PendingUpload> uploads = new Dictionary<string, PendingUpload>();
		[JsonProperty]
		private readonly Dictionary<string, byte[]> thumbnails = new Dictionary<string, byte[]>();
		[JsonProperty]
		private readonly Dictionary<string, Item> shareCodes = new Dictionary<string, Item>();
		[JsonProperty]
		private readonly Dictionary<string, List<Item>> pendingInvites = new Dictionary<string, List<Item>>(StringComparer.OrdinalIgnoreCase);

		// The user's root ("root"), "purchased" or "sharedwithme" collection, made on first use.
		private Collection SpecialCollection(Account account, string keyName)
		{
			Collection found = collections.Values.FirstOrDefault(c => c.Owner == account && c.KeyName == keyName);
			if (found == null)
			{
				found = new Collection() { Owner = account, KeyName = keyName, IsLocked = keyName != "root" };
				found.Name = keyName == "root" ? "Cloud Library" : keyName == "purchased" ? "Purchased" : "Shared with Me";
				collections[found.Key] = found;
			}
			return found;
		}

		// A collection of the user by key (the root for no key), or null.
		private Collection OwnCollection(Account account, string key)
		{
			if (key == null)
			{
				return SpecialCollection(account, "root");
			}
			return collections.TryGetValue(key, out Collection found) && found.Owner == account ? found : null;
		}

		private IEnumerable<Holding> Holdings(Account account)
		{
			return collections.Values.Where(c => c.Owner == account).SelectMany(c => c.Items);
		}

		private Item ReachableItem(Account account, string key)
		{
			return Holdings(account).Select(h => h.Item).FirstOrDefault(i => i.Key == key);
		}

		private static string Time(DateTime time)
		{
			return time.ToString("o");
		}

		private static JObject Reference(Collection collection)
		{
			if (collection == null)
			{
				return null;
			}
			return new JObject()
			{
				["Key"] = collection.Key,
				["Name"] = collection.Name,
				["ChildCollectionCount"] = collection.Children.Count,
				["ItemCount"] = collection.Items.Count,
				["DateTimeCreated"] = Time(collection.Created),
				["DateTimeModified"] = Time(collection.Modified),
			};
		}

		private static JObject Permission(Holding holding)
		{
			Item item = holding.Item;
			return new JObject()
			{
				["DateTimeCreated"] = Time(holding.Created),
				["PermissionType"] = holding.PermissionType,
				["DigitalItem"] = new JObject()
				{
					["Key"] = item.Key,
					["Name"] = item.Name,
					["DateTimeCreated"] = Time(item.Created),
					["FileExtension"] = item.FileExtension,
					["FileKey"] = item.FileKey,
					["FileSizeBytes"] = item.File == null ? 0 : item.File.Length,
					["ItemType"] = "file",
					["LicenseType"] = holding.PermissionType == "owner" ? "user" : "shared",
					["ThumbnailUrl"] = item.ThumbnailUrl,
				},
			};
		}

		private string CollectionRetrieve(Call call)
		{
			Account account = SessionAccount(call);
			if (account == null)
			{
				return SendJson(call, Error("32", "Unknown session"));
			}
			lock (sync)
			{
				string keyName = call["CollectionKeyName"];
				Collection collection = call["CollectionKey"] == null && keyName != null
					? (keyName == "purchased" || keyName == "sharedwithme" ? SpecialCollection(account, keyName) : null)
					: OwnCollection(account, call["CollectionKey"]);
				if (collection == null)
				{
					return SendJson(call, Error("45", "Unknown collection"));
				}
				JObject data = Reference(collection);
				data.Remove("ChildCollectionCount");
				data["IsLocked"] = collection.IsLocked;
				data["ChildCollections"] = new JArray(collection.Children.Select(Reference));
				data["ChildPermissions"] = new JArray(collection.Items.Select(Permission));
				data["ParentCollection"] = Reference(collection.Parent);
				long used = items.Values.Where(i => i.Owner == account && i.File != null).Sum(i => (long)i.File.Length);
				JObject answer = Success();
				answer["Collection"] = data;
				answer["UserData"] = new JObject()
				{
					["BytesAvailable"] = bytesAllowed - used,
					["BytesUsed"] = used,
					["BytesAllowed"] = bytesAllowed,
					["FileCount"] = items.Values.Count(i => i.Owner == account && i.File != null),
				};
				return SendJson(call, answer) + " (" + collection.Name + ", key " + collection.Key + ")";
			}
		}

		// The session's account and a collection of it that may change, or an error answer.
		private string ChangeableCollection(Call call, string key, out Account account, out Collection collection)
		{
			collection = null;
			account = SessionAccount(call);
			if (account == null)
			{
				return SendJson(call, Error("32", "Unknown session"));
			}
			collection = OwnCollection(account, key);
			if (collection == null || collection.IsLocked)
			{
				return SendJson(call, Error("45", "Unknown or locked collection"));
			}
			return null;
		}

		private string CollectionAdd(Call call)
		{
			lock (sync)
			{
				string error = ChangeableCollection(call, call["ParentCollectionKey"], out Account account, out Collection parent);
				if (error != null)
				{
					return error;
				}
				var collection = new Collection() { Name = call["CollectionName"] ?? "", Owner = account, Parent = parent };
				collections[collection.Key] = collection;
				parent.Children.Add(collection);
				parent.Modified = DateTime.UtcNow;
				NotifyCollection(account, parent);
				return SendJson(call, Success("CollectionKey", collection.Key));
			}
		}

		private string CollectionEdit(Call call)
		{
			lock (sync)
			{
				string error = ChangeableCollection(call, call["CollectionKey"] ?? "", out Account account, out Collection collection);
				if (error != null)
				{
					return error;
				}
				collection.Name = call["CollectionName"] ?? collection.Name;
				collection.Modified = DateTime.UtcNow;
				NotifyCollection(account, collection.Parent);
				return SendJson(call, Success());
			}
		}

		private string CollectionRemove(Call call)
		{
			lock (sync)
			{
				string error = ChangeableCollection(call, call["CollectionKey"] ?? "", out Account account, out Collection collection);
				if (error != null)
				{
					return error;
				}
				if (collection.Parent == null)
				{
					return SendJson(call, Error("45", "The root collection stays"));
				}
				collection.Parent.Children.Remove(collection);
				var removing = new List<Collection>() { collection };
				for (int i = 0; i < removing.Count; i++)
				{
					removing.AddRange(removing[i].Children);
					collections.Remove(removing[i].Key);
				}
				DropRemovedItems(account);
				NotifyCollection(account, collection.Parent);
				return SendJson(call, Success());
			}
		}

		// An item that none of its owner's collections holds any more is deleted, shares included.
		private void DropRemovedItems(Account account)
		{
			HashSet<Item> held = Holdings(account).Select(h => h.Item).ToHashSet();
			foreach (Item item in items.Values.Where(i => i.Owner == account && !held.Contains(i)).ToList())
			{
				items.Remove(item.Key);
				foreach (Collection collection in collections.Values.Where(c => c.Items.RemoveAll(h => h.Item == item) > 0))
				{
					NotifyCollection(collection.Owner, collection);
				}
			}
		}

		private string CollectionRemoveItem(Call call)
		{
			lock (sync)
			{
				string error = ChangeableCollection(call, call["CollectionKey"], out Account account, out Collection collection);
				if (error != null)
				{
					return error;
				}
				JToken keys = call.Values["DigitalItemKey"];
				var removing = keys is JArray list ? list.Select(k => (string)k).ToList() : new List<string>() { (string)keys };
				int removed = collection.Items.RemoveAll(h => removing.Contains(h.Item.Key));
				collection.Modified = DateTime.UtcNow;
				DropRemovedItems(account);
				NotifyCollection(account, collection);
				return SendJson(call, Success("Removed", removed.ToString()));
			}
		}

		private string ItemEdit(Call call)
		{
			Account account = SessionAccount(call);
			lock (sync)
			{
				if (account == null)
				{
					return SendJson(call, Error("32", "Unknown session"));
				}
				if (!items.TryGetValue(call["DigitalItemKey"] ?? "", out Item item) || item.Owner != account)
				{
					return SendJson(call, Error("43", "Not an item of this user"));
				}
				item.Name = call["Name"] ?? item.Name;
				foreach (Collection holder in collections.Values.Where(c => c.Items.Any(h => h.Item == item)).ToList())
				{
					NotifyCollection(holder.Owner, holder);
				}
				return SendJson(call, Success());
			}
		}

		private string ItemRetrieve(Call call)
		{
			Account account = SessionAccount(call);
			lock (sync)
			{
				if (account == null)
				{
					return SendJson(call, Error("32", "Unknown session"));
				}
				Holding holding = Holdings(account).FirstOrDefault(h => h.Item.Key == call["DigitalItemKey"]);
				if (holding == null)
				{
					return SendJson(call, Error("43", "No such item for this user"));
				}
				JObject answer = Success();
				answer["DigitalItem"] = Permission(holding)["DigitalItem"];
				return SendJson(call, answer);
			}
		}

		private string FileUploadUrl(Call call)
		{
			lock (sync)
			{
				var upload = new PendingUpload() { TargetFileKey = NewToken() };
				if (call["DigitalItemKey"] != null)
				{
					upload.Account = SessionAccount(call);
					if (upload.Account == null)
					{
						return SendJson(call, Error("32", "Unknown session"));
					}
					if (!items.TryGetValue(call["DigitalItemKey"], out upload.Item) || upload.Item.Owner != upload.Account)
					{
						return SendJson(call, Error("43", "Not an item of this user"));
					}
					upload.ItemKey = upload.Item.Key;
				}
				else
				{
					string error = ChangeableCollection(call, call["CollectionKey"], out upload.Account, out upload.Collection);
					if (error != null)
					{
						return error;
					}
					upload.ItemKey = NewToken();
					upload.Name = call["DigitalItemName"];
					upload.FileName = call["FileName"];
				}
				string uploadToken = NewToken();
				uploads[uploadToken] = upload;
				return SendJson(call, Success("DigitalItemKey", upload.ItemKey, "UploadToken", uploadToken,
					"UploadUrl", BaseUrl + "api/1/client/file/upload", "TargetFileKey", upload.TargetFileKey));
			}
		}

		// The multipart upload that get-upload-url names: stores the file of an upload token.
		private string FileUpload(Call call)
		{
			Account account = SessionAccount(call);
			lock (sync)
			{
				if (!uploads.TryGetValue(call["UploadToken"] ?? "", out PendingUpload upload) || upload.Account != account)
				{
					return SendJson(call, Error("47", "Unknown upload token"));
				}
				if (!call.Files.TryGetValue("file", out byte[] data))
				{
					return SendJson(call, Error("48", "No file"));
				}
				uploads.Remove(call["UploadToken"]);
				Item item = upload.Item;
				if (item == null)
				{
					item = new Item() { Key = upload.ItemKey, Name = upload.Name ?? Path.GetFileNameWithoutExtension(upload.FileName ?? ""), Owner = account };
					items[item.Key] = item;
					upload.Collection.Items.Add(new Holding() { Item = item, PermissionType = "owner" });
					upload.Collection.Modified = DateTime.UtcNow;
				}
				item.File = data;
				item.FileKey = upload.TargetFileKey;
				item.FileExtension = Path.GetExtension(call.FileNames["file"]).TrimStart('.').ToLowerInvariant();
				if (call["InvalidateThumbnail"] == "true")
				{
					item.ThumbnailUrl = null;
				}
				foreach (Collection collection in collections.Values.Where(c => c.Owner == account && c.Items.Any(h => h.Item == item)).ToList())
				{
					NotifyCollection(account, collection);
				}
				return SendJson(call, Success("DigitalItemKey", item.Key, "FileKey", item.FileKey)) + " (" + item.Name + ", " + data.Length + " bytes, item key " + item.Key + ")";
			}
		}

		private string ThumbnailUpload(Call call)
		{
			Account account = SessionAccount(call);
			lock (sync)
			{
				if (account == null)
				{
					return SendJson(call, Error("32", "Unknown session"));
				}
				Item item = ReachableItem(account, call["DigitalItemKey"]);
				if (item == null || !call.Files.TryGetValue("file", out byte[] data))
				{
					return SendJson(call, Error("43", "No such item or no file"));
				}
				string token = NewToken();
				thumbnails[token] = data;
				item.ThumbnailUrl = BaseUrl + "api/1/client/thumbnail/" + token;
				return SendJson(call, Success("ThumbnailUrl", item.ThumbnailUrl));
			}
		}

		private string ThumbnailFile(Call call, string token)
		{
			lock (sync)
			{
				if (!thumbnails.TryGetValue(token, out byte[] data))
				{
					return NotFound(call, "no thumbnail " + token);
				}
				SendBytes(call, data, "image/png");
				return "thumbnail " + token;
			}
		}

		private string PermissionSearch(Call call)
		{
			Account account = SessionAccount(call);
			lock (sync)
			{
				if (account == null)
				{
					return SendJson(call, Error("32", "Unknown session"));
				}
				string term = call["SearchTerm"] ?? "";
				var found = Holdings(account).Where(h => h.Item.Name != null && h.Item.Name.Contains(term, StringComparison.OrdinalIgnoreCase))
					.GroupBy(h => h.Item).Select(g => g.First());
				JObject answer = Success();
				answer["SearchResults"] = new JArray(found.Select(Permission));
				return SendJson(call, answer) + " (" + ((JArray)answer["SearchResults"]).Count + " found)";
			}
		}

		private string Download(Call call, string itemKey, string sessionToken)
		{
			lock (sync)
			{
				Item item = sessions.TryGetValue(sessionToken, out Account account) ? ReachableItem(account, itemKey) : null;
				if (item == null || item.File == null)
				{
					return NotFound(call, "no item " + itemKey + " for this session");
				}
				SendBytes(call, item.File, "application/octet-stream");
				return "file of " + item.Name;
			}
		}

		// The session's account and an item it owns, or an error answer.
		private string OwnItem(Call call, out Account account, out Item item)
		{
			item = null;
			account = SessionAccount(call);
			if (account == null)
			{
				return SendJson(call, Error("32", "Unknown session"));
			}
			if (!items.TryGetValue(call["DigitalItemKey"] ?? "", out item) || item.Owner != account)
			{
				return SendJson(call, Error("43", "Not an item of this user"));
			}
			return null;
		}

		private void ShareWith(Account account, Item item)
		{
			Collection shared = SpecialCollection(account, "sharedwithme");
			if (item.Owner != account && !shared.Items.Any(h => h.Item == item))
			{
				shared.Items.Add(new Holding() { Item = item, PermissionType = "read" });
				shared.Modified = DateTime.UtcNow;
				NotifyCollection(account, shared);
				NotifyRoot(account);
			}
		}

		private void AcceptPendingInvites(Account account)
		{
			if (pendingInvites.Remove(account.Email, out List<Item> invited))
			{
				invited.ForEach(item => ShareWith(account, item));
			}
		}

		private string ShareCreateCode(Call call)
		{
			lock (sync)
			{
				string error = OwnItem(call, out Account account, out Item item);
				if (error != null)
				{
					return error;
				}
				string code;
				do
				{
					code = NewToken(4).ToUpperInvariant();
				}
				while (shareCodes.ContainsKey(code));
				shareCodes[code] = item;
				return SendJson(call, Success("Code", code));
			}
		}

		private string ShareCreateInvite(Call call)
		{
			lock (sync)
			{
				string error = OwnItem(call, out Account account, out Item item);
				if (error != null)
				{
					return error;
				}
				string email = (call["UserEmail"] ?? "").Trim();
				if (!email.Contains('@'))
				{
					return SendJson(call, Error("44", "Not an e-mail address"));
				}
				Account invited = accounts.FirstOrDefault(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase));
				if (invited != null)
				{
					ShareWith(invited, item);
				}
				else
				{
					pendingInvites.TryAdd(email, new List<Item>());
					pendingInvites[email].Add(item);
				}
				return SendJson(call, Success());
			}
		}

		private string ShareRedeemCode(Call call)
		{
			Account account = SessionAccount(call);
			lock (sync)
			{
				if (account == null)
				{
					return SendJson(call, Error("32", "Unknown session"));
				}
				if (!shareCodes.TryGetValue((call["ShareCode"] ?? "").Trim().ToUpperInvariant(), out Item item))
				{
					return SendJson(call, Error("40", "Unknown code"));
				}
				ShareWith(account, item);
				return SendJson(call, Success());
			}
		}
	}
}
