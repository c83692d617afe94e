// Stand-in for the host application's settings and data folders: each settings class is a small
// JSON file in the data folder, kept across runs.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace ZenbeLio.MatterControl.DataStorage
{
	public class ApplicationDataStorage
	{
		/// <summary>The environment variable that chooses the data folder.</summary>
		public const string DataFolderSetting = "ZENBELIO_DATA_DIR";

		public static ApplicationDataStorage Instance { get; } = new ApplicationDataStorage();

		public static string ApplicationUserDataPath
		{
			get
			{
				string path = Environment.GetEnvironmentVariable(DataFolderSetting);
				if (string.IsNullOrEmpty(path))
				{
					path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenbeLioMatterControl");
				}
				Directory.CreateDirectory(Path.Combine(path, "cache"));
				return path;
			}
		}

		public string ApplicationLibraryDataPath
		{
			get { return Folder(Path.Combine(ApplicationUserDataPath, "Library")); }
		}

		public string ApplicationTempDataPath
		{
			get { return Folder(Path.Combine(ApplicationUserDataPath, "data", "temp")); }
		}

		/// <summary>Where the program's own files lie (the avrdude stand-in among them).</summary>
		public string ApplicationPath
		{
			get { return AppContext.BaseDirectory; }
		}

		public string GetTempFileName(string fileExtension = null)
		{
			string name = Path.ChangeExtension(Guid.NewGuid().ToString(), string.IsNullOrEmpty(fileExtension) ? null : fileExtension.TrimStart('.'));
			return Path.Combine(ApplicationTempDataPath, name);
		}

		private static string Folder(string path)
		{
			Directory.CreateDirectory(path);
			return path;
		}
	}
}

namespace ZenbeLio.MatterControl
{
	using ZenbeLio.MatterControl.DataStorage;

	/// <summary>Named string values kept in one JSON file of the data folder.</summary>
	public class SettingsFile
	{
		private readonly string fileName;
		private readonly object locker = new object();

		protected SettingsFile(string fileName)
		{
			this.fileName = fileName;
		}

		private string FilePath
		{
			get { return Path.Combine(ApplicationDataStorage.ApplicationUserDataPath, fileName); }
		}

		private Dictionary<string, string> Load()
		{
			return File.Exists(FilePath)
				? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new Dictionary<string, string>()
				: new Dictionary<string, string>();
		}

		public string get(string key)
		{
			lock (locker)
			{
				string value;
				return Load().TryGetValue(key, out value) ? value : null;
			}
		}

		public string Get(string key)
		{
			return get(key);
		}

		public void set(string key, string value)
		{
			lock (locker)
			{
				var values = Load();
				if (value == null)
				{
					values.Remove(key);
				}
				else
				{
					values[key] = value;
				}
				File.WriteAllText(FilePath, JsonConvert.SerializeObject(values, Formatting.Indented));
			}
		}

		public void Set(string key, string value)
		{
			set(key, value);
		}
	}

	public class ApplicationSettings : SettingsFile
	{
		public static string OpenPrintableFileParams = "STL, AMF, GCODE|*.stl;*.amf;*.gcode";

		public static ApplicationSettings Instance { get; } = new ApplicationSettings();

		private ApplicationSettings() : base("application-settings.json")
		{
		}
	}

	public class UserSettings : SettingsFile
	{
		public static UserSettings Instance { get; } = new UserSettings();

		private UserSettings() : base("user-settings.json")
		{
		}
	}
}

namespace ZenbeLio.MatterControl.SlicerConfiguration
{
	public class PrinterSettings : SettingsFile
	{
		public static PrinterSettings Instance { get; } = new PrinterSettings();

		private PrinterSettings() : base("printer-settings.json")
		{
		}
	}
}

namespace ZenbeLio.MatterControl.SettingsManagement
{
	public class OemSettings
	{
		public static OemSettings Instance { get; } = new OemSettings();

		public string AffiliateCode { get; set; } = "";
	}
}
