/*
 * Declares numeric result codes, the kinds of web items a setup step can create, and configuration
 * targets used by the setup server.
 */
namespace IbnServer
{
	internal enum Error 
	{
		Unknown                     = -1,

		OK							= 0,
	
		/// <summary>
		/// Failure codes use explicit numbers from 10001 upward, and they are not consecutive.
		/// </summary>
		InvalidArgs					= 10001,

		CompanyExists				= 10015,
		CompanyError				= 10016,

		AddCompanyRecord			= 10017,
		AddHostHeader				= 10018,
		AddVirtualDir				= 10019,

		CreatePortalDB				= 10020,

		AddSchedulerRecord			= 10021,
		
		FillTables					= 10022
	}

	internal enum McIbnAction 
	{
		Database					= 0,		
		WebServer					= 1,
		Asp							= 2,
		Download					= 3,
		Instmsg						= 4,
		Portals						= 5,
		WebExtension				= 6,
		ImDownload					= 7,
		SelectWs					= 8,
		UpdateWs					= 9
	}

	internal enum McIbnConfig 
	{
		Root						= 0,
		Portal						= 1,
		AlertService				= 2,
		ScheduleService				= 3,
	}
}
