using System;
using Mediachase.Ibn.Configuration;

namespace CreateCompany
{
	/// <summary>
	/// Creates a company on the installed server through Admin.CreateCompany and prints the
	/// companies list. Usage: CreateCompany.exe NAME DOMAIN [LANGUAGE]
	/// </summary>
	class Program
	{
		static int Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.WriteLine("Usage: CreateCompany.exe NAME DOMAIN [LANGUAGE]");
				return 1;
			}

			IAdmin admin = new Admin();
			try
			{
				int companyId = admin.CreateCompany(args[0], args[0], args[1], args.Length > 2 ? args[2] : "en-US", false, null);
				Console.WriteLine("Created company #{0}; administrator '{1}', password '{2}'.", companyId, Admin.AdminLogin, Admin.DefaultAdminPassword);
			}
			catch (IBNConfigurationException ex)
			{
				Console.WriteLine(ex.Message);
				return 2;
			}

			string xml;
			admin.GetCompaniesList(out xml);
			Console.WriteLine(xml);
			return 0;
		}
	}
}
