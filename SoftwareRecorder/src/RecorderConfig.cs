using System;
using System.Collections;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using DShowNET;

namespace SoftwareRecorder
{
	/// <summary>
	/// The settings dialog of one capture source: a labelled input for each setting that
	/// RecorderHelper.Config saves. OK applies the edits to the settings object that Load
	/// registered; saving them is the caller's.
	/// </summary>
	public class RecorderConfig : System.Windows.Forms.Form
	{
		private SoftwareRecorderConfig config;
		/// <summary>
		/// Copies of the stored profiles, so that Cancel leaves those as they are.
		/// </summary>
		private Hashtable qualityProfiles=new Hashtable();
		private ArrayList inputs=new ArrayList();
		private ComboBox comboBoxQuality;
		private Button buttonQuality;
		private Button buttonOK;
		private Button buttonCancel;

		public RecorderConfig( int captureSourceOID )
		{
			config=SoftwareRecorderConfig.getConfigFromMemory( captureSourceOID );
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			int y=8;
			// One row for each field that Config.CopyNodeToObject fills, the oid aside; each input
			// is named after its field and holds it in Tag.
			foreach( FieldInfo field in typeof( SoftwareRecorderConfig ).GetFields( BindingFlags.NonPublic | BindingFlags.Instance ) )
			{
				if( field.IsNotSerialized || field.Name=="captureSourceOID" )
					continue;

				Label label=new Label();
				label.Location=new Point( 8, y+3 );
				label.Size=new Size( 224, 16 );
				label.Text=field.Name+":";
				Controls.Add( label );

				object value=field.GetValue( config );
				Control input;
				if( field.FieldType==typeof( bool ) )
				{
					CheckBox checkBox=new CheckBox();
					checkBox.Checked=(bool)value;
					input=checkBox;
				}
				else if( field.FieldType==typeof( int ) )
				{
					// Text that is no number is not taken: the input goes back to its last value.
					NumericUpDown upDown=new NumericUpDown();
					upDown.Minimum=int.MinValue;
					upDown.Maximum=int.MaxValue;
					upDown.Value=(int)value;
					input=upDown;
				}
				else if( field.FieldType==typeof( Guid ) )
				{
					ArrayList categories=new ArrayList();
					foreach( FieldInfo category in typeof( PinCategory ).GetFields() )
						categories.Add( category.Name );
					input=NewComboBox( categories, GuidHelper.GetGuidName( typeof( PinCategory ), (Guid)value ) );
				}
				else if( field.FieldType.IsEnum )
				{
					input=NewComboBox( Enum.GetNames( field.FieldType ), value.ToString() );
				}
				else if( field.FieldType==typeof( Hashtable ) )
				{
					foreach( DictionaryEntry entry in (Hashtable)value )
						qualityProfiles[entry.Key]=CopyQuality( (Quality)entry.Value );

					comboBoxQuality=NewComboBox( Enum.GetNames( typeof( ScheduledRecording_Quality ) ), ScheduledRecording_Quality.High.ToString() );
					input=comboBoxQuality;

					buttonQuality=new Button();
					buttonQuality.Location=new Point( 408, y );
					buttonQuality.Name="buttonQuality";
					buttonQuality.Text="Edit...";
					buttonQuality.Click+=new System.EventHandler( this.buttonQuality_Click );
					Controls.Add( buttonQuality );
				}
				else
				{
					input=new TextBox();
					input.Text=(string)value;
				}
				input.Location=new Point( 240, y );
				input.Size=new Size( input==comboBoxQuality ? 160 : 240, 20 );
				input.Name=field.Name;
				input.Tag=field;
				Controls.Add( input );
				inputs.Add( input );
				y+=24;
			}

			buttonOK=new Button();
			buttonOK.DialogResult=DialogResult.OK;
			buttonOK.Location=new Point( 320, y+8 );
			buttonOK.Name="buttonOK";
			buttonOK.Text="Ok";
			buttonOK.Click+=new System.EventHandler( this.buttonOK_Click );
			Controls.Add( buttonOK );

			buttonCancel=new Button();
			buttonCancel.DialogResult=DialogResult.Cancel;
			buttonCancel.Location=new Point( 408, y+8 );
			buttonCancel.Name="buttonCancel";
			buttonCancel.Text="Cancel";
			Controls.Add( buttonCancel );

			AcceptButton=buttonOK;
			CancelButton=buttonCancel;
			ClientSize=new Size( 488, y+40 );
			FormBorderStyle=FormBorderStyle.FixedDialog;
			Name="RecorderConfig";
			ShowInTaskbar=false;
			Text="Edit Capture Source Settings";
		}

		/// <summary>
		/// A list to choose from by name; a stored value with no name of its own (a GUID in
		/// braces, a number) is listed too, so that it is kept as it is.
		/// </summary>
		private static ComboBox NewComboBox( ICollection names, string selected )
		{
			ComboBox comboBox=new ComboBox();
			comboBox.DropDownStyle=ComboBoxStyle.DropDownList;
			foreach( string name in names )
				comboBox.Items.Add( name );
			if( !comboBox.Items.Contains( selected ) )
				comboBox.Items.Add( selected );
			comboBox.SelectedItem=selected;
			return comboBox;
		}

		private static Quality CopyQuality( Quality quality )
		{
			Quality copy=new Quality();
			copy.profileName=quality.profileName;
			copy.colorSpace=quality.colorSpace;
			copy.width=quality.width;
			copy.height=quality.height;
			return copy;
		}

		private void buttonOK_Click( object sender, System.EventArgs e )
		{
			foreach( Control input in inputs )
			{
				FieldInfo field=(FieldInfo)input.Tag;
				object value;
				if( field.FieldType==typeof( bool ) )
					value=( (CheckBox)input ).Checked;
				else if( field.FieldType==typeof( int ) )
					value=(int)( (NumericUpDown)input ).Value;
				else if( field.FieldType==typeof( Guid ) )
					value=GuidHelper.GetGuidValue( typeof( PinCategory ), input.Text );
				else if( field.FieldType.IsEnum )
					value=Enum.Parse( field.FieldType, input.Text );
				else if( field.FieldType==typeof( Hashtable ) )
					value=qualityProfiles;
				else
					value=input.Text;
				field.SetValue( config, value );
			}
		}

		private void buttonQuality_Click( object sender, System.EventArgs e )
		{
			string profileName=comboBoxQuality.Text;
			ArrayList mediaTypes;
			DsUtils.DsAMMediaType defaultMediaType;
			try
			{
				GetCaptureFormats( out mediaTypes, out defaultMediaType );
			}
			catch( Exception ex )
			{
				MessageBox.Show( this, "The formats of the video capture pin could not be read: "+ex.Message, Text );
				return;
			}

			QualityConfig qualityConfig=new QualityConfig( mediaTypes, defaultMediaType, (Quality)qualityProfiles[profileName] );
			if( qualityConfig.ShowDialog( this )==DialogResult.OK )
			{
				// No profile means the device's default settings.
				Quality quality=qualityConfig.GetQuality();
				if( quality==null )
					qualityProfiles.Remove( profileName );
				else
				{
					quality.profileName=profileName;
					qualityProfiles[profileName]=quality;
				}
			}
			qualityConfig.Dispose();
		}

		/// <summary>
		/// Binds the video device as SoftwareRecorder does and reads every format of the capture
		/// pin that the dialog names, with the pin's current format as the default.
		/// </summary>
		private void GetCaptureFormats( out ArrayList mediaTypes, out DsUtils.DsAMMediaType defaultMediaType )
		{
			IBaseFilter capVideoFilter=null;
			IPin pin=null;
			try
			{
				capVideoFilter=Marshal.BindToMoniker( Controls["uniqueVideoDeviceIdentifier"].Text ) as IBaseFilter;

				int hr=DsUtils.FindPin( capVideoFilter, PinDirection.Output, Controls["uniqueVideoDeviceCapture"].Text, out pin );
				if( hr<0 )
					Marshal.ThrowExceptionForHR( hr );
				IAMStreamConfig streamConfig=pin as IAMStreamConfig;

				hr=DsUtils.GetStreamCaps( streamConfig, out mediaTypes );
				if( hr<0 )
					Marshal.ThrowExceptionForHR( hr );
				hr=DsUtils.GetFormat( streamConfig, out defaultMediaType );
				if( hr<0 )
					Marshal.ThrowExceptionForHR( hr );
			}
			finally
			{
				if( pin!=null )
					Marshal.ReleaseComObject( pin );
				if( capVideoFilter!=null )
					Marshal.ReleaseComObject( capVideoFilter );
			}
		}
	}
}
