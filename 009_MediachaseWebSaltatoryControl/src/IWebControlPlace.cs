namespace Mediachase.WebSaltatoryControl
{
	/// <summary>
	/// Summary description for IWebControlPlace.
	/// </summary>
	public interface IWebControlPlace
	{
		/// <summary>
		/// The flag reports whether this is the first initialization run.
		/// </summary>
		void Init(ControlPlace cp, bool bFirstRun);
	}
}
