/*
 * Starts the RecorderTest window in-process on an STA thread and works it only through its
 * controls, found by name and clicked with PerformClick. It checks combo contents, labels, enabled
 * states, the settings file and console output. OpenAndCreate optionally creates a recorder for an
 * OID typed into the window. OnDialog arms a timer before a click that opens a modal dialog,
 * because that click does not return until the dialog closes.
 */
using System;
using System.Collections;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using SoftwareRecorder;
using Xunit;

namespace RecorderTests
{
	/// <summary>
	/// RecorderTest's buttons, with SoftwareRecorder.dll found in its folder as the program finds it.
	/// </summary>
	public class RecorderTestTests
	{
		public RecorderTestTests()
		{
			// RecorderTest loads the plug-ins of the folder it is started in.
			Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
			Assert.NotNull( Setup.InstallDir );
		}

		/// <summary>
		/// Controls[name] searches only direct children by name. A missing name gives null, and a
		/// control of another type throws InvalidCastException.
		/// </summary>
		internal static T Get<T>( Control parent, string name ) where T : Control
		{
			return (T)parent.Controls[name];
		}

		private static RecorderTest.RecorderTest OpenAndCreate( string captureSourceOID )
		{
			RecorderTest.RecorderTest window = new RecorderTest.RecorderTest();
			window.Show();
			// Passing null skips Create and leaves the window as it opened, which the listing test
			// relies on.
			if( captureSourceOID != null )
			{
				Get<TextBox>( window, "CaptureSourceOIDTextBox" ).Text = captureSourceOID;
				Get<Button>( window, "CreateButton" ).PerformClick();
			}
			return window;
		}

		/// <summary>
		/// Runs action on the next modal dialog, once it is open.
		/// </summary>
		private static void OnDialog( Action<Form> action )
		{
			// A Forms timer ticks on the UI thread's message loop, which keeps running while the
			// modal dialog's own loop is active, so the tick can reach the dialog.
			Timer timer = new Timer();
			timer.Interval = 50;
			timer.Tick += delegate
			{
				foreach( Form form in Application.OpenForms )
				{
					if( form.Modal )
					{
						// Disposing first stops the timer, so later ticks never act on a second
						// modal form, such as the next dialog opened by a following click.
						timer.Dispose();
						action( form );
						return;
					}
				}
			};
			timer.Start();
		}

		[Fact]
		public void WindowListsBothRecordersAndTheQualities()
		{
			Setup.OnUiThread( () =>
			{
				RecorderTest.RecorderTest window = OpenAndCreate( null );
				ComboBox recorders = Get<ComboBox>( window, "RecorderComboBox" );
				ArrayList names = new ArrayList();
				foreach( object recorder in recorders.Items )
					names.Add( recorder.ToString() );
				// Sorting makes the check independent of the order in which the combo lists the
				// plug-ins.
				names.Sort();
				Assert.Equal( new object[] { "WDM Recording Plugin", "WDM Recording Plugin (broken plugin loading pass-through)" }, names.ToArray() );

				ComboBox qualities = Get<ComboBox>( window, "QualityComboBox" );
				Assert.Equal( new object[] { "0:High", "1:Medium", "2:Low", "3:Custom 1", "4:Custom 2", "5:LiveTV" }, new ArrayList( qualities.Items ).ToArray() );
				// The Medium profile is the one selected when the window opens.
				Assert.Equal( "1:Medium", qualities.Text );
				window.Close();
			} );
		}

		[Fact]
		public void CreateLoadsTheSavedSourceAndDisposePutsTheButtonsBack()
		{
			Setup.OnUiThread( () =>
			{
				RecorderTest.RecorderTest window = OpenAndCreate( "7" );
				Assert.Equal( "SoftwareRecorder:7", Get<Label>( window, "UniqueDeviceIdentifierLabel" ).Text );
				// "saved device" comes only from source 7 in Setup's settings file, so this shows
				// Create loaded the saved source.
				Assert.Equal( "saved device", SoftwareRecorderConfig.getConfigFromMemory( 7 ).uniqueVideoDeviceIdentifier );
				Assert.False( Get<Button>( window, "CreateButton" ).Enabled );
				Assert.True( Get<Button>( window, "ConfigButton" ).Enabled );

				Get<Button>( window, "DisposeButton" ).PerformClick();
				Assert.True( Get<Button>( window, "CreateButton" ).Enabled );
				Assert.True( Get<TextBox>( window, "CaptureSourceOIDTextBox" ).Enabled );
				Assert.False( Get<Button>( window, "DisposeButton" ).Enabled );
				Assert.False( Get<Button>( window, "ConfigButton" ).Enabled );
				Assert.False( Get<Button>( window, "RecordButton" ).Enabled );
				window.Close();
			} );
		}

		[Fact]
		public void CanRecordFMSaysFalseAndRecordFMIsNotImplemented()
		{
			Setup.OnUiThread( () =>
			{
				RecorderTest.RecorderTest window = OpenAndCreate( "9" );
				Get<Button>( window, "CanRecordFMButton" ).PerformClick();
				Assert.Equal( "False", Get<Label>( window, "CanRecordFMLabel" ).Text );
				// PerformClick runs the handler synchronously, so its exception reaches
				// Assert.Throws directly.
				Assert.Throws<NotImplementedException>( () => Get<Button>( window, "RecordRadioButton" ).PerformClick() );
				window.Close();
			} );
		}

		[Fact]
		public void ConfigOkSavesTheSettingsFileAndConfigShowsThemAgain()
		{
			// Written inside the dialog callback on the UI thread and read only after OnUiThread's
			// Join.
			string shown = null;
			Setup.OnUiThread( () =>
			{
				RecorderTest.RecorderTest window = OpenAndCreate( "8" );
				// Armed before the click because the ConfigButton click blocks until the dialog
				// closes.
				OnDialog( dialog =>
				{
					Get<TextBox>( dialog, "crossbarRoutings" ).Text = "0-1;2-0";
					Get<Button>( dialog, "buttonOK" ).PerformClick();
				} );
				Get<Button>( window, "ConfigButton" ).PerformClick();

				OnDialog( dialog =>
				{
					shown = Get<TextBox>( dialog, "crossbarRoutings" ).Text;
					Get<Button>( dialog, "buttonCancel" ).PerformClick();
				} );
				Get<Button>( window, "ConfigButton" ).PerformClick();
				window.Close();
			} );
			Assert.Equal( "0-1;2-0", shown );
			XmlDocument doc = new XmlDocument();
			// No Save call is made here, so OK in the dialog must have written the file itself.
			doc.Load( Setup.ConfigFile );
			Assert.Equal( "0-1;2-0", doc.SelectSingleNode( "settings/captureSources/captureSource[@oid='8']/crossbarRoutings" ).InnerText );
		}

		[Fact]
		public void ClosingAfterCreateStopsTheRecorder()
		{
			StringWriter log = new StringWriter();
			TextWriter console = Console.Out;
			// Console output is captured to find the "exit stopRecording" trace; the finally block
			// restores the console even if the body throws.
			Console.SetOut( log );
			try
			{
				Setup.OnUiThread( () => OpenAndCreate( "10" ).Close() );
			}
			finally
			{
				Console.SetOut( console );
			}
			Assert.Contains( "exit stopRecording", log.ToString() );
		}
	}
}
