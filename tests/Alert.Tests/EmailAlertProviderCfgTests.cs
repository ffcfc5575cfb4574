/*
 * Tests the EmailAlertProvider section handler on hand-built XML, and the default SMTP port a
 * message takes from the test assembly's own config.
 */
using System;
using System.Collections.Specialized;
using System.Xml;
using Mediachase.Alert.Service;
using Xunit;

public class EmailAlertProviderCfgTests
{
	/// <summary>
	/// Wraps the given elements in an EmailAlertProvider root and returns that root as the section
	/// node; Create gets null for its other two arguments.
	/// </summary>
	static XmlNode Section( string inner )
	{
		XmlDocument doc = new XmlDocument();
		doc.LoadXml( "<EmailAlertProvider>" + inner + "</EmailAlertProvider>" );
		return doc.DocumentElement;
	}

	[Fact]
	public void ReadsGivenValuesAndLeavesOutMissingOnes()
	{
		// A setting absent from the XML gives null from the NameValueCollection indexer.
		NameValueCollection settings = (NameValueCollection) new EmailAlertProviderCfg().Create( null, null,
			Section( "<SmtpServer value='mail.local'/><SmtpPort value='2525'/>" ) );

		Assert.Equal( "mail.local", settings[ EmailAlertProviderCfg.SmtpServer ] );
		Assert.Equal( "2525", settings[ EmailAlertProviderCfg.SmtpPort ] );
		Assert.Null( settings[ EmailAlertProviderCfg.TempDir ] );
	}

	[Fact]
	public void ElementWithoutValueFailsWithTheSectionMessage()
	{
		// Assert.Throws demands exactly Exception, so a subclass such as NullReferenceException
		// would fail; the underlying cause must ride along as InnerException.
		Exception e = Assert.Throws<Exception>( () => new EmailAlertProviderCfg().Create( null, null,
			Section( "<SmtpServer value='mail.local'/><SmtpPort/>" ) ) );

		Assert.StartsWith( "Can't read configuration section", e.Message );
		Assert.NotNull( e.InnerException );
	}

	[Fact]
	public void MessageWithoutAConfiguredPortUsesTheSmtpPort()
	{
		// The test assembly's App.config gives the section without SmtpPort.
		Assert.Equal( 25, new EmailAlertMessage().SmtpPort );
	}
}
