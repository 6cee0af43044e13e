using System;
using System.Windows.Forms;

namespace BRINOVIO.RCUpdateLauncher
{
	static class Program
	{
		[STAThread]
		static void Main(string[] args)
		{
			try
			{
				Application.Run(new FMain(args));
			}
			catch (ObjectDisposedException)
			{
				// Under Mono, Application.Exit in FMain_Load disposes the form before Run is over.
			}
		}
	}
}
