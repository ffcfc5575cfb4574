using System;
using System.Collections;
using System.DirectoryServices;
using System.IO;
using System.Xml.XPath;
using System.Xml.Schema;

namespace Mediachase.Ibn.Configuration
{
	public class Iis
	{
		#region CreateWebDirectory
		private static DirectoryEntry CreateDirectory(DirectoryEntry parent, string name, string schemaClassName)
		{
			return parent.Children.Add(name, schemaClassName);	
		}

		public static DirectoryEntry CreateWebDirectory(DirectoryEntry parent, string name)
		{
			return CreateDirectory(parent, name, "IIsWebDirectory");
		}
		#endregion

		#region CreateVirtualDirectory
		private static DirectoryEntry CreateVirtualDir(DirectoryEntry parent, string name, string path)
		{
			DirectoryEntry newDir = CreateDirectory(parent, name, "IIsWebVirtualDir");
			newDir.Properties["Path"][0] = path;
			return newDir;
		}
		#endregion

		#region UpdateOptions
		private static void UpdateOptions(DirectoryEntry directory, bool execScript, bool execDll)
		{
			UpdateOptions(directory, execScript, execDll, "Default.aspx");
		}
		/// <summary>
		/// Read access is always granted; only script and executable rights follow the flags.
		/// </summary>
		private static void UpdateOptions(DirectoryEntry directory, bool execScript, bool execDll, string defaultDocs)
		{
			directory.Properties["AccessExecute"][0] = execDll;      
			// Default docs are switched on only for a non-empty list; the list itself is still
			// written either way.
			directory.Properties["EnableDefaultDoc"][0] = defaultDocs != string.Empty; 
			directory.Properties["AccessScript"][0] = execScript;           
			directory.Properties["AccessRead"][0] = true;    
			directory.Properties["DefaultDoc"][0] = defaultDocs; 
		}
		#endregion

		#region DeleteEntries
		public static void DeleteEntries(DirectoryEntry parent, string name)
		{
			ArrayList entries = new ArrayList();

			// Matches are gathered first and removed afterwards, because removing inside this loop
			// would change the Children collection while it is being enumerated.
			foreach(DirectoryEntry entry in parent.Children)
			{
				// The name match ignores case, so "App" and "app" are both removed.
				if(String.Compare(entry.Name,name, true) == 0)
					entries.Add(entry);
			}

			foreach(DirectoryEntry entry in entries)
			{
				parent.Children.Remove(entry);
			}
		}
		#endregion

		#region Delete
		/// <summary>
		/// The child must exist under that schema class; Find throws when it is missing, so nothing
		/// is removed.
		/// </summary>
		private static void Delete(string pathRoot, string name, string schemaClassName)
		{
			// Retrieve top directory reference
			DirectoryEntry parent = new DirectoryEntry(pathRoot);

			// Retrieve reference to the child
			DirectoryEntry child = parent.Children.Find(name, schemaClassName);
			
			// Remove
			parent.Children.Remove(child);
		}
		#endregion

		#region CreateApp
		/// <summary>
		/// Create a Web Application
		/// </summary>
		/// <param name="parent">Parent directory entry.</param>
		/// <param name="path">Physical path to Web application.</param>
		/// <param name="name">Name of Web Application (alias). </param>
		/// <returns></returns>
		public static DirectoryEntry CreateApp(DirectoryEntry parent, 
										string path, string name)
		{
			// The alias doubles as the IIS application name, with isolation 2 (High), script
			// access on and executable access off.
			return CreateApp(parent, path, name, name, 2, true, false);
		}

		/// <summary>
		/// Create a Web Application
		/// </summary>
		/// <param name="parent">Parent directory entry.</param>
		/// <param name="path">Physical path to Web application.</param>
		/// <param name="name">Name of Web Application (alias). </param>
		/// <param name="appName">Name of Web Application in IIS. If null, the application is not created.</param>
		/// <param name="isolation">0 = Low, 1 = Medium, 2 = High</param>
		/// <param name="execScript">if set to <c>true</c> [exec script].</param>
		/// <param name="execDll">if set to <c>true</c> [exec DLL].</param>
		/// <returns></returns>
		public static DirectoryEntry CreateApp(DirectoryEntry parent, 
			string path, 
			string name, 
			string appName, 
			int isolation, 
			bool execScript, 
			bool execDll)
		{
			// Create Directory (weather virtual or not)
			DirectoryEntry web = CreateDir(parent, path, name, execScript, execDll);

			// A null appName leaves a plain directory with options but no application; the name
			// must be set before AppCreate2 registers the application.
			if (appName != null)
			{
				// Set Application Name
				web.Properties["AppFriendlyName"][0] = appName;

				// Turn on Application on IIS (AppCreate2)
				web.Invoke("AppCreate2", new object[] { isolation });
			}

			return web;
		}
		#endregion

		#region CreateDir
		public static DirectoryEntry CreateDir(DirectoryEntry parent,
										string path, string name)
		{
			return CreateDir(parent, path, name, true, false);
		}

		/// <summary>
		/// Every new directory gets "Default.aspx" as its default document.
		/// </summary>
		public static DirectoryEntry CreateDir(DirectoryEntry parent, 
											string path, string name, 
											bool execScript, 
											bool execDll)
		{
			// A non-null path makes a virtual directory mapped to that physical folder; null makes
			// an IIsWebDirectory under the parent's own folder.
			DirectoryEntry newDir;
			
			// Weather we are creating a virtual dir
			if (path != null)
				newDir = CreateVirtualDir(parent, name, path); 
			else
				newDir = CreateWebDirectory(parent, name); 

			// Update Options
			UpdateOptions(newDir, execScript, execDll);

			// Done
			return newDir;
		}
		#endregion
	}
}
