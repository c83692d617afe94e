// Stand-in for the firmware service (firmware-service.example): the latest firmware per make and
// model from firmware.txt, and the Intel HEX files under firmware/ to download. Each file's data
// bytes carry its version as the ASCII text "FIRMWARE_VERSION:<version>" ended by a zero byte.
using System;
using System.IO;
using System.Linq;

namespace ZenbeLio.Services
{
	public partial class ServicesServer
	{
		private string FirmwareVersion(Call call)
		{
			string[] entry = File.ReadAllLines(Path.Combine(DataFolder, "firmware.txt"))
				.Where(line => !line.StartsWith("#"))
				.Select(line => line.Split('\t'))
				.FirstOrDefault(fields => string.Equals(fields[0], call["DeviceMake"], StringComparison.OrdinalIgnoreCase)
					&& string.Equals(fields[1], call["DeviceModel"], StringComparison.OrdinalIgnoreCase));
			if (entry == null)
			{
				return SendJson(call, Error("61", "No firmware for this make and model"));
			}
			return SendJson(call, Success("CurrentFirmwareKey", entry[2],
				"CurrentFirmwareUrl", BaseUrl + "firmware/" + Uri.EscapeDataString(entry[5]),
				"CurrentFirmwareReference", entry[3],
				"CurrentFirmwareReleaseDate", entry[4]));
		}

		private string FirmwareFile(Call call, string name)
		{
			string path = Path.Combine(DataFolder, "firmware", Path.GetFileName(name));
			if (!File.Exists(path))
			{
				return NotFound(call, "no firmware file " + name);
			}
			SendBytes(call, File.ReadAllBytes(path), "text/plain");
			return "firmware file " + name;
		}
	}
}
