// Runs the web services stand-in alone: dotnet run --project stubs/Services -- [port]
using System;
using System.Threading;

namespace ZenbeLio.Services
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			int port = args.Length > 0 ? int.Parse(args[0]) : 0;
			ServicesServer server = ServicesServer.Start(port);
			Console.WriteLine("Services listening on " + server.BaseUrl);
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
