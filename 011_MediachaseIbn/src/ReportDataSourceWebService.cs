using System.Collections.Specialized;
using System.Data;
using System.Data.SqlClient;

namespace Mediachase.Ibn 
{ 
	public enum ColumnType 
	{ 
		Ordinary        = 0, 
		PrimaryKey      = 1, 
		Info            = 2, 
		MetaData        = 8 
	} 

	/// <summary>
	/// Values are treated as ordered: the DLD deep form derives a child level by subtracting one,
	/// except below MetaField, which gives FullInfo.
	/// </summary>
	public enum DeepLevel 
	{ 
		None        = 0, 
		Info        = 1, 
		FullInfo    = 2, 
		MetaField   = 4 
	} 

	public enum FilterType 
	{ 
		/// <summary>
		/// Comments give the operator each value stands for.
		/// </summary>
		Equal		= 0,    // "="
		NotEqual	= 1,    // "<>"
		Less        = 2,    // "<"
		LessOrEqual = 3,    // "<="
		Great       = 4,    // ">"
		GreatOrEqual= 5,    // ">="
		IsNull      = 6,
		IsNotNull   = 7,
		In          = 8,    // "in"
		Like        = 9,    // "like"
		CustomFilter = 10,  // "custom filter"
	}

	/// <summary>
	/// Contract for a registered module serving named entry points; parameters carries the portal
	/// connection string, time zone, language and main database name.
	/// </summary>
	public interface IDataSetBuilderEntryPointModule 
	{
		/// <summary> 
		/// Initializes entry point module. This methos is intended for inner usage by 
		/// DataSetBuilder 
		/// </summary> 
		void Init(NameValueCollection parameters);


		/// <summary> 
		/// Gets list of EntryPoints 
		/// </summary> 
		/// <returns></returns> 
		string[] GetEntryPoints();

		bool ContainsEntryPoint(string entryPoint); 

		DataTableInfo GetRootTableInfo (string entryPoint);

		DataSet GetDataSet(string entryPoint, DataSetBuilderParams dsparams, NameValueCollection parameters); 
	}
}
