// Stand-in for the host application's printer profiles and printer connection. The printer is a
// device: connecting reads the firmware version from the simulated board's flash (board/flash.hex
// in the data folder, written by the avrdude stand-in), and a print steps through its layers on
// the UI thread's timer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using ZenbeLio.Agg;
using ZenbeLio.Agg.UI;
using ZenbeLio.MatterControl.DataStorage;
using ZenbeLio.MatterControl.PrinterCommunication;
using ZenbeLio.MatterControl.PrintQueue;

namespace ZenbeLio.MatterControl.DataStorage
{
	public class Printer
	{
		public int Id { get; set; }

		public string Name { get; set; }

		public string Make { get; set; }

		public string Model { get; set; }

		public string ComPort { get; set; }

		public string DeviceToken { get; set; }

		public static string ProfilesPath
		{
			get { return Path.Combine(ApplicationDataStorage.ApplicationUserDataPath, "printers.json"); }
		}

		/// <summary>The profiles kept in the data folder; two examples on first use, one without a port.</summary>
		public static List<Printer> LoadAll()
		{
			// Real MatterControl keeps printer profiles in its SQLite datastore; here they live in
			// printers.json. Until Commit writes that file, every call returns two new example
			// profiles with the fixed Ids 1 and 2.
			if (File.Exists(ProfilesPath))
			{
				return JsonConvert.DeserializeObject<List<Printer>>(File.ReadAllText(ProfilesPath));
			}
			return new List<Printer>()
			{
				new Printer() { Id = 1, Name = "Example E1", Make = "Example", Model = "E1", ComPort = "/dev/ttyStandIn0" },
				new Printer() { Id = 2, Name = "Example E1 (no port)", Make = "Example", Model = "E1" },
			};
		}

		public void Commit()
		{
			var printers = LoadAll();
			int index = printers.FindIndex(p => p.Id == Id);
			if (index < 0)
			{
				printers.Add(this);
			}
			else
			{
				printers[index] = this;
			}
			File.WriteAllText(ProfilesPath, JsonConvert.SerializeObject(printers, Formatting.Indented));
		}
	}
}

namespace ZenbeLio.MatterControl
{
	public class ActivePrinterProfile
	{
		public static ActivePrinterProfile Instance { get; } = new ActivePrinterProfile();

		public RootedObjectEventHandler ActivePrinterChanged = new RootedObjectEventHandler();

		private Printer activePrinter;

		public Printer ActivePrinter
		{
			get
			{
				return activePrinter;
			}
			set
			{
				if (activePrinter != value)
				{
					PrinterConnectionAndCommunication.Instance.Disable();
					activePrinter = value;
					ActivePrinterChanged.CallEvents(this, null);
				}
			}
		}
	}
}

namespace ZenbeLio.MatterControl.PrinterCommunication
{
	public class PrinterConnectionAndCommunication
	{
		public enum CommunicationStates { Disconnected, AttemptingToConnect, FailedToConnect, Connected, PreparingToPrint, Printing, Paused, FinishedPrint }

		public enum DetailedPrintingState { HomingAxis, HeatingBed, HeatingExtruder, Printing }

		public enum FirmwareTypes { Unknown, Standard }

		public static PrinterConnectionAndCommunication Instance { get; } = new PrinterConnectionAndCommunication();

		public const int LayersInPrint = 10;

		public RootedObjectEventHandler CommunicationStateChanged = new RootedObjectEventHandler();
		public RootedObjectEventHandler PrintingStateChanged = new RootedObjectEventHandler();
		public RootedObjectEventHandler FirmwareVersionRead = new RootedObjectEventHandler();

		private CommunicationStates communicationState = CommunicationStates.Disconnected;
		private int printRun;

		public static string BoardFlashPath
		{
			get { return Path.Combine(ApplicationDataStorage.ApplicationUserDataPath, "board", "flash.hex"); }
		}

		public CommunicationStates CommunicationState
		{
			get
			{
				return communicationState;
			}
			private set
			{
				if (communicationState != value)
				{
					communicationState = value;
					CommunicationStateChanged.CallEvents(this, null);
				}
			}
		}

		public DetailedPrintingState PrintingState { get; private set; } = DetailedPrintingState.Printing;

		public string PrintingStateString
		{
			get { return PrintingState.ToString(); }
		}

		public string PrinterConnectionStatusVerbose
		{
			get { return CommunicationState.ToString(); }
		}

		public bool PrinterIsConnected
		{
			get { return CommunicationState != CommunicationStates.Disconnected && CommunicationState != CommunicationStates.AttemptingToConnect && CommunicationState != CommunicationStates.FailedToConnect; }
		}

		public bool PrinterIsPrinting
		{
			get { return CommunicationState == CommunicationStates.Printing || CommunicationState == CommunicationStates.PreparingToPrint || CommunicationState == CommunicationStates.Paused; }
		}

		public PrintItemWrapper ActivePrintItem { get; private set; }

		public int CurrentlyPrintingLayer { get; private set; }

		public int TotalLayersInPrint
		{
			get { return ActivePrintItem == null ? 0 : LayersInPrint; }
		}

		public double PercentComplete
		{
			get { return TotalLayersInPrint == 0 ? 0 : CurrentlyPrintingLayer * 100.0 / TotalLayersInPrint; }
		}

		public string ComPort
		{
			get { return ActivePrinterProfile.Instance.ActivePrinter?.ComPort; }
		}

		public string DeviceCode { get; private set; }

		public string FirmwareVersion { get; private set; }

		public FirmwareTypes FirmwareType { get; private set; } = FirmwareTypes.Unknown;

		/// <summary>Connects to the active printer and reads its firmware version from the board.</summary>
		public void ConnectToActivePrinter()
		{
			// Unlike the real connection, no serial port is opened. The state turns Connected on
			// the next idle pass whenever a profile is active, even for the one without a port,
			// and the firmware version comes from the flash file rather than from a reply sent by
			// the printer.
			if (ActivePrinterProfile.Instance.ActivePrinter == null || PrinterIsConnected)
			{
				return;
			}
			CommunicationState = CommunicationStates.AttemptingToConnect;
			UiThread.RunOnIdle(() =>
			{
				if (CommunicationState != CommunicationStates.AttemptingToConnect)
				{
					return;
				}
				CommunicationState = CommunicationStates.Connected;
				FirmwareVersion = ReadBoardFirmwareVersion();
				FirmwareType = FirmwareVersion == null ? FirmwareTypes.Unknown : FirmwareTypes.Standard;
				FirmwareVersionRead.CallEvents(this, null);
			});
		}

		public void Disable()
		{
			printRun++;
			FirmwareVersion = null;
			FirmwareType = FirmwareTypes.Unknown;
			CommunicationState = CommunicationStates.Disconnected;
		}

		/// <summary>Resets the board through the port's DTR line; there is no board without a port.</summary>
		public void ArduinoDtrReset()
		{
			// The real method pulses DTR on the serial port to restart the board; this one only
			// throws when the active profile has no port and otherwise does nothing.
			if (string.IsNullOrEmpty(ComPort))
			{
				throw new IOException("No port to reset the board through.");
			}
		}

		/// <summary>Prints the queue's first item, or resumes a paused print.</summary>
		public void PrintActivePartIfPossible()
		{
			// Unlike a real print, nothing is sliced or sent as G-code. The queue's first item is
			// marked as printing, and the layer counter advances one step per delayed idle call up
			// to the fixed LayersInPrint of 10, whatever the part holds.
			if (CommunicationState == CommunicationStates.Paused)
			{
				CommunicationState = CommunicationStates.Printing;
				PrintNextLayer(printRun);
				return;
			}
			if (!PrinterIsConnected || PrinterIsPrinting || QueueData.Instance.Count == 0)
			{
				return;
			}
			ActivePrintItem = QueueData.Instance.Items[0];
			CurrentlyPrintingLayer = 0;
			CommunicationState = CommunicationStates.PreparingToPrint;
			PrintingState = DetailedPrintingState.Printing;
			CommunicationState = CommunicationStates.Printing;
			PrintingStateChanged.CallEvents(this, null);
			PrintNextLayer(++printRun);
		}

		public void RequestPause()
		{
			if (CommunicationState == CommunicationStates.Printing)
			{
				printRun++;
				CommunicationState = CommunicationStates.Paused;
			}
		}

		public void CancelPrint()
		{
			if (PrinterIsPrinting)
			{
				printRun++;
				CommunicationState = CommunicationStates.Connected;
			}
		}

		private void PrintNextLayer(int run)
		{
			UiThread.RunOnIdle(() =>
			{
				if (run != printRun || CommunicationState != CommunicationStates.Printing)
				{
					return;
				}
				CurrentlyPrintingLayer++;
				PrintingStateChanged.CallEvents(this, null);
				if (CurrentlyPrintingLayer >= TotalLayersInPrint)
				{
					CommunicationState = CommunicationStates.FinishedPrint;
				}
				else
				{
					PrintNextLayer(run);
				}
			}, 1);
		}

		/// <summary>The version the board's firmware carries as "FIRMWARE_VERSION:" text; a new board holds 1.0.0.</summary>
		public static string ReadBoardFirmwareVersion()
		{
			if (!File.Exists(BoardFlashPath))
			{
				Directory.CreateDirectory(Path.GetDirectoryName(BoardFlashPath));
				File.WriteAllText(BoardFlashPath, ToIntelHex(Encoding.ASCII.GetBytes("FIRMWARE_VERSION:1.0.0\0")));
			}
			string text = Encoding.ASCII.GetString(FromIntelHex(File.ReadAllLines(BoardFlashPath)));
			int start = text.IndexOf("FIRMWARE_VERSION:");
			if (start < 0)
			{
				return null;
			}
			start += "FIRMWARE_VERSION:".Length;
			int end = text.IndexOf('\0', start);
			return text.Substring(start, (end < 0 ? text.Length : end) - start);
		}

		private static byte[] FromIntelHex(IEnumerable<string> lines)
		{
			var data = new List<byte>();
			foreach (string line in lines.Where(l => l.StartsWith(":") && l.Length >= 11))
			{
				int count = Convert.ToInt32(line.Substring(1, 2), 16);
				if (line.Substring(7, 2) == "00")
				{
					for (int i = 0; i < count; i++)
					{
						data.Add(Convert.ToByte(line.Substring(9 + i * 2, 2), 16));
					}
				}
			}
			return data.ToArray();
		}

		private static string ToIntelHex(byte[] data)
		{
			var hex = new StringBuilder();
			for (int address = 0; address < data.Length; address += 16)
			{
				int count = Math.Min(16, data.Length - address);
				var record = new List<byte>() { (byte)count, (byte)(address >> 8), (byte)address, 0 };
				record.AddRange(data.Skip(address).Take(count));
				record.Add((byte)(-record.Sum(b => b) & 0xFF));
				hex.Append(':').Append(string.Concat(record.Select(b => b.ToString("X2")))).Append('\n');
			}
			return hex.Append(":00000001FF\n").ToString();
		}
	}
}
