/*
 * Reads the EmailAlertProvider configuration section into a NameValueCollection and returns it
 * through GetSettings. The configuration system calls Create, which looks up each of the seven
 * setting names as a child element and copies that element's value attribute. A missing element
 * leaves its key unset, so readers get null for it.
 */
using System;
using System.Xml;
using System.Configuration;
using System.Collections.Specialized;


namespace Mediachase.Alert.Service
{
	/// <summary>
	/// Configuration section handler that reads 'EmailAlertProvider' configuration section.
	/// </summary>
	public class EmailAlertProviderCfg : IConfigurationSectionHandler
	{
		public const string		SmtpServer 		= "SmtpServer";
		public const string		SmtpPort 		= "SmtpPort";
		public const string		SmtpUseTls 		= "SmtpUseTls";
		public const string		SmtpAuthenticate = "SmtpAuthenticate";
		public const string		SmtpUser 		= "SmtpUser";
		public const string		SmtpPassword 	= "SmtpPassword";
		public const string		TempDir			= "TempDir";

		public static NameValueCollection GetSettings()
		{
			// The "as" cast yields null when the section's handler returns something other than a
			// NameValueCollection.
			return ConfigurationSettings.GetConfig( "EmailAlertProvider" ) as NameValueCollection;
		}

		#region IConfigurationSectionHandler Members

		public object Create( object parent, object configContext, XmlNode section )
		{
			NameValueCollection settings	= new NameValueCollection();

			try
			{
				StoreValue( section, settings, SmtpServer );
				StoreValue( section, settings, SmtpPort );
				StoreValue( section, settings, SmtpUseTls );
				StoreValue( section, settings, SmtpAuthenticate );
				StoreValue( section, settings, SmtpUser );
				StoreValue( section, settings, SmtpPassword );
				StoreValue( section, settings, TempDir );
			}
			catch( Exception e )
			{
				// A failure while reading any key, such as an element with no value attribute, is
				// rethrown as one configuration error with the cause inside.
				throw( new Exception( "Can't read configuration section or some of the configuration values have bad data type", e ) );
			}

			return settings;
		}

		// Reads configuration value from section and puts it to collection.
		private void StoreValue( XmlNode section, NameValueCollection settings, string name )
		{
			// SelectSingleNode takes the name as an XPath, so only a direct child element with
			// exactly that name matches. For example, an SmtpPort element with value 587 stores
			// "587".
			XmlNode param	= section.SelectSingleNode( name );

			if( param != null )
			{
				settings[ name ] = ((XmlNode)param.Attributes[ "value" ]).Value;
			}
		}

		#endregion
	}
}
