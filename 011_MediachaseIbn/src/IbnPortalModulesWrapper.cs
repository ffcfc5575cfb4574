/*
 * Creates entry point modules from type names and routes each query to the module that claims the
 * entry point. Init must run before the other calls. Lookup scans all modules and takes the first
 * whose ContainsEntryPoint is true, so which module wins when two claim one name depends on
 * hashtable order.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data;

namespace Mediachase.Ibn
{
	/// <summary>
	/// Holds the registered entry point modules of one portal and routes each entry point to
	/// the module that holds it.
	/// </summary>
	public class IbnPortalModulesWrapper
	{
		private Hashtable _modules = new Hashtable();

		public IbnPortalModulesWrapper()
		{
		}

		public void Init(Hashtable controlHash, NameValueCollection parameters)
		{
			foreach (DictionaryEntry entry in controlHash)
			{
				// With throwOnError true, a type that can't be found makes Init throw. Modules
				// created before that stay registered.
				Type type = Type.GetType((string)entry.Value, true);
				IDataSetBuilderEntryPointModule module = (IDataSetBuilderEntryPointModule)Activator.CreateInstance(type);
				module.Init(parameters);
				// Indexer assignment replaces a module of the same key instead of throwing as Add
				// would.
				_modules[entry.Key] = module;
			}
		}

		public void Remove(string name)
		{
			_modules.Remove(name);
		}

		public string[] GetEntryPoints()
		{
			ArrayList list = new ArrayList();
			foreach (IDataSetBuilderEntryPointModule module in _modules.Values)
			{
				list.AddRange(module.GetEntryPoints());
			}
			return (string[])list.ToArray(typeof(string));
		}

		private IDataSetBuilderEntryPointModule GetModule(string entryPoint)
		{
			foreach (IDataSetBuilderEntryPointModule module in _modules.Values)
			{
				if (module.ContainsEntryPoint(entryPoint))
					return module;
			}
			// An entry point that no module claims is an argument error.
			throw new ArgumentException(String.Format("Unknown entry point {0}", entryPoint), "entryPoint");
		}

		public DataSet GetDataSet(string entryPoint, DataSetBuilderParams dsparams, NameValueCollection parameters)
		{
			return GetModule(entryPoint).GetDataSet(entryPoint, dsparams, parameters);
		}

		public DataTableInfo GetRootTableInfo(string entryPoint)
		{
			return GetModule(entryPoint).GetRootTableInfo(entryPoint);
		}
	}
}
