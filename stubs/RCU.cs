// Stand-in for RCU.exe, the updater program that RCU.zip carries: it records the arguments it was
// started with, one a line, in RCU.args beside itself.
using System.IO;

class RCU
{
	static void Main(string[] args)
	{
		File.WriteAllLines(Path.Combine(Path.GetDirectoryName(typeof(RCU).Assembly.Location), "RCU.args"), args);
	}
}
