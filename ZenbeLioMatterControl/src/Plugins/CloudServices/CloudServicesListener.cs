/*
 * Receives file packages over TCP and turns them into library files and, when a package asks for
 * it, print-queue entries. A singleton, created on first access, picks a random local port. It
 * also starts UPnP discovery so that a router port can be mapped. Start then runs one background
 * listener thread per port. Each connection's bytes go to a randomly named file in an inbound temp
 * folder. The PackageReceived event, to which the constructor subscribes OnPackageReceived, then
 * unzips that file, reads manifest.json and copies the listed files into library storage. Stop
 * makes listeners drop later connections unread; Cleanup removes the router mapping.
 */
using ZenbeLio.Agg;
using ZenbeLio.MatterControl.DataStorage;
using ZenbeLio.MatterControl.PrintLibrary.Provider;
using ZenbeLio.MatterControl.PrintQueue;
using Mono.Nat;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.IO;
using System.IO.Compression;

namespace ZenbeLio.MatterControl.Plugins.CloudServices
{
	public class CloudServicesListener
	{
		/// <summary>
		/// Set when discovery starts so InitPublicPort subscribes only once while a router search
		/// is pending; DeviceFound clears it once a port search ends.
		/// </summary>
		private bool startedOpeningPort = false;
		private INatDevice natDevice;

		/// <summary>
		/// Every received connection is saved here; the constructor empties it, removing files left
		/// from an earlier run.
		/// </summary>
		private string inboundFileFolder = Path.Combine(ApplicationDataStorage.Instance.ApplicationTempDataPath, "inbound");

		/// <summary>
		/// Raised by DeviceFound with null sender and arguments after the public port search
		/// finishes.
		/// </summary>
		public RootedObjectEventHandler PublicPortOpenedEvent = new RootedObjectEventHandler();

		private static CloudServicesListener instance;

		private Thread publicListenerThread;
		private Thread localListenerThread;
		private IPAddress localIpAddress;
		private IPAddress publicIpAddress;
		private string relayAddress;

		private string publicEncryptionKey;
		/// <summary>
		/// -1 means not chosen yet; InitLocalPort and each retry in StartLocalListener pick from
		/// 52700 to 52799, since Random.Next excludes its upper bound.
		/// </summary>
		private int localPort = -1;
		/// <summary>
		/// Stays -1 until DeviceFound maps a router port in 53700..53799; StartPublicListener waits
		/// on this value.
		/// </summary>
		private int publicPort = -1;
		private int relayPort = -1;

		/// <summary>
		/// Checked per connection; when false, clients are still accepted but their data is not
		/// read or saved.
		/// </summary>
		private bool acceptIncomingPackages = true;

		private CloudServicesListener()
		{
			if (!Directory.Exists(inboundFileFolder))
			{
				Directory.CreateDirectory(inboundFileFolder);
			}
			else
			{
				DirectoryInfo inboundFolder = new DirectoryInfo(inboundFileFolder);
				EmptyFolder(inboundFolder);
			}
			this.PackageReceived += OnPackageReceived;
		}

		/// <summary>
		/// The constructor runs on first access, preparing the inbound folder and hooking
		/// OnPackageReceived.
		/// </summary>
		public static CloudServicesListener Instance
		{
			get
			{
				if (instance == null)
				{
					instance = new CloudServicesListener();
				}
				return instance;
			}
		}

		/// <summary>
		/// Only chooses a local port and starts router discovery; nothing is bound until Start.
		/// </summary>
		public void Init()
		{
			this.InitLocalPort();
			this.InitPublicPort();
		}

		/// <summary>
		/// Each listener thread is created once, so calling Start after Stop only re-enables
		/// acceptance. The threads are background threads and do not keep the process alive.
		/// </summary>
		public void Start()
		{
			acceptIncomingPackages = true;
			if (localListenerThread == null)
			{
				localListenerThread = new Thread(StartLocalListener);
				localListenerThread.Name = "LocalListener";
				localListenerThread.IsBackground = true;
				localListenerThread.Start();
			}
			if (publicListenerThread == null)
			{
				publicListenerThread = new Thread(StartPublicListener);
				publicListenerThread.Name = "PublicListener";
				publicListenerThread.IsBackground = true;
				publicListenerThread.Start();
			}			
		}

		public void Stop ()
		{
			acceptIncomingPackages = false;
		}

		/// <summary>
		/// Removes the TCP mapping made by DeviceFound, if one exists; failures are written to the
		/// console and ignored.
		/// </summary>
		public void Cleanup()
		{
			if (publicPort != -1 && natDevice != null)
			{
				try
				{
					natDevice.DeletePortMap(new Mapping(Protocol.Tcp, publicPort, publicPort));
				}
				catch
				{
					Console.WriteLine("Unable to remove port mapping");
				}
			}
		}

		/// <summary>
		/// Resolves the host name on every read and caches the first IPv4 address; gives null when
		/// no network is available or no IPv4 address exists.
		/// </summary>
		public string LocalIPAddress
		{
			get
			{
				if (System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
				{
					var host = Dns.GetHostEntry(Dns.GetHostName());
					localIpAddress = host.AddressList.FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork); 

					if (localIpAddress != null)
					{
						return localIpAddress.ToString();
					}
					else
					{
						return null;
					}
				}
				else
				{
					return null;
				}
			}
		}

		public string PublicIpAddress
		{
			get
			{
				if (publicIpAddress != null)
				{
					return publicIpAddress.ToString();
				}
				else
				{
					return null;
				}
			}
		}

		public string RelayAddress
		{
			get
			{
				return relayAddress;
			}
		}

		public int LocalPort
		{
			get
			{
				return localPort;
			}
		}

		public int PublicPort
		{
			get
			{
				return publicPort;
			}
		}

		public int RelayPort
		{
			get
			{
				return relayPort;
			}
		}

		public string PublicEncryptionKey
		{
			get
			{
				return publicEncryptionKey;
			}
		}

		/// <summary>
		/// A successful bind never returns, because StartTcpListening loops forever, so only a
		/// failure to bind ends an attempt. Each failure picks a new random port, keeping LocalPort
		/// equal to the port tried next. After five failures the thread ends with no local
		/// listener.
		/// </summary>
		private void StartLocalListener()
		{
			bool portIsValid = false;
			int retries = 0;

			while (!portIsValid && retries < 5)
			{
				try
				{
					StartTcpListening(localPort);
					portIsValid = true;
				}
				catch (Exception e)
				{
					Random random = new Random();
					localPort = random.Next(52700, 52800);
					retries++;
				}
			}
		}

		private void InitLocalPort()
		{
			if (localPort == -1)
			{
				Random random = new Random();
				localPort = random.Next(52700, 52800);
			}
		}

		/// <summary>
		/// When no port is mapped yet, discovery is started and the value is polled every 500 ms.
		/// If no router is found or mapping fails, this thread keeps waiting.
		/// </summary>
		private void StartPublicListener()
		{
			if (publicPort == -1)
			{
				InitPublicPort();
				while (publicPort == -1)
				{
					Thread.Sleep(500);
				}
			}
			this.StartTcpListening(publicPort);
		}

		/// <summary>
		/// Init and the public listener thread may both call this; the flag keeps the NatUtility
		/// handlers from being added twice.
		/// </summary>
		private void InitPublicPort()
		{
			if (publicPort == -1 && !startedOpeningPort)
			{
				startedOpeningPort = true;
				NatUtility.DeviceFound += DeviceFound;
				NatUtility.DeviceLost += DeviceLost;
				NatUtility.StartDiscovery();
			}
		}

		/// <summary>
		/// Handles the first router found; unsubscribing at once makes later devices be ignored. It
		/// tries random ports in 53700..53799 until the router reports no existing mapping
		/// (PublicPort of -1), then maps that port with equal internal and external numbers. If
		/// CreatePortMap throws, the search still ends but publicPort stays -1. Errors from
		/// GetExternalIP or the lookups abort with console output and skip the event.
		/// </summary>
		[DebuggerNonUserCode]
		private void DeviceFound(object sender, DeviceEventArgs args)
		{
			NatUtility.DeviceFound -= DeviceFound;
			NatUtility.DeviceLost -= DeviceLost;
			natDevice = args.Device;
			Random random = new Random();
			try
			{
				publicIpAddress = natDevice.GetExternalIP();
				bool foundFreePort = false;
				while (!foundFreePort)
				{
					int sourcePort = random.Next(53700, 53800);
					if (natDevice.GetSpecificMapping(Protocol.Tcp, sourcePort).PublicPort == -1)
					{
						try
						{
							natDevice.CreatePortMap(new Mapping(Protocol.Tcp, sourcePort, sourcePort));
							this.publicPort = sourcePort;
						}
						catch (Exception e)
						{
							Trace.WriteLine("Unexpected error while creating NAT portmap: " + e.Message);
						}
						foundFreePort = true;
						startedOpeningPort = false;
					}
				}
				if (PublicPortOpenedEvent != null)
				{
					PublicPortOpenedEvent.CallEvents(null, null);
				}
			}
			catch (Exception e)
			{
				Console.WriteLine("Unable to open public port (UPnP)");
				Console.WriteLine("Error: {0}".FormatWith(e.ToString()));
			}
		}

		private void DeviceLost(object sender, DeviceEventArgs args)
		{
			NatUtility.DeviceFound -= DeviceFound;
			NatUtility.DeviceLost -= DeviceLost;
		}

		/// <summary>
		/// Binds on all interfaces and serves one client at a time on the calling thread.
		/// PackageReceived runs synchronously, so the next client waits until unpacking ends.
		/// Per-connection errors are logged after a 10 ms pause and the loop continues. Only a
		/// failure in Start escapes, which is what StartLocalListener retries on.
		/// </summary>
		private void StartTcpListening(int portNumber)
		{
			TcpListener tcpListener = new TcpListener(IPAddress.Any, portNumber);
			tcpListener.Start();
			Console.WriteLine("Waiting for a connection on port " + portNumber.ToString() + "...");

			while (true)
			{
				try
				{
					using (TcpClient client = tcpListener.AcceptTcpClient())
					{
						Console.WriteLine("Connected...");

						using (NetworkStream ns = client.GetStream())
						{
							if (acceptIncomingPackages)
							{
								string tempFileName = Path.GetRandomFileName();
								string randomFilePath = Path.Combine(inboundFileFolder, tempFileName);

								using (FileStream fileStream = new FileStream(randomFilePath, FileMode.Create))
								{
									// Reads until the sender closes the connection, so the sender
									// marks the end of a package by closing.
									ns.CopyTo(fileStream);
								}

								if (PackageReceived != null)
								{
									PackageReceived(null, new PackageReceiptArgs(randomFilePath));
								}
							}
						}

						Console.WriteLine("File transfer complete!");
					}
				}
				catch (Exception err)
				{
					System.Threading.Thread.Sleep(10);
					System.Console.WriteLine(err.Message);
				}
			}
		}

		public event EventHandler<PackageReceiptArgs> PackageReceived;

		/// <summary>
		/// Any exception stops the rest of the package, and files already copied into library
		/// storage remain.
		/// </summary>
		private void OnPackageReceived(object sender, PackageReceiptArgs args)
		{
			try
			{
				string filePath = args.PackageFilePath;

				if (File.Exists(filePath))
				{
					Console.WriteLine("File received: {0}".FormatWith(filePath));

					using ZipArchive packageArchive = new ZipArchive(System.IO.File.OpenRead(filePath), ZipArchiveMode.Read, false, Encoding.UTF8);

					// Both paths name the same folder, so extraction and manifest lookup share one
					// location that each package empties first.
					string extractPackagePath = Path.Combine(ApplicationDataStorage.Instance.ApplicationTempDataPath, "package-extract");
					string sourcePackagePath = Path.Combine(ApplicationDataStorage.Instance.ApplicationTempDataPath, "package-extract");
					string manifestJsonFile = Path.Combine(sourcePackagePath, "manifest.json");

					if (!Directory.Exists(extractPackagePath))
					{
						Directory.CreateDirectory(extractPackagePath);
					}
					else
					{
						DirectoryInfo inboundFolder = new DirectoryInfo(extractPackagePath);
						EmptyFolder(inboundFolder);
					}

					ZipFile.ExtractToDirectory(filePath, extractPackagePath);

					// read inbound manifest file
					List<PrintItem> packageFiles = new List<PrintItem>();
					CloudPackageManifest manifest = null;

					using (System.IO.StreamReader sr = new StreamReader(manifestJsonFile))
					{
						var json = sr.ReadToEnd();
						manifest = (CloudPackageManifest)JsonConvert.DeserializeObject(json, typeof(CloudPackageManifest));
					}

					if (manifest != null)
					{
						foreach (CloudPackageItem fileItem in manifest.PackageFiles)
						{
							// The new name keeps only the upper-cased extension, e.g. "part.stl"
							// becomes a random name ending in ".STL", so equal names in different
							// packages do not collide.
							string fileExtension = Path.GetExtension(fileItem.FileName).ToUpper();
							string defaultFileName = Path.ChangeExtension(Path.GetRandomFileName(), fileExtension);

							string sourceFilePath = Path.Combine(sourcePackagePath, fileItem.FileName);
							if (!IsPathInsideFolder(sourceFilePath, sourcePackagePath))
							{
								Console.WriteLine("Skipping package file outside of package: {0}".FormatWith(fileItem.FileName));
								continue;
							}

							string newFilePath = Path.Combine(ApplicationDataStorage.Instance.ApplicationLibraryDataPath, defaultFileName);
							File.Copy(sourceFilePath, newFilePath);

							packageFiles.Add(GetPrintItemFromFile(newFilePath, fileItem.Name));
						}

						// Only the exact value "AddToQueue" queues the files; any other value
						// leaves them in library storage alone.
						if (manifest.PackageActionRequest == "AddToQueue")
						{
							foreach (PrintItem queueItem in packageFiles)
							{
								PrintQueue.PrintItemWrapper queueWrapper = new PrintQueue.PrintItemWrapper(queueItem);
								QueueData.Instance.AddItem(queueWrapper, -1);
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				Console.WriteLine("Error Unpacking: {0}".FormatWith(e.ToString()));
			}
		}

		/// <summary>
		/// Resolves both paths and adds a trailing separator so a sibling such as
		/// "package-extract2" does not match. For example, "../x.stl" inside "/tmp/package-extract"
		/// resolves to "/tmp/x.stl" and gives false. The comparison ignores case.
		/// </summary>
		private static bool IsPathInsideFolder(string path, string folder)
		{
			string fullFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			string fullPath = Path.GetFullPath(path);
			return fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Builds an item in memory pointing at the copied file under the manifest's display name;
		/// nothing is stored here.
		/// </summary>
		private PrintItem GetPrintItemFromFile(string fileName, string displayName)
		{
		
			PrintItem printItem;

			printItem = new PrintItem();
			printItem.FileLocation = fileName;
			printItem.Name = displayName;

			return printItem;
		}

		/// <summary>
		/// Deletes the files, then each subdirectory recursively, but keeps the folder itself.
		/// </summary>
		public void EmptyFolder(DirectoryInfo directory)
		{
			foreach (FileInfo file in directory.GetFiles()) file.Delete();
			foreach (DirectoryInfo subDirectory in directory.GetDirectories()) subDirectory.Delete(true);
		}
		
	}
}
