/*
 * Packs a list of print items into a zip archive with a JSON manifest and streams that archive to
 * a remote device over TCP. Construction does the packing at once: InitManifest fills the manifest
 * and calls ExportToProjectArchive, which rebuilds a shared staging folder and zips it to a fixed
 * path. Send then starts a background thread that picks the local or the public endpoint from the
 * token response and runs SendFileAsync. SendFileAsync blocks on ManualResetEvents while socket
 * callbacks connect and send the file, and reports the outcome through the SendPackageFinished and
 * SendPackageFailed events, raised on that thread.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ZenbeLio.Agg;
using ZenbeLio.Agg.Image;

using ZenbeLio.MatterControl.PrintQueue;
using System.IO;
using System.IO.Compression;
using ZenbeLio.MatterControl.DataStorage;
using Newtonsoft.Json;

namespace ZenbeLio.MatterControl.Plugins.CloudServices
{
    public class CloudServicesSender
    {
        /// <summary>
        /// These paths are computed once, when the type is first used, and every instance shares
        /// them. The archive lies beside the staging folder, not inside it, so zipping the folder
        /// never picks up the archive itself.
        /// </summary>
        private static string applicationDataPath = ApplicationDataStorage.ApplicationUserDataPath;
        private static string archiveStagingFolder = Path.Combine(applicationDataPath, "data", "temp", "package-assembly");
        private static string defaultManifestPathAndFileName = Path.Combine(archiveStagingFolder, "manifest.json");
        public static string defaultArchivePathAndFileName = Path.Combine(applicationDataPath, "data", "temp", "package.zip");

        class StateObject
        {
            public Socket workSocket = null;
            public const int BufferSize = 1024;
            public byte[] buffer = new byte[BufferSize];
            public StringBuilder sb = new StringBuilder();
        }

        /// <summary>
        /// Raised from the send thread after the file has gone out, or after a failure inside
        /// SendFileAsync; handlers that touch the UI must switch to the UI thread themselves.
        /// </summary>
        public RootedObjectEventHandler SendPackageFinished = new RootedObjectEventHandler();
        public RootedObjectEventHandler SendPackageFailed = new RootedObjectEventHandler();

        private List<PrintItemWrapper> PackageItems;
        private CloudPackageManifest PackageManifest;


        private PackageTokenResponse TokenResponse;

        /// <summary>
        /// connectDone and fileSendDone make the send thread wait for ConnectCallback and
        /// FileSendCallback, which run on other threads; SendFileAsync resets all four before each
        /// attempt.
        /// </summary>
        ManualResetEvent connectDone = new ManualResetEvent(false);
        ManualResetEvent sendDone = new ManualResetEvent(false);
        ManualResetEvent fileSendDone = new ManualResetEvent(false);
        ManualResetEvent receiveDone = new ManualResetEvent(false);

        private string response = String.Empty;
        private Thread sendPackageThread;
        /// <summary>
        /// Shared between SendFileAsync and TransferFile instead of being passed as an argument.
        /// </summary>
        private string transferFilePath;
        /// <summary>
        /// Written by FileSendCallback on the callback thread and read only after fileSendDone is
        /// set, so the write always comes before the read.
        /// </summary>
        private Exception fileSendError;

        /// <summary>
        /// Builds the zip on the calling thread before returning, so creating a sender does disk
        /// I/O and can throw on file system errors; the token's PackageToken is written into the
        /// manifest.
        /// </summary>
        public CloudServicesSender(PackageTokenResponse packageTokenResponse, List<PrintItemWrapper> packageItems)
        {
            this.TokenResponse = packageTokenResponse;
            this.PackageItems = packageItems;
            Console.WriteLine("Starting cloud sender...");
            InitManifest();
        }

        /// <summary>
        /// Returns at once. Because the thread is a background thread, it does not keep the process
        /// alive at exit.
        /// </summary>
        public void Send()
        {
            sendPackageThread = new Thread(new ThreadStart(SendPackage));
            sendPackageThread.Name = "Send Package";
            sendPackageThread.IsBackground = true;
            sendPackageThread.Start();
        }

        void OnSendComplete(object sender, EventArgs e)
        {
            Console.WriteLine("DDD");
            if (SendPackageFinished != null)
            {
                Console.WriteLine("EEE");
                SendPackageFinished.CallEvents(this, e);
            }
        }

        void OnSendFailed(object sender, EventArgs e)
        {
            Console.WriteLine("ZZZ");
            if (SendPackageFailed != null)
            {
                Console.WriteLine("YYY");
                SendPackageFailed.CallEvents(this, e);
            }
        }

        private void SendPackage()
        {

            // The endpoint fields are strings compared exactly. For example, SharedNetwork "False"
            // with PublicPort "-1" still takes the local branch, while a lower-case "true" on its
            // own does not select it.
            if (TokenResponse.SharedNetwork == "True" || TokenResponse.PublicPort == "-1" || TokenResponse.PublicAddress == "0.0.0.0")
            {
                // Same LAN - Send with local address
                SendFileAsync(TokenResponse.LocalAddress, Convert.ToInt32(TokenResponse.LocalPort), defaultArchivePathAndFileName);
            }
            else
            {
                // Different LAN - Send with public address
                SendFileAsync(TokenResponse.PublicAddress, Convert.ToInt32(TokenResponse.PublicPort), defaultArchivePathAndFileName);
            }
        }

        public void SendFileAsync(string ipAddressName, int port, string fileName)
        {
            // Resetting first means waits in this call cannot be satisfied by signals left over
            // from an earlier send on the same instance.
            connectDone.Reset();
            sendDone.Reset();
            fileSendDone.Reset();
            receiveDone.Reset();

            transferFilePath = fileName;
            fileSendError = null;

            try
            {
                // Parse accepts only literal IPv4 or IPv6 text; a host name throws
                // FormatException, which lands in the catch below and raises SendPackageFailed.
                IPAddress ipAddress = IPAddress.Parse(ipAddressName);
                IPEndPoint remoteEP = new IPEndPoint(ipAddress, port);

                Console.WriteLine("Connecting to {0}".FormatWith(ipAddress.ToString()));

                Socket client;
                // The socket family has to match the endpoint: IPv6 addresses get an IPv6 socket,
                // every other address uses IPv4.
                if (ipAddress.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    // Create TCP/IP socket
                    client = new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp);
                }
                else
                {
                    // Create TCP/IP socket
                    client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                }

                // Connect to the remote endpoint.
                client.BeginConnect(remoteEP, new AsyncCallback(ConnectCallback), client);
                // Continues once ConnectCallback has completed the connection or failed; after a
                // failed connect the transfer below throws on the unconnected socket.
                connectDone.WaitOne();

                // Transfer the file to the remote device
                Console.WriteLine("Connection established...");

                TransferFile(client);

                // Blocks until FileSendCallback has closed the socket and recorded any error.
                fileSendDone.WaitOne();
                // Rethrowing the error captured on the callback thread routes it through the same
                // catch, so a failed transfer raises SendPackageFailed instead of
                // SendPackageFinished.
                if (fileSendError != null)
                {
                    throw fileSendError;
                }

                if (SendPackageFinished != null)
                {
                    SendPackageFinished.CallEvents(this, null);
                }

            }
            catch (Exception e)
            {
                // Exceptions from parsing, connecting, transferring, or a rethrown send error end
                // up here; each is logged and turned into the failed event with null event args.
                Console.WriteLine("CCC");
                Console.WriteLine(e.ToString());
                if (SendPackageFailed != null)
                {
                    Console.WriteLine("DDD");
                    SendPackageFailed.CallEvents(this, null);
                }
            }
        }

        /// <summary>
        /// EndConnect rethrows any connect error here, on the callback thread, where it cannot
        /// reach SendFileAsync directly.
        /// </summary>
        private void ConnectCallback(IAsyncResult ar)
        {
            try
            {
                // Retrieve the socket from the state object.
                Socket client = (Socket)ar.AsyncState;

                // Complete the connection.
                client.EndConnect(ar);

                Console.WriteLine("Socket connected to {0}",
                    client.RemoteEndPoint.ToString());

                // Signal that the connection has been made.
                connectDone.Set();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                connectDone.Set();
            }
        }

        private void Receive(Socket client)
        {
            try
            {
                // Create the state object.
                StateObject state = new StateObject();
                state.workSocket = client;

                // Begin receiving the data from the remote device.
                client.BeginReceive(state.buffer, 0, StateObject.BufferSize, SocketFlags.None,
                    new AsyncCallback(ReceiveCallback), state);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }

        private void ReceiveCallback(IAsyncResult ar)
        {
            try
            {
                // Retrieve the state object and the client socket
                // from the asynchronous state object.
                StateObject state = (StateObject)ar.AsyncState;
                Socket client = state.workSocket;

                // Read data from the remote device.
                int bytesRead = client.EndReceive(ar);

                if (bytesRead > 0)
                {
                    // There might be more data, so store the data received so far.
                    state.sb.Append(Encoding.ASCII.GetString(state.buffer, 0, bytesRead));

                    // Get the rest of the data.
                    client.BeginReceive(state.buffer, 0, StateObject.BufferSize, SocketFlags.None,
                        new AsyncCallback(ReceiveCallback), state);
                }
                else
                {
                    // All the data has arrived; put it in response.
                    if (state.sb.Length > 1)
                    {
                        response = state.sb.ToString();
                    }
                    // Signal that all bytes have been received.
                    receiveDone.Set();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// Opening the file first makes a missing or unreadable archive throw here, inside
        /// SendFileAsync's try, before any socket send starts. BeginSendFile then sends the raw
        /// file bytes with no header or trailer, and FileSendCallback closes the socket afterwards.
        /// </summary>
        private void TransferFile(Socket client)
        {
            Console.WriteLine("Transfering File...{0}".FormatWith(transferFilePath));
            if (transferFilePath != null)
            {
                using var fileStream = new FileStream(transferFilePath, FileMode.Open, FileAccess.Read);
                client.BeginSendFile(transferFilePath, FileSendCallback, client);
            }
 
        }

        /// <summary>
        /// Errors from EndSendFile are stored instead of thrown because this runs on a callback
        /// thread. The socket is closed on both paths, and fileSendDone is set last, so the waiting
        /// thread finds fileSendError already written.
        /// </summary>
        private void FileSendCallback(IAsyncResult ar)
        {
            Console.WriteLine("Completing file transfer...");
            Socket client = (Socket)ar.AsyncState;
            try
            {
                client.EndSendFile(ar);
            }
            catch (Exception e)
            {
                fileSendError = e;
            }
            client.Close();
            fileSendDone.Set();
        }

        private void SendEndOfFile(Socket client)
        {
            // Convert the string data to byte data using ASCII encoding.
            string markEOF = "<EOF>";
            byte[] markEOFBytes = Encoding.ASCII.GetBytes(markEOF);

            // Begin sending the data to the remote device.
            client.BeginSend(markEOFBytes, 0, markEOFBytes.Length, SocketFlags.None,
                new AsyncCallback(EndOfFileSendCallback), client);
        }

        private void EndOfFileSendCallback(IAsyncResult ar)
        {
            Console.WriteLine("File transfer complete!");
        }

        private void SendCallback(IAsyncResult ar)
        {
            try
            {
                // Retrieve the socket from the state object.
                Socket client = (Socket)ar.AsyncState;

                // Complete sending the data to the remote device.
                int bytesSent = client.EndSend(ar);
                Console.WriteLine("Sent {0} bytes to server.", bytesSent);

                // Signal that all bytes have been sent.
                sendDone.Set();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// Starts a fresh manifest with the fixed action "AddToQueue", one of the two values
        /// IsValid accepts, and an empty description, then rebuilds the archive from it.
        /// </summary>
        public void InitManifest()
        {

            // PackageFiles must be assigned before ExportToProjectArchive runs, since
            // AddPackageItem adds to it.
            List<CloudPackageItem> manifestItems = new List<CloudPackageItem>();
            PackageManifest = new CloudPackageManifest();
            PackageManifest.PackageFiles = manifestItems;

            PackageManifest.PackageToken = TokenResponse.PackageToken;
            PackageManifest.PackageActionRequest = "AddToQueue";
            PackageManifest.PackageDescription = "";

            ExportToProjectArchive();
        }

        /// <summary>
        /// Deletes the files and, recursively, the subfolders inside the directory, leaving the
        /// directory itself in place.
        /// </summary>
        public static void EmptyFolder(DirectoryInfo directory)
        {
            foreach (FileInfo file in directory.GetFiles()) file.Delete();
            foreach (DirectoryInfo subDirectory in directory.GetDirectories()) subDirectory.Delete(true);
        }

        /// <summary>
        /// With no argument the archive goes to defaultArchivePathAndFileName, the path that
        /// SendPackage sends. An existing archive is deleted first because
        /// ZipFile.CreateFromDirectory throws when the destination exists. The staging folder is
        /// emptied so files from an earlier package are not zipped again.
        /// </summary>
        public void ExportToProjectArchive(string savedFileName = null)
        {
            if (savedFileName == null)
            {
                savedFileName = defaultArchivePathAndFileName;
            }
            if (File.Exists(savedFileName))
            {
                File.Delete(savedFileName);
            }
            if (!Directory.Exists(archiveStagingFolder))
            {
                Directory.CreateDirectory(archiveStagingFolder);
            }
            else
            {
                EmptyFolder(new DirectoryInfo(archiveStagingFolder));
            }

            // Each item adds a manifest entry and a copy of its file. FileType is the extension
            // with its dot, so "parts/gear.stl" gives FileName "gear.stl" and FileType ".stl". The
            // entry is added even when the copy is skipped.
            foreach (PrintItemWrapper packageItem in PackageItems)
            {
                PackageManifest.AddPackageItem(packageItem.Name, Path.GetFileName(packageItem.FileLocation), Path.GetExtension(packageItem.FileLocation));
                CopyFileToTempFolder(packageItem.FileLocation, Path.GetFileName(packageItem.FileLocation));
            }

            // Serialized after the loop so PackageFiles lists every item, and written into the
            // staging folder so manifest.json is zipped beside the copied files.
            string packageManifestString = JsonConvert.SerializeObject(PackageManifest, Newtonsoft.Json.Formatting.Indented);
            var manifestFileStream = new FileStream(defaultManifestPathAndFileName, FileMode.Create);
            var manifestOutputWriter = new StreamWriter(manifestFileStream);
            manifestOutputWriter.Write(packageManifestString);
            manifestOutputWriter.Close();
            manifestFileStream.Close();
            // With includeBaseDirectory false, entries sit at the archive root instead of under a
            // package-assembly folder; entry names are encoded as UTF-8.
            ZipFile.CreateFromDirectory(archiveStagingFolder, 
                                        savedFileName, 
                                        CompressionLevel.Optimal, 
                                        false, 
                                        System.Text.Encoding.UTF8);
        }

        /// <summary>
        /// A missing source file is skipped without notice. File.Copy does not overwrite, so when
        /// two items share a file name the second copy throws IOException, which is only logged,
        /// and the first file stays in the staging folder.
        /// </summary>
        private static void CopyFileToTempFolder(string sourceFile, string fileName)
        {
            if (File.Exists(sourceFile))
            {
                try
                {
                    File.Copy(sourceFile, Path.Combine(archiveStagingFolder, fileName));
                }
                catch (IOException iox)
                {
                    Console.WriteLine(iox.Message);
                }
            }

        }





    }
}
