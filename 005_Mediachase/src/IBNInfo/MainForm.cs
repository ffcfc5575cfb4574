/*
 * Collects diagnostic details about a locally installed server product and shows them in a
 * two-pane window, with a tree of five category nodes on the left and a name/value list on the
 * right. Each category has a loader that reads one source and returns a NameValueCollection: the
 * install registry key, the main SQL database, the license provider, the install directory's
 * binaries, or system information. On any exception a loader returns only a single "Error" entry.
 * Selecting a tree node calls its loader afresh and fills the list. File > Save calls all five
 * loaders and writes their results as an XML report.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Resources;
using System.IO;
using System.Text;
using System.Xml;
using System.Diagnostics;
using Microsoft.Win32;
using System.Security.Cryptography.X509Certificates;
using System.Net.Sockets;
using System.Data;
using System.Data.SqlClient;
using Mediachase.License;
using Mediachase.IBN;
using System.Collections.Specialized;

namespace IBNInfo
{
	public class MainForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.MainMenu mainMenu;
		private System.Windows.Forms.MenuItem menuItemFile;
		private System.Windows.Forms.MenuItem menuItemExit;
		private System.Windows.Forms.StatusBar statusBar;
		private System.Windows.Forms.TreeView treeView;
		private System.Windows.Forms.MenuItem menuItemSave;
		private System.Windows.Forms.MenuItem menuItemSeparator;
		private System.Windows.Forms.Splitter splitter;

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.ListView listView;
		private System.Windows.Forms.ColumnHeader columnHeaderName;
		private System.Windows.Forms.ColumnHeader columnHeaderValue;
		private System.Windows.Forms.SaveFileDialog saveReportFileDialog;
		private System.Windows.Forms.ImageList imageListTreeImages;

		/// <summary>
		/// Category nodes built by CreateControls. treeView_AfterSelect compares the selected node
		/// against these fields by reference to pick a loader, so a new category needs a field, a
		/// node and a branch there.
		/// </summary>
		private TreeNode rootNode = null;
		private TreeNode commonNode = null;
		private TreeNode dataBaseNode = null;
		private TreeNode licenseNode = null;
		private TreeNode dllVersionNode = null;
		private TreeNode sysInfoNode = null;

		public MainForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// Overwrites the designer caption, so it must run after InitializeComponent, which
			// also creates the treeView that CreateControls fills.
			this.Text = String.Format("IBN {0} Info", IbnConst.Version1);

			CreateControls();
        }

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(MainForm));
			this.mainMenu = new System.Windows.Forms.MainMenu();
			this.menuItemFile = new System.Windows.Forms.MenuItem();
			this.menuItemSave = new System.Windows.Forms.MenuItem();
			this.menuItemSeparator = new System.Windows.Forms.MenuItem();
			this.menuItemExit = new System.Windows.Forms.MenuItem();
			this.statusBar = new System.Windows.Forms.StatusBar();
			this.treeView = new System.Windows.Forms.TreeView();
			this.imageListTreeImages = new System.Windows.Forms.ImageList(this.components);
			this.splitter = new System.Windows.Forms.Splitter();
			this.listView = new System.Windows.Forms.ListView();
			this.columnHeaderName = new System.Windows.Forms.ColumnHeader();
			this.columnHeaderValue = new System.Windows.Forms.ColumnHeader();
			this.saveReportFileDialog = new System.Windows.Forms.SaveFileDialog();
			this.SuspendLayout();
			// 
			// mainMenu
			// 
			this.mainMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					 this.menuItemFile});
			// 
			// menuItemFile
			// 
			this.menuItemFile.Index = 0;
			this.menuItemFile.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																						 this.menuItemSave,
																						 this.menuItemSeparator,
																						 this.menuItemExit});
			this.menuItemFile.Text = "&File";
			// 
			// menuItemSave
			// 
			this.menuItemSave.Index = 0;
			this.menuItemSave.Shortcut = System.Windows.Forms.Shortcut.CtrlS;
			this.menuItemSave.Text = "&Save";
			this.menuItemSave.Click += new System.EventHandler(this.menuItemSave_Click);
			// 
			// menuItemSeparator
			// 
			this.menuItemSeparator.Index = 1;
			this.menuItemSeparator.Text = "-";
			// 
			// menuItemExit
			// 
			this.menuItemExit.Index = 2;
			this.menuItemExit.Shortcut = System.Windows.Forms.Shortcut.AltF4;
			this.menuItemExit.ShowShortcut = false;
			this.menuItemExit.Text = "E&xit";
			this.menuItemExit.Click += new System.EventHandler(this.menuItemExit_Click);
			// 
			// statusBar
			// 
			this.statusBar.Location = new System.Drawing.Point(0, 379);
			this.statusBar.Name = "statusBar";
			this.statusBar.ShowPanels = true;
			this.statusBar.Size = new System.Drawing.Size(672, 22);
			this.statusBar.TabIndex = 2;
			// 
			// treeView
			// 
			this.treeView.Dock = System.Windows.Forms.DockStyle.Left;
			this.treeView.ImageList = this.imageListTreeImages;
			this.treeView.Location = new System.Drawing.Point(0, 0);
			this.treeView.Name = "treeView";
			this.treeView.Size = new System.Drawing.Size(224, 379);
			this.treeView.TabIndex = 4;
			this.treeView.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeView_AfterSelect);
			// 
			// imageListTreeImages
			// 
			this.imageListTreeImages.ColorDepth = System.Windows.Forms.ColorDepth.Depth24Bit;
			this.imageListTreeImages.ImageSize = new System.Drawing.Size(16, 16);
			this.imageListTreeImages.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageListTreeImages.ImageStream")));
			this.imageListTreeImages.TransparentColor = System.Drawing.Color.Magenta;
			// 
			// splitter
			// 
			this.splitter.Location = new System.Drawing.Point(224, 0);
			this.splitter.Name = "splitter";
			this.splitter.Size = new System.Drawing.Size(5, 379);
			this.splitter.TabIndex = 5;
			this.splitter.TabStop = false;
			// 
			// listView
			// 
			this.listView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																					   this.columnHeaderName,
																					   this.columnHeaderValue});
			this.listView.Dock = System.Windows.Forms.DockStyle.Fill;
			this.listView.FullRowSelect = true;
			this.listView.GridLines = true;
			this.listView.Location = new System.Drawing.Point(229, 0);
			this.listView.Name = "listView";
			this.listView.Size = new System.Drawing.Size(443, 379);
			this.listView.TabIndex = 6;
			this.listView.View = System.Windows.Forms.View.Details;
			// 
			// columnHeaderName
			// 
			this.columnHeaderName.Text = "Name";
			this.columnHeaderName.Width = 150;
			// 
			// columnHeaderValue
			// 
			this.columnHeaderValue.Text = "Value";
			this.columnHeaderValue.Width = 280;
			// 
			// saveReportFileDialog
			// 
			this.saveReportFileDialog.DefaultExt = "ibnreport";
			this.saveReportFileDialog.FileName = "IBNServer";
			this.saveReportFileDialog.Filter = "IBN Report File|*.ibnreport";
			// 
			// MainForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(672, 401);
			this.Controls.Add(this.listView);
			this.Controls.Add(this.splitter);
			this.Controls.Add(this.treeView);
			this.Controls.Add(this.statusBar);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Menu = this.mainMenu;
			this.Name = "MainForm";
			this.Text = "IBN Info";
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.Run(new MainForm());
		}

		protected void CreateControls()
		{
			// The two numbers are the normal and selected image indices into imageListTreeImages.
			this.rootNode = new TreeNode(String.Format("IBN {0} Server Information", IbnConst.Version1), 0, 0);
			this.commonNode = new TreeNode("Product", 1, 1);
			this.dataBaseNode = new TreeNode("Database", 5, 5);
			this.licenseNode = new TreeNode("License", 2, 2);
			this.dllVersionNode = new TreeNode("Files", 3, 3);
			this.sysInfoNode = new TreeNode("System Information", 4, 4);

			this.treeView.Nodes.Add(this.rootNode);
			this.rootNode.Nodes.Add(this.commonNode);
			this.rootNode.Nodes.Add(this.dataBaseNode);
			this.rootNode.Nodes.Add(this.licenseNode);
			this.rootNode.Nodes.Add(this.dllVersionNode);
			this.rootNode.Nodes.Add(this.sysInfoNode);

			this.rootNode.Expand();
			// Setting SelectedNode raises treeView_AfterSelect, so the Product values are already
			// listed when the window first appears.
			this.treeView.SelectedNode = this.commonNode;
		}

		public static int RunSPReturnInteger(SqlConnection connection, string strSP, params object[] paramList)
		{
			SqlCommand cmd = new SqlCommand(strSP);
			cmd.CommandType = CommandType.StoredProcedure;

			foreach (SqlParameter param in paramList)
				cmd.Parameters.Add(param);

			cmd.Parameters.Add(new SqlParameter("@retval", SqlDbType.Int, 4));
			cmd.Parameters["@retval"].Direction = ParameterDirection.ReturnValue;
			cmd.Connection = connection;
			cmd.ExecuteNonQuery();
   
			if (cmd.Parameters["@retval"].Value != System.DBNull.Value)
				return (int)cmd.Parameters["@retval"].Value;
			else
				return -1;
		}

		/// <summary>
		/// The caller owns the returned live reader and must dispose it before closing the
		/// connection, as LoadIBNDataBaseInfo does with its using block.
		/// </summary>
		public static IDataReader RunSPReturnDataReader(SqlConnection connection, string strSP, params object[] paramList)
		{
			SqlCommand sqlCommand = new SqlCommand(strSP);
			sqlCommand.CommandType = CommandType.StoredProcedure;

			foreach (SqlParameter param in paramList)
				sqlCommand.Parameters.Add(param);

			sqlCommand.Connection = connection;
			return sqlCommand.ExecuteReader();
		}

		/// <summary>
		/// Builds a connection string from SQL settings under the install registry key. It returns
		/// the server and main database names, followed by one "Company #n" entry per
		/// ASP_GET_COMPANY row, numbered from 1. A missing key leaves rk null, and the resulting
		/// exception lands in the catch.
		/// </summary>
		protected NameValueCollection LoadIBNDataBaseInfo()
		{
			NameValueCollection result = new NameValueCollection();

			try {
				RegistryKey HKLM = Registry.LocalMachine;

				RegistryKey rk = HKLM.OpenSubKey(String.Format(@"SOFTWARE\Mediachase\Instant Business Network\{0}\Server\Install", IbnConst.Version1), false);

				string SqlServer = (string)rk.GetValue("MC_SQL_SERVER");
				string SqlDatabase = (string)rk.GetValue("MC_SQL_DATABASE");
				string SqlUser = (string)rk.GetValue("MC_SQL_USER");
				string SqlPassword = (string)rk.GetValue("MC_SQL_PASSWORD");
				rk.Close();

				// Add value
				result.Add("Sql Server", SqlServer);
				result.Add("Main Database Name", SqlDatabase);

                string connectionString = String.Format("Data source={0};Initial catalog={1};User Id={2};Password={3}", SqlServer, SqlDatabase, SqlUser, SqlPassword);

				SqlConnection connection = new SqlConnection(connectionString);
				try
				{
					connection.Open();
					int retCode = 0;
					// Both parameters receive the int variable retCode, which holds 0. Because it
					// is a variable rather than the literal 0, C# selects the SqlParameter(string,
					// object) constructor and sends 0 as a value instead of a SqlDbType.
					using (IDataReader reader = RunSPReturnDataReader(connection, "ASP_GET_COMPANY", new SqlParameter("@company_type", retCode), new SqlParameter("@company_id", retCode))) 
					{
						int count = 1;
						while (reader.Read()) {
							// The cast assumes db_name is a non-null string. A DBNull there
							// throws, and the catch then replaces even the server names already
							// added.
							result.Add(String.Format("Company #{0}", count++), (string)reader["db_name"]);
						}
					}
				}
				finally
				{
					if (connection != null)
						connection.Dispose();
				}
            }
            catch (Exception ex)
            {
                // Clearing discards entries added before the failure, so the list shows only the
                // message.
                result.Clear();
                result.Add("Error", ex.Message);
            }

			return result;
		}

		/// <summary>
		/// Only a missing version falls back to "Unknown". A missing server number or install
		/// directory makes ToString throw on null, which turns the whole category into one Error
		/// entry.
		/// </summary>
		protected NameValueCollection LoadIBNInfo()
		{
			NameValueCollection result = new NameValueCollection();
			try {
				RegistryKey HKLM = Registry.LocalMachine;

				RegistryKey rk = HKLM.OpenSubKey(String.Format(@"SOFTWARE\Mediachase\Instant Business Network\{0}\Server\Install", IbnConst.Version1), false);

				object val = null;

				val = rk.GetValue("IBN_VERSION");
				if (val != null)
					result.Add("Version", val.ToString());
				else
					result.Add("Version", "Unknown");

				val = rk.GetValue("MC_WEB_SERVER_NUMBER");
				result.Add("IIS Web Server Number", val.ToString());

				val = rk.GetValue("INSTALLDIR");
				rk.Close();
				result.Add("Installdir", val.ToString());
			}
			catch (Exception ex)
			{
				result.Clear();
				result.Add("Error", ex.Message);
			}
			return result;
		}

		/// <summary>
		/// The static product GUID must be set before GetLicense, because McLicenseProvider passes
		/// it to the McLicense it builds. With allowExceptions true, an expired or unreadable
		/// license arrives here as an exception, and its message becomes the Error value.
		/// </summary>
		protected NameValueCollection LoadIBNServerLicenseInfo()
		{
			NameValueCollection result = new NameValueCollection();

			try {
				McLicenseProvider.ProductGUID = IbnConst.ProductGuid;
				McLicenseProvider prov = new McLicenseProvider();
				McLicense license = prov.GetLicense(null, this.GetType(), null, true) as McLicense;

				string xml = license.LicenseText;

				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.XmlResolver = null;
				xmlDoc.LoadXml(xml);

				// Add name values
				result.Add("Name", xmlDoc.SelectSingleNode(@"license/name").InnerText);
				// SelectSingleNode returns null for an absent element, so a license lacking any of
				// these three elements yields only the Error entry.
				result.Add("Client Name", xmlDoc.SelectSingleNode(@"license/clientinformation/name").InnerText);
				result.Add("Client EMail", xmlDoc.SelectSingleNode(@"license/clientinformation/email").InnerText);

				// A param key that repeats one of the fixed names gets a second value, shown
				// comma-joined in the list.
				foreach (string key in license.Property.AllKeys)
					result.Add(key, license.Property[key]);
			}
			catch (Exception ex)
			{
				result.Clear();
				result.Add("Error", ex.Message);
			}

			return result;
		}

		/// <summary>
		/// Wildcard match in which '*' matches any run of characters, including none, and '?'
		/// matches any single character. Other characters compare exactly and case-sensitively, so
		/// "A.DLL" does not match "*.dll". Each array is one longer than its string, so a trailing
		/// '\0' marks the end.
		/// </summary>
		bool PatternMatch(string Source, string Mask)
		{
			char[] src = new char[Source.Length+1];
			char[] msk = new char[Mask.Length+1];
			
			Source.CopyTo(0, src, 0, Source.Length);
			Mask.CopyTo(0, msk, 0, Mask.Length);
			
			int posX = 0;
			int posM = 0;
			
			while (posX < src.Length && msk[posM] != '*')
			{
				if (msk[posM] != src[posX] && msk[posM] != '?') 
					return false;
				else
				{
					posM++;
					posX++;
				}
			}

			int posNX = 0;
			int posTM = 0;

			// posTM keeps the mask position just after the last '*', and posNX the next source
			// position to retry from. On a mismatch the mask rewinds to posTM and the retry point
			// advances by one. Example, "a.dll" against "*.dll": the '*' sets posTM=1 and posNX=1.
			// '.' fails against 'a', so posX becomes 1 and posNX 2. ".dll" then matches, both
			// strings reach '\0', and the result is true.
			while (true)
			{
				if (src[posX] == 0)
				{
					while (msk[posM] == '*') posM++;
					if (msk[posM] != 0)
						return false;
					else
						return true;
				}
				
				if (msk[posM] == '*')
				{
					posM++;
					if (msk[posM] == 0) 
						return true;

					posTM = posM;
					posNX = posX+1;
				}
				else if (msk[posM] == src[posX] || msk[posM] == '?')
				{
					posM++;
					posX++;
				}
				else
				{
					posM = posTM;
					posX = posNX++;
				}
			}
		}
		
		/// <summary>
		/// Walks parentDir and every subdirectory recursively, storing "Version = a.b.c.d Size=n "
		/// for each .dll or .exe under its bare file name. Same-named files in different folders
		/// share one key: an identical string is stored once, and a differing one becomes an extra
		/// value. Directory access errors reach LoadIBNServerDLLVersion's catch.
		/// </summary>
		void FindDLL(DirectoryInfo parentDir, NameValueCollection fileCollection)
		{
			// Process all files at the current level.
			foreach (FileInfo fileInfo in parentDir.GetFiles())
			{
				if (!(PatternMatch(fileInfo.Name, "*.dll") || PatternMatch(fileInfo.Name, "*.exe")))
					continue;

				FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(fileInfo.FullName);
					
				string versionString = String.Format("Version = {0}.{1}.{2}.{3} Size={4} ", versionInfo.FileMajorPart, versionInfo.FileMinorPart, versionInfo.FileBuildPart, versionInfo.FilePrivatePart, fileInfo.Length);
					
				// find duplicates
				bool shouldAdd = true;

				string[] vals = fileCollection.GetValues(fileInfo.Name);
				if (vals != null)
				{
					foreach (string val in vals)
					{
						if (val == versionString)
						{
							shouldAdd = false;
							break;
						}
					}
				}

				if (shouldAdd)
					fileCollection.Add(fileInfo.Name, versionString);
			}

			// Go through DIRs
			foreach (DirectoryInfo dir in parentDir.GetDirectories())
			{
				FindDLL(dir, fileCollection);
			}
		}

		/// <summary>
		/// Returns a new collection with keys in ascending order by the default comparer. col[key]
		/// joins all of a key's values with commas, so each key ends up with one combined value. An
		/// empty input gives an empty result.
		/// </summary>
		protected NameValueCollection SortByKey(NameValueCollection col)
		{
			NameValueCollection result = new NameValueCollection();

			if (col.Count > 0)
			{
				ArrayList keys = new ArrayList(col.Count);
				foreach (string key in col.AllKeys)
				{
					keys.Add(key);
				}

				keys.Sort();

				foreach (string key in keys)
				{
					result.Add(key, col[key]);
				}
			}
			return result;
		}

		protected NameValueCollection LoadIBNServerDLLVersion()
		{
			NameValueCollection result = new NameValueCollection();
			try {
				RegistryKey HKLM = Registry.LocalMachine;

				RegistryKey rk = HKLM.OpenSubKey(String.Format(@"SOFTWARE\Mediachase\Instant Business Network\{0}\Server\Install", IbnConst.Version1), false);

                string iBNDirectory = (string)rk.GetValue("INSTALLDIR");
                rk.Close();

                FindDLL(new DirectoryInfo(iBNDirectory), result);

                result = SortByKey(result);
            }
            catch (Exception ex)
            {
                result.Clear();
                result.Add("Error", ex.Message);
            }
            return result;
        }

        /// <summary>
        /// An exception from any single property drops all entries in favour of the one Error line.
        /// </summary>
        protected NameValueCollection LoadSysInfo()
        {
            NameValueCollection result = new NameValueCollection();
            try
            {
                result.Add("Computer Name", SystemInformation.ComputerName);
                result.Add("Operating System", Environment.OSVersion.ToString());
                result.Add(".NET Version", Environment.Version.ToString());
                result.Add("System Directory", Environment.SystemDirectory.ToString());
                result.Add("Network", SystemInformation.Network.ToString());
                result.Add("Primary Monitor Size", SystemInformation.PrimaryMonitorSize.ToString());
                result.Add("Domain", SystemInformation.UserDomainName.ToString());
                result.Add("User", SystemInformation.UserName.ToString());
                result.Add("Boot Mode", SystemInformation.BootMode.ToString());
            }
            catch (Exception ex)
            {
                result.Clear();
                result.Add("Error", ex.Message);
            }
            return result;
        }

        /// <summary>
        /// SelectSingleNode returns null when the XPath matches nothing, and the AppendChild call
        /// then throws NullReferenceException.
        /// </summary>
        private static XmlNode AppendNode(XmlDocument xmlDoc, string XmlParentNodePath, string NodeName, string InnerText)
        {
            XmlNode node = xmlDoc.CreateElement(NodeName);
            node.InnerText = InnerText;

            return xmlDoc.SelectSingleNode(XmlParentNodePath).AppendChild(node);
        }

        private static XmlNode AppendNode(XmlNode xmlParentNode, string NodeName, string InnerText)
        {
            XmlNode node = xmlParentNode.OwnerDocument.CreateElement(NodeName);
            node.InnerText = InnerText;

            return xmlParentNode.AppendChild(node);
        }

        private static XmlAttribute AppendAttribute(XmlNode xmlNode, string AttrName, string AttrValue)
        {
            XmlAttribute attr = xmlNode.OwnerDocument.CreateAttribute(AttrName);
            attr.Value = AttrValue;

            return xmlNode.Attributes.Append(attr);
        }

        /// <summary>
        /// Adds one category element with a name attribute under ibnreport/categories. It then adds
        /// one record per key, whose text is the value (comma-joined if there are several) and
        /// whose name attribute is the key. The categories element must already exist.
        /// </summary>
        private static void AppendNameValueCollectionToXMLDocument(XmlDocument xmlDoc, string CategoryName, NameValueCollection listData)
        {
            XmlNode xmlCat = xmlDoc.SelectSingleNode("ibnreport/categories");
            XmlNode node = AppendNode(xmlCat, "category", "");
            AppendAttribute(node, "name", CategoryName);

            XmlNode recordNode;
            foreach (string key in listData.AllKeys)
            {
                recordNode = AppendNode(node, "record", listData[key]);
                AppendAttribute(recordNode, "name", key);
            }
        }

        private void menuItemSave_Click(object sender, System.EventArgs e)
        {
            if (saveReportFileDialog.ShowDialog() == DialogResult.OK)
            {
                XmlDocument xmlDoc = new XmlDocument();
                // Report shape: ibnreport holds productguid, created (local time in the current
                // culture's format) and categories, which holds one category per loader.
                xmlDoc.LoadXml("<ibnreport></ibnreport>");
                AppendNode(xmlDoc, "ibnreport", "productguid", IbnConst.ProductGuid);
                AppendNode(xmlDoc, "ibnreport", "created", DateTime.Now.ToString());
                // Must come before the category calls, which look up ibnreport/categories.
                AppendNode(xmlDoc, "ibnreport", "categories", "");

                // for each category add values
                AppendNameValueCollectionToXMLDocument(xmlDoc, "Product", LoadIBNInfo());
                // The loaders run again here instead of reusing the list, so the report reflects
                // save time, and any Error entry is saved as an ordinary record.
                AppendNameValueCollectionToXMLDocument(xmlDoc, "Database", LoadIBNDataBaseInfo());
                AppendNameValueCollectionToXMLDocument(xmlDoc, "License", LoadIBNServerLicenseInfo());
                AppendNameValueCollectionToXMLDocument(xmlDoc, "Files", LoadIBNServerDLLVersion());
                AppendNameValueCollectionToXMLDocument(xmlDoc, "SysInfo", LoadSysInfo());

                // write to file
                using (Stream stream = saveReportFileDialog.OpenFile())
                {
                    // InnerXml has no XML declaration, and GetBytes emits no byte-order mark.
                    byte[] buffer = System.Text.Encoding.UTF8.GetBytes(xmlDoc.InnerXml);
                    stream.Write(buffer, 0, buffer.Length);
                    stream.SetLength(buffer.Length);
                }
            }
        }

        private void menuItemExit_Click(object sender, System.EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Every selection reloads from the source, with no caching. The root node leaves
        /// collection null and only empties the list. Each key becomes a row, with its value in the
        /// second column.
        /// </summary>
        private void treeView_AfterSelect(object sender, System.Windows.Forms.TreeViewEventArgs e)
        {
            if (sender is TreeView && sender == this.treeView)
            {
                NameValueCollection collection = null;

                if (treeView.SelectedNode != this.rootNode)
                {
                    if (treeView.SelectedNode == this.commonNode)
                        collection = LoadIBNInfo();
                    else if (treeView.SelectedNode == this.licenseNode)
                        collection = LoadIBNServerLicenseInfo();
                    else if (treeView.SelectedNode == this.dllVersionNode)
                        collection = LoadIBNServerDLLVersion();
                    else if (treeView.SelectedNode == this.sysInfoNode)
                        collection = LoadSysInfo();
                    else if (treeView.SelectedNode == this.dataBaseNode)
                        collection = LoadIBNDataBaseInfo();
                }

                listView.Items.Clear();

                if (collection != null)
                {
                    foreach (string key in collection.AllKeys)
                    {
                        ListViewItem item = listView.Items.Add(key);
                        item.SubItems.Add(collection[key]);
                    }
                }
            }
        }

    }
}
