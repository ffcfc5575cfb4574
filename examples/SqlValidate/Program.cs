/*
 * Calls SqlValidator.Validate with the server, user, password and database given on the command
 * line, then prints the stage it returns and the version it reports. After that it calls
 * SqlValidator.StartSqlService and prints the MSSQLSERVER service status before and after.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceProcess;

using CustomActionsNet;

namespace SqlValidate
{
	class Program
	{
		static unsafe int Main(string[] args)
		{
			if(args.Length < 4)
			{
				Console.WriteLine("Usage: SqlValidate <server> <user> <password> <database>");
				return 1;
			}

			// Validate takes ushort pointers, so each argument is copied to unmanaged UTF-16
			// memory and freed in the finally block. Arguments after the fourth are ignored.
			IntPtr[] strings = new IntPtr[4];
			for(int i = 0; i < 4; i++)
				strings[i] = Marshal.StringToHGlobalUni(args[i]);
			try
			{
				// These start at 0, so the version prints as 0.0.0 if Validate sets none of them.
				int major = 0, minor = 0, build = 0;
				int stage = new SqlValidator().Validate((ushort*)strings[0], (ushort*)strings[1], (ushort*)strings[2], (ushort*)strings[3], &major, &minor, &build);
				Console.WriteLine("stage {0}", stage);
				Console.WriteLine("version {0}.{1}.{2}", major, minor, build);
			}
			finally
			{
				foreach(IntPtr p in strings)
					Marshal.FreeHGlobal(p);
			}

			// The installer's StartSqlService entry point.
			Console.WriteLine("MSSQLSERVER {0}", new ServiceController("MSSQLSERVER").Status);
			SqlValidator.StartSqlService();
			Console.WriteLine("MSSQLSERVER {0}", new ServiceController("MSSQLSERVER").Status);
			return 0;
		}
	}
}
