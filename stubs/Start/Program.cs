// The host's start: builds nothing itself; it runs the host stand-in's start and its text screen.
using System;
using ZenbeLio.MatterControl;

namespace ZenbeLio.Start
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			HostStart start = HostStart.Start();
			if (start.Services != null)
			{
				Console.WriteLine("Services stand-in at " + start.Services.BaseUrl);
			}
			Screen.Run(start, Console.In, Console.Out);
		}
	}
}
