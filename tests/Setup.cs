using System;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using Microsoft.Win32;
using Xunit;

// The tests share one settings file and one RecorderHelper.Config, so they run one at a time.
[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace RecorderTests
{
	/// <summary>
	/// The host's install folder for the whole test run: a temp folder, named in a temp registry
	/// as the host's installer names it, with a settings file that holds a global setting and one
	/// saved capture source (7).
	/// </summary>
	public static class Setup
	{
		public static readonly string InstallDir;

		static Setup()
		{
			string root = Path.Combine( Path.GetTempPath(), "RecorderTests-" + Guid.NewGuid() );
			InstallDir = Path.Combine( root, "install" );
			Directory.CreateDirectory( InstallDir );
			File.WriteAllText( ConfigFile,
				"<settings><globalSettings><SoftwareRecorder><logLevel>3</logLevel></SoftwareRecorder></globalSettings>" +
				"<captureSources><captureSource oid=\"7\"><uniqueVideoDeviceIdentifier>saved device</uniqueVideoDeviceIdentifier>" +
				"</captureSource></captureSources></settings>" );

			Environment.SetEnvironmentVariable( "MONO_REGISTRY_PATH", Path.Combine( root, "registry" ) );
			RegistryKey key = Registry.LocalMachine.CreateSubKey( "SOFTWARE\\devnz" );
			key.SetValue( "GBPVR InstallDir", InstallDir );
			key.Close();
		}

		public static string ConfigFile
		{
			get { return Path.Combine( InstallDir, "config-recorders.xml" ); }
		}

		/// <summary>
		/// Runs body on a thread of its own, as a WinForms program's main thread, and throws what
		/// it threw.
		/// </summary>
		public static void OnUiThread( Action body )
		{
			Exception error = null;
			Thread thread = new Thread( () => { try { body(); } catch( Exception e ) { error = e; } } );
			thread.SetApartmentState( ApartmentState.STA );
			thread.Start();
			thread.Join();
			if( error != null )
				ExceptionDispatchInfo.Capture( error ).Throw();
		}
	}
}
