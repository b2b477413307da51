/*
 * Drives the RecorderConfig dialog for one capture source and checks what reaches that source's
 * SoftwareRecorderConfig, both in memory and in the settings file. Each test loads a config first,
 * lets Edit change one setting of each kind and click a button, then checks the object it loaded
 * before the edit. That means the dialog must write into the same in-memory config. Each test uses
 * its own OID, so what one saves to the shared settings file is not read by another.
 */
using System;
using System.Windows.Forms;
using System.Xml;
using DShowNET;
using SoftwareRecorder;
using Xunit;
using static RecorderTests.ConfigTests;
using static RecorderTests.RecorderTestTests;

namespace RecorderTests
{
	/// <summary>
	/// RecorderConfig, the settings dialog of one capture source.
	/// </summary>
	public class RecorderConfigTests
	{
		public RecorderConfigTests()
		{
			// Reading InstallDir runs Setup's static constructor, which creates the temp folder,
			// the settings file and the registry entry before any test body.
			Assert.NotNull( Setup.InstallDir );
		}

		private static SoftwareRecorderConfig Loaded( int captureSourceOID )
		{
			SoftwareRecorderConfig config = new SoftwareRecorderConfig();
			// OIDs 30 to 32 are absent from the settings file Setup writes, so a fresh Load gives
			// the defaults asserted in the cancel test.
			config.Load( captureSourceOID );
			return config;
		}

		/// <summary>
		/// Opens the dialog for the source, edits a setting of each kind and clicks the button.
		/// </summary>
		private static void Edit( int captureSourceOID, string countryCode, string buttonName )
		{
			// WinForms controls need an STA thread, and OnUiThread rethrows whatever the dialog
			// code threw.
			Setup.OnUiThread( () =>
			{
				RecorderConfig dialog = new RecorderConfig( captureSourceOID );
				dialog.Show();
				Get<TextBox>( dialog, "uniqueMuxerIdentifier" ).Text = "@device:sw:muxer";
				Get<ComboBox>( dialog, "uniqueVideoDeviceCaptureCategory" ).SelectedItem = "Preview";
				// Setting Text rather than Value lets a test pass non-numeric input such as "abc".
				Get<NumericUpDown>( dialog, "countryCode" ).Text = countryCode;
				Get<CheckBox>( dialog, "startRecordTwice" ).Checked = true;
				Get<ComboBox>( dialog, "channelChangeOperation" ).SelectedItem = "Pause";
				Get<Button>( dialog, buttonName ).PerformClick();
				dialog.Close();
			} );
		}

		[Fact]
		public void OkAppliesEachKindOfSettingAndSaveWritesThem()
		{
			SoftwareRecorderConfig config = Loaded( 30 );
			// Set in memory before the edit; the last assertion shows that Save and Load carry
			// quality profiles through as well.
			config.qualityProfiles["Low"] = NewQuality( "Low", "I420", 352, 288 );
			Edit( 30, "44", "buttonOK" );
			config.Save( null, 30 );

			XmlNode saved = SavedSource( 30 );
			Assert.Equal( "@device:sw:muxer", saved["uniqueMuxerIdentifier"].InnerText );
			// The file holds the category as a GUID string, so choosing "Preview" must store
			// PinCategory.Preview's GUID.
			Assert.Equal( PinCategory.Preview, new Guid( saved["uniqueVideoDeviceCaptureCategory"].InnerText ) );
			Assert.Equal( "44", saved["countryCode"].InnerText );
			Assert.Equal( "True", saved["startRecordTwice"].InnerText );
			Assert.Equal( "Pause", saved["channelChangeOperation"].InnerText );

			SoftwareRecorderConfig loaded = Loaded( 30 );
			Assert.Equal( "@device:sw:muxer", loaded.uniqueMuxerIdentifier );
			Assert.Equal( PinCategory.Preview, loaded.uniqueVideoDeviceCaptureCategory );
			// Edit never touches the audio category, so it keeps its Capture default.
			Assert.Equal( PinCategory.Capture, loaded.uniqueAudioDeviceCaptureCategory );
			Assert.Equal( 44, loaded.countryCode );
			Assert.True( loaded.startRecordTwice );
			Assert.Equal( ChannelChangeOperation.Pause, loaded.channelChangeOperation );
			Assert.Equal( "I420", ( (Quality)loaded.qualityProfiles["Low"] ).colorSpace );
		}

		[Fact]
		public void CancelLeavesTheSettingsAsTheyWere()
		{
			SoftwareRecorderConfig config = Loaded( 31 );
			Edit( 31, "44", "buttonCancel" );
			Assert.Null( config.uniqueMuxerIdentifier );
			Assert.Equal( PinCategory.Capture, config.uniqueVideoDeviceCaptureCategory );
			Assert.Equal( 1, config.countryCode );
			Assert.False( config.startRecordTwice );
			Assert.Equal( ChannelChangeOperation.Stop, config.channelChangeOperation );
		}

		[Fact]
		public void LettersInANumberFieldLeaveThatSettingAsItWas()
		{
			SoftwareRecorderConfig config = Loaded( 32 );
			// With "abc" the country code keeps its default of 1, while OK still applies the other
			// fields, as the muxer check shows.
			Edit( 32, "abc", "buttonOK" );
			Assert.Equal( 1, config.countryCode );
			Assert.Equal( "@device:sw:muxer", config.uniqueMuxerIdentifier );
		}
	}
}
