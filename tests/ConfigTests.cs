/*
 * Tests that SoftwareRecorderConfig settings come back unchanged after Save and Load, that Delete
 * drops only one source's node from the settings file, and that Config.getConfig().GetSetting
 * reads a module's global settings. Each test saves under its own source numbers (20 to 23).
 * SavedSource reloads the file from disk on each call, so it sees exactly what the last Save or
 * Delete wrote.
 */
using System;
using System.Collections;
using System.Xml;
using DShowNET;
using RecorderHelper;
using SoftwareRecorder;
using Xunit;

namespace RecorderTests
{
	/// <summary>
	/// A capture source's settings kept by RecorderHelper.Config in config-recorders.xml.
	/// </summary>
	public class ConfigTests
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so this check runs before every test here.
		/// </summary>
		public ConfigTests()
		{
			Assert.NotNull( Setup.InstallDir );
		}

		/// <summary>
		/// Builds a Quality with all four of its fields set, ready to be stored in a profile table.
		/// </summary>
		internal static Quality NewQuality( string profileName, string colorSpace, int width, int height )
		{
			Quality quality = new Quality();
			quality.profileName = profileName;
			quality.colorSpace = colorSpace;
			quality.width = width;
			quality.height = height;
			return quality;
		}

		/// <summary>
		/// Returns null when no captureSource node has that oid, which is how the Delete test sees
		/// that a node is gone.
		/// </summary>
		internal static XmlNode SavedSource( int captureSourceOID )
		{
			XmlDocument doc = new XmlDocument();
			doc.Load( Setup.ConfigFile );
			return doc.SelectSingleNode( "settings/captureSources/captureSource[@oid='" + captureSourceOID + "']" );
		}

		[Fact]
		public void SettingsRoundTripThroughSaveAndLoad()
		{
			SoftwareRecorderConfig config = new SoftwareRecorderConfig();
			config.uniqueVideoDeviceIdentifier = "@device:pnp:video";
			config.uniqueAudioDeviceCaptureCategory = PinCategory.Preview;
			config.countryCode = 44;
			config.tuneTwice = true;
			config.videoStandard = AnalogVideoStandard.PAL_I;
			config.tuningType = TunerInputType.Antenna;
			config.qualityProfiles["High"] = NewQuality( "High", "YUY2", 720, 576 );
			config.qualityProfiles["Low"] = NewQuality( "Low", "RGB24", 320, 240 );
			// The connection is null; the saved node is read back from the file that
			// Setup.ConfigFile names.
			config.Save( null, 20 );

			SoftwareRecorderConfig loaded = new SoftwareRecorderConfig();
			loaded.Load( 20 );
			Assert.Equal( 20, loaded.captureSourceOID );
			Assert.Equal( "@device:pnp:video", loaded.uniqueVideoDeviceIdentifier );
			Assert.Equal( PinCategory.Preview, loaded.uniqueAudioDeviceCaptureCategory );
			// This field was never set above, so its value is the default that Load keeps.
			Assert.Equal( PinCategory.Capture, loaded.uniqueVideoDeviceCaptureCategory );
			Assert.Equal( 44, loaded.countryCode );
			Assert.True( loaded.tuneTwice );
			Assert.Equal( AnalogVideoStandard.PAL_I, loaded.videoStandard );
			Assert.Equal( TunerInputType.Antenna, loaded.tuningType );
			Assert.Equal( 2, loaded.qualityProfiles.Count );
			Quality high = (Quality)loaded.qualityProfiles["High"];
			Assert.Equal( new object[] { "High", "YUY2", 720, 576 }, new object[] { high.profileName, high.colorSpace, high.width, high.height } );
			Assert.Equal( "RGB24", ( (Quality)loaded.qualityProfiles["Low"] ).colorSpace );
			// Load also registers the loaded object under its number, and getConfigFromMemory
			// hands back that same instance; RecorderConfig's constructor reads it from there.
			Assert.Same( loaded, SoftwareRecorderConfig.getConfigFromMemory( 20 ) );
		}

		[Fact]
		public void DeleteRemovesThatSourceOnlyAndLoadingItKeepsTheDefaults()
		{
			SoftwareRecorderConfig config = new SoftwareRecorderConfig();
			config.countryCode = 49;
			config.Save( null, 21 );
			// The same object saved under two numbers gives two nodes, so deleting one can be
			// checked against the other.
			config.Save( null, 22 );

			config.Delete( null, 21 );
			Assert.Null( SavedSource( 21 ) );
			// Values are stored as element text, so 49 is saved as "49".
			Assert.Equal( "49", SavedSource( 22 ).SelectSingleNode( "countryCode" ).InnerText );

			SoftwareRecorderConfig loaded = new SoftwareRecorderConfig();
			// Source 21 has no node now, so Load keeps the constructor's defaults: country code 1,
			// channel change Stop and no quality profiles.
			loaded.Load( 21 );
			Assert.Equal( 1, loaded.countryCode );
			Assert.Equal( ChannelChangeOperation.Stop, loaded.channelChangeOperation );
			Assert.Empty( loaded.qualityProfiles );
		}

		[Fact]
		public void GetSettingReadsTheModulesGlobalSetting()
		{
			// The module is named by the assembly of the object handed in.
			Assert.Equal( "3", Config.getConfig().GetSetting( new SoftwareRecorderConfig(), "logLevel" ) );
			Assert.Null( Config.getConfig().GetSetting( new SoftwareRecorderConfig(), "missing" ) );
			// The module name comes from the assembly of the object passed in, and this test
			// object is not in SoftwareRecorder's assembly, so no setting is found.
			Assert.Null( Config.getConfig().GetSetting( this, "logLevel" ) );

			// A save rewrites the file and keeps the global settings in it.
			new SoftwareRecorderConfig().Save( null, 23 );
			// The file is read again after the save, to show that the global settings section was
			// written back.
			XmlDocument doc = new XmlDocument();
			doc.Load( Setup.ConfigFile );
			Assert.Equal( "3", doc.SelectSingleNode( "settings/globalSettings/SoftwareRecorder/logLevel" ).InnerText );
		}
	}
}
