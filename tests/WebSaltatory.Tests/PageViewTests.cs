/*
 * Unit tests that call the library directly without a host. They cover the configuration section
 * handler's add, remove and clear handling, PageView's CustomizeEnabled change event, and
 * XmlSettingsStorage given a file path that does not exist yet.
 */
using System;
using System.IO;
using System.Xml;
using System.Web.UI;
using Mediachase.WebSaltatoryControl;
using Xunit;

public class PageViewTests
{
	static IWebControlInfo[] Controls( string section )
	{
		XmlDocument doc = new XmlDocument();
		doc.LoadXml( section );
		WebConfigControlModuleConfiguration config = (WebConfigControlModuleConfiguration)
			new WebConfigControlModuleConfigurationHandle().Create( null, null, doc.DocumentElement );
		return config.LoadControls( null );
	}

	[Fact]
	public void HandlerAppliesAddRemoveAndClearInOrder()
	{
		// Here a is added and then removed, and removing the never-added id none does not throw. b
		// sets name, so its Name is "B".
		IWebControlInfo[] infos = Controls( "<webConfigControls>"
			+ "<add id='a' path='~/a.ascx'/><add id='b' name='B' path='~/b.ascx' propertyControl='~/bp.ascx'/>"
			+ "<remove id='a'/><remove id='none'/></webConfigControls>" );
		Assert.Single( infos );
		Assert.Equal( "B", infos[0].Name );
		Assert.True( infos[0].HasPropertyControl );

		// clear drops a. c has no name attribute, so its Name is expected to be its id, and it has
		// no propertyControl.
		infos = Controls( "<webConfigControls><add id='a' path='~/a.ascx'/><clear/><add id='c' path='~/c.ascx'/></webConfigControls>" );
		Assert.Single( infos );
		Assert.Equal( "c", infos[0].Name );
		Assert.False( infos[0].HasPropertyControl );

		// Adding the same id twice must throw ArgumentException.
		Assert.Throws<System.ArgumentException>( () => Controls( "<webConfigControls><add id='a' path='~/a.ascx'/><add id='a' path='~/b.ascx'/></webConfigControls>" ) );
	}

	[Fact]
	public void CustomizeEnabledRaisesItsEventOnlyOnAChange()
	{
		PageView view = new PageView( false, PageViewType.Static, "", new Page(), "p" );
		int raised = 0;
		view.CustomizeEnabledChanged += delegate { raised++; };
		// Assigning the current value raises nothing and leaves IsChanged false. Of the two later
		// assignments of true, only the first counts.
		view.CustomizeEnabled = false;
		Assert.Equal( 0, raised );
		Assert.False( view.IsChanged );
		view.CustomizeEnabled = true;
		view.CustomizeEnabled = true;
		Assert.Equal( 1, raised );
		Assert.True( view.IsChanged );
	}

	[Fact]
	public void XmlStorageKeepsAPhysicalPathWhoseFileIsNotCreatedYet()
	{
		// Only the folder is created; the layout file itself must not exist before Save.
		string dir = Path.Combine( Path.GetTempPath(), "wsc-" + Guid.NewGuid().ToString( "N" ) ), file = Path.Combine( dir, "layout.xml" );
		Directory.CreateDirectory( dir );
		XmlDocument doc = new XmlDocument();
		doc.LoadXml( "<settingsStorage/>" );
		doc.DocumentElement.SetAttribute( "path", file );
		XmlSettingsStorage storage = new XmlSettingsStorage();
		storage.Init( doc.DocumentElement );
		PageView view = new PageView( false, PageViewType.Static, "", new Page(), "p" );

		// Loading before the file exists returns an empty set.
		Assert.Empty( storage.Load( view, "Left" ) );
		storage.Save( view, "Left", new ControlData[] { new ControlData( "note", "<text>A</text>" ) } );
		Assert.True( File.Exists( file ) );
		Assert.Equal( "note", Assert.Single( storage.Load( view, "Left" ) ).ControlUID );
		Directory.Delete( dir, true );
	}
}
