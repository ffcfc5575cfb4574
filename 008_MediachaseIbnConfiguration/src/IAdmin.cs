using System;

namespace Mediachase.Ibn.Configuration
{
	/// <summary>
	/// Company administration of an installed server.
	/// </summary>
	public interface IAdmin
	{
		int CreateCompany(string name, string description, string domain, string language, bool imCreate, string adminPassword);
		void GetCompaniesList(out string xml);
		void ChangeDomain(int companyId, string domain);
	}
}
