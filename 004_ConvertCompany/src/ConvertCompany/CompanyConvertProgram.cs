/*
 * Runs one IbnConverter conversion between a source and a target connection for a source and
 * target company id, all taken from the command line. The command timeout, the two table file
 * names and the binary buffer size come from app settings. Progress messages are printed with a
 * time stamp, and any exception from Convert is printed, not rethrown.
 */
using System;
using System.Text;
using System.Configuration;
using System.Data.OleDb;
using System.Data.SqlClient;

using Mediachase.Ibn.Converter;

namespace ConvertCompany
{
	class CompanyConvertProgram
	{
		static void Main(string[] args)
		{
			// With fewer than four arguments only the usage line is printed; any extra arguments
			// are ignored.
			if(args.Length < 4)
			{
				Console.WriteLine(@"Usage: ConvertCompany <SourceConnectionString> <TargetConnectionString> <SourceCompanyId> <TargetCompanyId>");
				return;
			}

			IbnConverter ibn = new IbnConverter(int.Parse(ConfigurationSettings.AppSettings["SqlCommandTimeout"]), args[0], args[1], ConfigurationSettings.AppSettings["MainTablesFileName"], ConfigurationSettings.AppSettings["PortalTablesFileName"],
				int.Parse(ConfigurationSettings.AppSettings["BinaryBufferSize"]));
			ibn.Progress += new IbnConverter.OnProgress(converter_OnProgress);
			try
			{
				// A non-numeric id makes int.Parse throw here, and that exception is printed by
				// the catch below.
				ibn.Convert(int.Parse(args[2]), int.Parse(args[3]));
			}
			catch(Exception e)
			{
				Console.WriteLine(e.ToString());
			}
		}

		/// <summary>
		/// The cancel flag is left unchanged, so this handler never asks the converter to stop.
		/// </summary>
		static void converter_OnProgress(string message, ref bool cancel)
		{
			Console.WriteLine("{0} {1}", DateTime.Now.ToString("T"), message);
		}
	}
}
