using System;
using System.ComponentModel;
using BELTENIA;

namespace Example
{
	/// <summary>
	/// Writes a string and a number into the INI file named on the command line with ConfigFile,
	/// reads them back and prints them. Where the licence check refuses, prints its message and
	/// exits with 1.
	/// </summary>
	internal static class Program
	{
		private static int Main(string[] args)
		{
			if (args.Length != 1)
			{
				Console.Error.WriteLine("usage: mono Example.exe <path of an INI file>");
				return 2;
			}
			try
			{
				ConfigFile config = new ConfigFile(args[0]);
				config.WriteStrValue("Example", "Name", "BELTENIA");
				config.WriteIntValue("Example", "Count", 42);
				Console.WriteLine("Name = " + config.ReadStrValue("Example", "Name", ""));
				Console.WriteLine("Count = " + config.ReadIntValue("Example", "Count", 0));
				return 0;
			}
			catch (TypeInitializationException refusal) when (refusal.InnerException is LicenseException)
			{
				Console.Error.WriteLine("Licence refused: " + refusal.InnerException.Message);
				return 1;
			}
		}
	}
}
