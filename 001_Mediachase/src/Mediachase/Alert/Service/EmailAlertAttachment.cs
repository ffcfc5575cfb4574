using System;
using System.IO;
using System.Collections.Specialized;

namespace Mediachase.Alert.Service
{
	/// <summary>
	/// This class represents the email message attachment. Implements IEmailAlertAttachment interface.
	/// </summary>
	internal class EmailAlertAttachment : MarshalByRefObject, IEmailAlertAttachment
	{
		private string	_Name;
		private string	_Path;			///< Full path to TMP directory of Alert Service and attachment name.
		private string	_TempDir;		///< Path to temporary directory.
		private bool	_isComplete;	///< True is attachment is completed.

		private FileStream _Stream;		///< Attached file stream.

		/// <summary>
		/// Creates a fresh GUID-named folder and an empty file in it; throws ArgumentException when
		/// the name would resolve outside that folder, removing the folder first.
		/// </summary>
		internal EmailAlertAttachment( string Name )
		{
			_Name		= Name;
			_TempDir	= CreateTempDir();
			_Path		= string.Format( @"{0}\{1}", _TempDir, _Name );
			// Names containing separators or ".." can point elsewhere; only a file whose parent is
			// exactly the new folder is accepted.
			if( ! IsInTempDir( _Path, _TempDir ) )
			{
				try
				{
					// Best-effort cleanup; a failure here must not hide the ArgumentException
					// below.
					Directory.Delete( _TempDir, true );
				}
				catch( Exception )
				{
				}
				throw new ArgumentException( "Invalid attachment name.", "Name" );
			}
			// The stream stays open until Complete is called, so Write can append chunks.
			_Stream		= File.Create( _Path );
			_isComplete	= false;
		}

		internal string TempDir
		{
			get { return _TempDir; }
		}

		internal string Path
		{
			get { return _Path; }
		}

		#region IEmailAttachment Members
		public bool IsComplete
		{
			get { return _isComplete; }
		}
		#endregion

		// Checks that the file path lies directly inside the temporary directory
		private static bool IsInTempDir( string filePath, string tempDir )
		{
			string fullDir	= System.IO.Path.GetFullPath( tempDir ).TrimEnd( '\\', '/' );
			string parent	= System.IO.Path.GetDirectoryName( System.IO.Path.GetFullPath( filePath ) );
			// A root path has no parent directory, and is rejected.
			if( parent == null )
			{
				return false;
			}
			return 0 == string.Compare( parent.TrimEnd( '\\', '/' ), fullDir, true );
		}

		// Creates temporary directory
		private string CreateTempDir()
		{
			NameValueCollection settings = EmailAlertProviderCfg.GetSettings();
			// An empty or missing TempDir setting falls back to the system temporary path.
			string tempDir = Environment.ExpandEnvironmentVariables( settings["TempDir"] ?? string.Empty );
			if( tempDir == null || tempDir.Length < 1 )
			{
				tempDir = System.IO.Path.GetTempPath();
			}
			if( ! tempDir.EndsWith( "/" ) && ! tempDir.EndsWith( @"\" ) )
			{
				tempDir += @"\";
			}
			// One new folder per attachment, so equal names in different messages never collide.
			tempDir += Guid.NewGuid();
			Directory.CreateDirectory( tempDir );

			return tempDir;
		}

		#region IEmailAttachment Members

		/// <summary>
		/// Writes the first count bytes of data; throws once Complete has been called.
		/// </summary>
		public void Write( byte[] data, int count )
		{
			if( _isComplete ) { throw new Exception( "Cannot write to completed attachment." ); }

			_Stream.Write( data, 0, count );
		}

		/// <summary>
		/// Closes the file so it can be read when the mail is sent; later writes are refused.
		/// </summary>
		public void Complete()
		{
			_Stream.Close();
			_isComplete = true;
		}

		#endregion
	}
}
