/*
 * A Windows Forms harness for trying out recorder plugins by hand. On load it adds an optional
 * config.exe assembly, scans DLLs in the working folder and its Plugins folder for
 * IRecordingSourceConfiguration types, and fills the recorder and quality lists. Create builds a
 * configuration and its recording source from the chosen type and a numeric capture source id, and
 * keeps both in two fields that the later handlers use. Buttons are switched on and off in groups
 * to keep the order of calls: Create first, then Record, Record FM or Preview, then Re-Tune,
 * Change, Get or Stop, and Dispose only once the source is stopped. While a session runs, a
 * one-second timer polls the recording status and the output file size.
 */
using System;
using System.Data;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using GBPVR.Public;

namespace RecorderTest
{
	public class RecorderTest : System.Windows.Forms.Form
	{
		private System.ComponentModel.Container components;
		private System.Windows.Forms.ComboBox RecorderComboBox;
		private System.Windows.Forms.Button CreateButton;
		private System.Windows.Forms.Button DisposeButton;
		private System.Windows.Forms.Button CanRecordFMButton;
		private System.Windows.Forms.Button RecordButton;
		private System.Windows.Forms.Button RecordRadioButton;
		private System.Windows.Forms.Label CanRecordFMLabel;
		private System.Windows.Forms.Label UniqueDeviceIdentifierLabel;
		private System.Windows.Forms.Button ConfigButton;
		private System.Windows.Forms.Button StopRecordingButton;
		private System.Windows.Forms.TextBox ChannelTextBox;
		private System.Windows.Forms.Label ChannelLabel;
		private System.Windows.Forms.Label FileNameLabel;
		private System.Windows.Forms.Button ChangeFileNameButton;
		private System.Windows.Forms.TextBox FileNameTextBox;
		private System.Windows.Forms.Label RecordingStatusLabel;
		private System.Windows.Forms.Timer RecordingStatusTimer;
		private System.Windows.Forms.Button GetFileNameButton;
		private System.Windows.Forms.Button AssemblyListButton;
		private System.Windows.Forms.Label FileSizeLabel;
		private System.Windows.Forms.Button PreviewButton;
		private System.Windows.Forms.TextBox CaptureSourceOIDTextBox;
		private System.Windows.Forms.Button ReTuneButton;
		private System.Windows.Forms.Button PlayFileButton;
		private System.Windows.Forms.Button PokeButton;
		private System.Windows.Forms.ComboBox QualityComboBox;
		private System.Windows.Forms.Label QualityLabel;
		private System.Windows.Forms.Label ConfigFormLabel;
		/// <summary>
		/// Null until Create runs and set back to null by Dispose; the Closing and timer handlers
		/// check for null before use.
		/// </summary>
		private IRecordingSource recordingSource;
		private IRecordingSourceConfiguration recordingSourceConfig;
		/// <summary>
		/// Pairs a plugin's display name with its type; ToString supplies the text the recorder
		/// combo box shows.
		/// </summary>
		private struct Recorder
		{
			public string name;
			public Type type;
			public override string ToString()
			{
				return name;
			}
		}

		/// <summary>
		/// Extra assemblies searched for a plugin's configuration form when the plugin's own
		/// assembly lacks it; the Contains check keeps each assembly listed only once.
		/// </summary>
		private ArrayList configAssemblies = new ArrayList ();
		private ArrayList recorders = new ArrayList ();
		/// <summary>
		/// Maps the quality combo text to the integer passed to startRecording, for example
		/// "1:Medium" to 1.
		/// </summary>
		private Hashtable qualities = new Hashtable ();

		public RecorderTest()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if ( components != null ) 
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
			components = new System.ComponentModel.Container ();
			this.RecorderComboBox = new System.Windows.Forms.ComboBox ();
			this.CreateButton = new System.Windows.Forms.Button ();
			this.DisposeButton = new System.Windows.Forms.Button ();
			this.CanRecordFMButton = new System.Windows.Forms.Button ();
			this.RecordButton = new System.Windows.Forms.Button ();
			this.FileNameTextBox = new System.Windows.Forms.TextBox ();
			this.RecordRadioButton = new System.Windows.Forms.Button ();
			this.UniqueDeviceIdentifierLabel = new System.Windows.Forms.Label ();
			this.CanRecordFMLabel = new System.Windows.Forms.Label ();
			this.ConfigButton = new System.Windows.Forms.Button ();
			this.ConfigFormLabel = new System.Windows.Forms.Label ();
			this.StopRecordingButton = new System.Windows.Forms.Button ();
			this.ChannelTextBox = new System.Windows.Forms.TextBox ();
			this.ChannelLabel = new System.Windows.Forms.Label ();
			this.FileNameLabel = new System.Windows.Forms.Label ();
			this.ChangeFileNameButton = new System.Windows.Forms.Button ();
			this.RecordingStatusLabel = new System.Windows.Forms.Label ();
			this.RecordingStatusTimer = new System.Windows.Forms.Timer (this.components);
			this.GetFileNameButton = new System.Windows.Forms.Button ();
			this.AssemblyListButton = new System.Windows.Forms.Button();
			this.FileSizeLabel = new System.Windows.Forms.Label ();
			this.PreviewButton = new System.Windows.Forms.Button();
			this.CaptureSourceOIDTextBox = new System.Windows.Forms.TextBox ();
			this.ReTuneButton = new System.Windows.Forms.Button();
			this.PlayFileButton = new System.Windows.Forms.Button();
			this.PokeButton = new System.Windows.Forms.Button();
			this.QualityComboBox = new System.Windows.Forms.ComboBox();
			this.QualityLabel = new System.Windows.Forms.Label ();
			this.SuspendLayout ();
			// 
			// RecorderComboBox
			// 
			this.RecorderComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.RecorderComboBox.Location = new System.Drawing.Point (8, 8);
			this.RecorderComboBox.Name = "RecorderComboBox";
			this.RecorderComboBox.Size = new System.Drawing.Size (392, 21);
			this.RecorderComboBox.TabIndex = 0;
			// 
			// CreateButton
			// 
			this.CreateButton.Location = new System.Drawing.Point (8, 40);
			this.CreateButton.Name = "CreateButton";
			this.CreateButton.Size = new System.Drawing.Size (144, 23);
			this.CreateButton.TabIndex = 1;
			this.CreateButton.Text = "Create";
			this.CreateButton.Click += new System.EventHandler (this.CreateButton_Click);
			// 
			// DisposeButton
			// 
			this.DisposeButton.Enabled = false;
			this.DisposeButton.Location = new System.Drawing.Point (200, 40);
			this.DisposeButton.Name = "DisposeButton";
			this.DisposeButton.Size = new System.Drawing.Size (144, 23);
			this.DisposeButton.TabIndex = 2;
			this.DisposeButton.Text = "Dispose";
			this.DisposeButton.Click += new System.EventHandler (this.DisposeButton_Click);
			// 
			// CanRecordFMButton
			// 
			this.CanRecordFMButton.Enabled = false;
			this.CanRecordFMButton.Location = new System.Drawing.Point (8, 72);
			this.CanRecordFMButton.Name = "CanRecordFMButton";
			this.CanRecordFMButton.Size = new System.Drawing.Size (144, 23);
			this.CanRecordFMButton.TabIndex = 3;
			this.CanRecordFMButton.Text = "CanRecordFM";
			this.CanRecordFMButton.Click += new System.EventHandler (this.CanRecordFMButton_Click);
			// 
			// RecordButton
			// 
			this.RecordButton.Enabled = false;
			this.RecordButton.Location = new System.Drawing.Point (8, 200);
			this.RecordButton.Name = "RecordButton";
			this.RecordButton.TabIndex = 4;
			this.RecordButton.Text = "Record TV";
			this.RecordButton.Click += new System.EventHandler (this.RecordButton_Click);
			// 
			// FileNameTextBox
			// 
			this.FileNameTextBox.Location = new System.Drawing.Point (64, 136);
			this.FileNameTextBox.Name = "FileNameTextBox";
			this.FileNameTextBox.Size = new System.Drawing.Size (200, 20);
			this.FileNameTextBox.TabIndex = 5;
			this.FileNameTextBox.Text = "Recordings\\RecorderTest.mpg";
			// 
			// RecordRadioButton
			// 
			this.RecordRadioButton.Enabled = false;
			this.RecordRadioButton.Location = new System.Drawing.Point (96, 200);
			this.RecordRadioButton.Name = "RecordRadioButton";
			this.RecordRadioButton.TabIndex = 4;
			this.RecordRadioButton.Text = "Record FM";
			this.RecordRadioButton.Click += new System.EventHandler (this.RecordRadioButton_Click);
			// 
			// UniqueDeviceIdentifierLabel
			// 
			this.UniqueDeviceIdentifierLabel.AutoSize = true;
			this.UniqueDeviceIdentifierLabel.Location = new System.Drawing.Point (352, 40);
			this.UniqueDeviceIdentifierLabel.Name = "UniqueDeviceIdentifierLabel";
			this.UniqueDeviceIdentifierLabel.Size = new System.Drawing.Size (152, 16);
			this.UniqueDeviceIdentifierLabel.TabIndex = 6;
			this.UniqueDeviceIdentifierLabel.Text = "[UniqueDeviceIdentifierLabel]";
			// 
			// CanRecordFMLabel
			// 
			this.CanRecordFMLabel.AutoSize = true;
			this.CanRecordFMLabel.Location = new System.Drawing.Point (160, 72);
			this.CanRecordFMLabel.Name = "CanRecordFMLabel";
			this.CanRecordFMLabel.Size = new System.Drawing.Size (112, 16);
			this.CanRecordFMLabel.TabIndex = 7;
			this.CanRecordFMLabel.Text = "[CanRecordFMLabel]";
			// 
			// ConfigButton
			// 
			this.ConfigButton.Enabled = false;
			this.ConfigButton.Location = new System.Drawing.Point (8, 104);
			this.ConfigButton.Name = "ConfigButton";
			this.ConfigButton.Size = new System.Drawing.Size (144, 23);
			this.ConfigButton.TabIndex = 3;
			this.ConfigButton.Text = "Config";
			this.ConfigButton.Click += new System.EventHandler (this.ConfigButton_Click);
			// 
			// ConfigFormLabel
			// 
			this.ConfigFormLabel.AutoSize = true;
			this.ConfigFormLabel.Location = new System.Drawing.Point (160, 104);
			this.ConfigFormLabel.Name = "ConfigFormLabel";
			this.ConfigFormLabel.Size = new System.Drawing.Size (97, 16);
			this.ConfigFormLabel.TabIndex = 7;
			this.ConfigFormLabel.Text = "[ConfigFormLabel]";
			// 
			// StopRecordingButton
			// 
			this.StopRecordingButton.Enabled = false;
			this.StopRecordingButton.Location = new System.Drawing.Point (8, 232);
			this.StopRecordingButton.Name = "StopRecordingButton";
			this.StopRecordingButton.Size = new System.Drawing.Size (160, 23);
			this.StopRecordingButton.TabIndex = 4;
			this.StopRecordingButton.Text = "Stop Recording";
			this.StopRecordingButton.Click += new System.EventHandler (this.StopRecordingButton_Click);
			// 
			// ChannelTextBox
			// 
			this.ChannelTextBox.Location = new System.Drawing.Point (72, 168);
			this.ChannelTextBox.Name = "ChannelTextBox";
			this.ChannelTextBox.TabIndex = 9;
			this.ChannelTextBox.Text = "8";
			// 
			// ChannelLabel
			// 
			this.ChannelLabel.Location = new System.Drawing.Point (8, 168);
			this.ChannelLabel.Name = "ChannelLabel";
			this.ChannelLabel.Size = new System.Drawing.Size (56, 23);
			this.ChannelLabel.TabIndex = 10;
			this.ChannelLabel.Text = "Channel";
			// 
			// FileNameLabel
			// 
			this.FileNameLabel.Location = new System.Drawing.Point (8, 136);
			this.FileNameLabel.Name = "FileNameLabel";
			this.FileNameLabel.TabIndex = 10;
			this.FileNameLabel.Text = "FileName";
			// 
			// ChangeFileNameButton
			// 
			this.ChangeFileNameButton.Enabled = false;
			this.ChangeFileNameButton.Location = new System.Drawing.Point (272, 136);
			this.ChangeFileNameButton.Name = "ChangeFileNameButton";
			this.ChangeFileNameButton.TabIndex = 4;
			this.ChangeFileNameButton.Text = "Change";
			this.ChangeFileNameButton.Click += new System.EventHandler (this.ChangeFileNameButton_Click);
			// 
			// RecordingStatusLabel
			// 
			this.RecordingStatusLabel.Location = new System.Drawing.Point (280, 232);
			this.RecordingStatusLabel.Name = "RecordingStatusLabel";
			this.RecordingStatusLabel.Size = new System.Drawing.Size (216, 16);
			this.RecordingStatusLabel.TabIndex = 7;
			this.RecordingStatusLabel.Text = "[RecordingStatusLabel]";
			this.RecordingStatusLabel.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// RecordingStatusTimer
			// 
			this.RecordingStatusTimer.Interval = 1000;
			this.RecordingStatusTimer.Tick += new System.EventHandler (this.RecordingStatusTimer_Tick);
			// 
			// GetFileNameButton
			// 
			this.GetFileNameButton.Enabled = false;
			this.GetFileNameButton.Location = new System.Drawing.Point (352, 136);
			this.GetFileNameButton.Name = "GetFileNameButton";
			this.GetFileNameButton.TabIndex = 4;
			this.GetFileNameButton.Text = "Get";
			this.GetFileNameButton.Click += new System.EventHandler (this.GetFileNameButton_Click);
			// 
			// AssemblyListButton
			// 
			this.AssemblyListButton.Location = new System.Drawing.Point (432, 8);
			this.AssemblyListButton.Name = "AssemblyListButton";
			this.AssemblyListButton.TabIndex = 11;
			this.AssemblyListButton.Text = "Assemblies";
			this.AssemblyListButton.Click += new System.EventHandler (this.AssemblyListButton_Click);
			// 
			// FileSizeLabel
			// 
			this.FileSizeLabel.Location = new System.Drawing.Point (384, 200);
			this.FileSizeLabel.Name = "FileSizeLabel";
			this.FileSizeLabel.Size = new System.Drawing.Size (112, 16);
			this.FileSizeLabel.TabIndex = 7;
			this.FileSizeLabel.Text = "[FileSize]";
			this.FileSizeLabel.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// PreviewButton
			// 
			this.PreviewButton.Enabled = false;
			this.PreviewButton.Location = new System.Drawing.Point (184, 200);
			this.PreviewButton.Name = "PreviewButton";
			this.PreviewButton.TabIndex = 4;
			this.PreviewButton.Text = "Preview TV";
			this.PreviewButton.Click += new System.EventHandler (this.PreviewButton_Click);
			// 
			// CaptureSourceOIDTextBox
			// 
			this.CaptureSourceOIDTextBox.Location = new System.Drawing.Point (160, 40);
			this.CaptureSourceOIDTextBox.Name = "CaptureSourceOIDTextBox";
			this.CaptureSourceOIDTextBox.Size = new System.Drawing.Size (32, 20);
			this.CaptureSourceOIDTextBox.TabIndex = 9;
			this.CaptureSourceOIDTextBox.Text = "1";
			// 
			// ReTuneButton
			// 
			this.ReTuneButton.Enabled = false;
			this.ReTuneButton.Location = new System.Drawing.Point (184, 168);
			this.ReTuneButton.Name = "ReTuneButton";
			this.ReTuneButton.TabIndex = 4;
			this.ReTuneButton.Text = "Re-Tune";
			this.ReTuneButton.Click += new System.EventHandler (this.ReTuneButton_Click);
			// 
			// PlayFileButton
			// 
			this.PlayFileButton.Location = new System.Drawing.Point (432, 136);
			this.PlayFileButton.Name = "PlayFileButton";
			this.PlayFileButton.TabIndex = 4;
			this.PlayFileButton.Text = "Play";
			this.PlayFileButton.Click += new System.EventHandler (this.PlayFileButton_Click);
			// 
			// PokeButton
			// 
			this.PokeButton.Location = new System.Drawing.Point (184, 232);
			this.PokeButton.Name = "PokeButton";
			this.PokeButton.TabIndex = 4;
			this.PokeButton.Text = "Poke";
			this.PokeButton.Click += new System.EventHandler (this.PokeButton_Click);
			// 
			// QualityComboBox
			// 
			this.QualityComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.QualityComboBox.Location = new System.Drawing.Point (352, 168);
			this.QualityComboBox.Name = "QualityComboBox";
			this.QualityComboBox.Size = new System.Drawing.Size (152, 21);
			this.QualityComboBox.Sorted = true;
			this.QualityComboBox.TabIndex = 12;
			// 
			// QualityLabel
			// 
			this.QualityLabel.Location = new System.Drawing.Point (272, 168);
			this.QualityLabel.Name = "QualityLabel";
			this.QualityLabel.Size = new System.Drawing.Size (56, 23);
			this.QualityLabel.TabIndex = 10;
			this.QualityLabel.Text = "Quality";
			// 
			// RecorderTest
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size (5, 13);
			this.ClientSize = new System.Drawing.Size (512, 262);
			this.Controls.Add (this.QualityComboBox);
			this.Controls.Add (this.AssemblyListButton);
			this.Controls.Add (this.ChannelTextBox);
			this.Controls.Add (this.CanRecordFMLabel);
			this.Controls.Add (this.UniqueDeviceIdentifierLabel);
			this.Controls.Add (this.FileNameTextBox);
			this.Controls.Add (this.ConfigFormLabel);
			this.Controls.Add (this.RecordingStatusLabel);
			this.Controls.Add (this.CaptureSourceOIDTextBox);
			this.Controls.Add (this.ChannelLabel);
			this.Controls.Add (this.RecordButton);
			this.Controls.Add (this.CanRecordFMButton);
			this.Controls.Add (this.DisposeButton);
			this.Controls.Add (this.CreateButton);
			this.Controls.Add (this.RecorderComboBox);
			this.Controls.Add (this.RecordRadioButton);
			this.Controls.Add (this.ConfigButton);
			this.Controls.Add (this.StopRecordingButton);
			this.Controls.Add (this.FileNameLabel);
			this.Controls.Add (this.ChangeFileNameButton);
			this.Controls.Add (this.GetFileNameButton);
			this.Controls.Add (this.FileSizeLabel);
			this.Controls.Add (this.PreviewButton);
			this.Controls.Add (this.ReTuneButton);
			this.Controls.Add (this.PlayFileButton);
			this.Controls.Add (this.PokeButton);
			this.Controls.Add (this.QualityLabel);
			this.Name = "RecorderTest";
			this.Text = "Recorder Plugin Test";
			this.Closing += new System.ComponentModel.CancelEventHandler (this.RecorderTest_Closing);
			this.Load += new System.EventHandler (this.RecorderTest_Load);
			this.ResumeLayout (false);
		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main()
		{
			Application.Run(new RecorderTest());
		}

		private void RecorderTest_Load(object sender, System.EventArgs e)
		{
			// Resolved against the current directory; if the file is absent nothing is added and
			// no error is raised.
			AddConfigAssembly ("config.exe");

			LoadRecorders ();

			// Bound only after the scan has filled the list, because an ArrayList gives the combo
			// box no change notice for items added later.
			RecorderComboBox.DataSource = recorders;

			qualities ["0:High"] = 0;
			qualities ["1:Medium"] = 1;
			qualities ["2:Low"] = 2;
			qualities ["3:Custom 1"] = 3;
			qualities ["4:Custom 2"] = 4;
			qualities ["5:LiveTV"] = 5;

			// Hashtable order is unspecified, but the quality combo box is sorted, so the digit
			// prefixes put the items in order 0 to 5.
			foreach (DictionaryEntry quality in qualities)
				QualityComboBox.Items.Add (quality.Key);

			// The text matches an existing item, so the drop-down list selects "1:Medium" at
			// start.
			QualityComboBox.Text = "1:Medium";
		}

		private void RecorderTest_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// The timer is stopped first so no tick queries the source while a running recording
			// is being stopped on close.
			RecordingStatusTimer.Enabled = false;

			if (recordingSource != null &&
				recordingSource.getRecordingStatus () != IRecordingSource.RecordingStatus.NotRecording)
				recordingSource.stopRecording ();
		}

		private void AddConfigAssembly (string FileName)
		{
			// Assembly.LoadFile needs an absolute path, so the name is made full first.
			string FullPath = Path.GetFullPath (FileName);
			if (File.Exists (FullPath))
			{
				Assembly assembly = Assembly.LoadFile (FullPath);
				if (!configAssemblies.Contains (assembly))
					configAssemblies.Add (assembly);
			}
		}

		/// <summary>
		/// DLLs in the working directory are scanned before those in Plugins, so their recorders
		/// appear first in the list.
		/// </summary>
		private void LoadRecorders ()
		{
			string[] FileList = Directory.GetFiles (".", "*.dll");
			string FileName;

			for (int i = 0; i < FileList.Length; i++)
			{
				FileName = FileList [i];
				LoadRecorders (Path.GetFullPath(FileName));
			}

			if (Directory.Exists ("Plugins"))
			{
				FileList = Directory.GetFiles ("Plugins", "*.dll");

				for (int i = 0; i < FileList.Length; i++)
				{
					FileName = FileList [i];
					LoadRecorders (Path.GetFullPath(FileName));
				}
			}
		}

		private void LoadRecorders (String FileName)
		{
			// Files that are not .NET assemblies or cannot load their types are skipped through
			// the outer catch, and the scan moves on to the next file.
			try
			{
				Assembly assembly = Assembly.LoadFile (FileName);
				Type[] types = assembly.GetExportedTypes ();
				
				for (int i = 0; i < types.Length; i++)
				{
					Type type = types [i];
					// The interface itself is excluded; any abstract type that passes this test
					// fails in CreateInstance and is skipped by the inner catch.
					if (type != typeof (IRecordingSourceConfiguration) &&
						typeof (IRecordingSourceConfiguration).IsAssignableFrom(type)) 
					{
						try
						{
							Recorder recorder = new Recorder ();

							// A throwaway instance is created only to read the display name;
							// CreateButton creates a fresh one from the stored type. A type that
							// can't be created is skipped, and the later ones are still listed.
							IRecordingSourceConfiguration rsconfig = Activator.CreateInstance (type) as IRecordingSourceConfiguration;
							recorder.name = rsconfig.getName ();
							recorder.type = type;
							recorders.Add (recorder);
						}
						catch {}
					}
				}
			}
			catch {}
		}

		private void CreateButton_Click(object sender, System.EventArgs e)
		{
			// Assumes the combo box holds at least one recorder; an empty list gives a null
			// selection here.
			Type type = ((Recorder)RecorderComboBox.SelectedItem).type;
			recordingSourceConfig = Activator.CreateInstance (type) as IRecordingSourceConfiguration;
			// Load must run before getRecordingSource; a non-numeric id makes Int32.Parse throw
			// before any button state changes.
			recordingSourceConfig.Load (Int32.Parse (CaptureSourceOIDTextBox.Text));
			recordingSource = recordingSourceConfig.getRecordingSource ();
			UniqueDeviceIdentifierLabel.Text = recordingSource.getUniqueDeviceIdentifier ();

			// Selection controls are locked so the type and id cannot change while an instance
			// exists.
			RecorderComboBox.Enabled = false;
			CaptureSourceOIDTextBox.Enabled = false;
			CreateButton.Enabled = false;
			DisposeButton.Enabled = true;
			CanRecordFMButton.Enabled = true;
			ConfigButton.Enabled = true;
			RecordButton.Enabled = true;
			RecordRadioButton.Enabled = true;
			PreviewButton.Enabled = true;
		}

		private void DisposeButton_Click(object sender, System.EventArgs e)
		{
			// The source is released only by dropping both references; GC.Collect asks for an
			// immediate collection so these objects become collectable at once.
			recordingSource = null;
			recordingSourceConfig = null;
			GC.Collect ();

			RecorderComboBox.Enabled = true;
			CaptureSourceOIDTextBox.Enabled = true;
			CreateButton.Enabled = true;
			DisposeButton.Enabled = false;
			ConfigFormLabel.Text = String.Empty;
			CanRecordFMButton.Enabled = false;
			CanRecordFMLabel.Text = String.Empty;
			RecordingStatusLabel.Text = String.Empty;
			ConfigButton.Enabled = false;
			RecordButton.Enabled = false;
			RecordRadioButton.Enabled = false;
			PreviewButton.Enabled = false;
			RecorderComboBox.Select ();
		}

		private void CanRecordFMButton_Click(object sender, System.EventArgs e)
		{
			CanRecordFMLabel.Text = recordingSource.canRecordFMRadio ().ToString ();
		}

		private void ConfigButton_Click(object sender, System.EventArgs e)
		{
			// A null or empty class name skips the lookup and ends in the "could not be found"
			// message below.
			string ConfigClassName = recordingSourceConfig.getConfigurationFormClassName ();
			Type configurationFormType = null;
			if (ConfigClassName != null && ConfigClassName.Length > 0)
			{
				// first try the recording source config assembly
				configurationFormType = recordingSourceConfig.GetType ().Assembly.GetType (ConfigClassName);

				// if not found, then try the rest of loaded config assemblies
				if (configurationFormType == null)
				{
					foreach (Assembly assembly in configAssemblies)
					{
						configurationFormType = assembly.GetType (ConfigClassName);
						if (configurationFormType != null) break;
					}
				}
			}

			if (configurationFormType != null)
			{
				ConfigFormLabel.Text = recordingSourceConfig.getConfigurationFormClassName () + 
									   " found in " + configurationFormType.Assembly.Location;

				// The form is built one of two ways: first through a constructor taking only the
				// capture source id; if that throws, the exception is swallowed and ConfigForm
				// stays null, which selects the reflection path below.
				Form ConfigForm = null;
				object[] pParms = new Object[1];
				pParms [0] = Int32.Parse(CaptureSourceOIDTextBox.Text);
				try 
				{
					ConfigForm = Activator.CreateInstance (configurationFormType, pParms) as Form;
				}
				catch {};
				if (ConfigForm != null)
				{
					try
					{
						// Settings are saved only when the dialog returns OK; any other result
						// leaves them unsaved.
						if (ConfigForm.ShowDialog () == DialogResult.OK)
						{
							recordingSourceConfig.Save (null, Int32.Parse(CaptureSourceOIDTextBox.Text));
						}
					}
					catch (Exception ex)
					{
						MessageBox.Show (ex.ToString ());
					}
				}
				else
				{
					try
					{
						// Uses the first public constructor and takes its second parameter's type
						// as a helper. For a constructor (string, Helper), the helper is built
						// with { null, recordingSourceConfig, null, null } and the form with
						// ("RecorderTest", helper).
						ConstructorInfo configFormCtor = configurationFormType.GetConstructors ()[0];
						ParameterInfo [] configFormCtorParams = configFormCtor.GetParameters();
						Type dbHelperType = configFormCtorParams [1].ParameterType;
						pParms = new Object[4];
						pParms [1] = recordingSourceConfig;
						Object dbHelper = dbHelperType.GetConstructors ()[0].Invoke (pParms);
						
						pParms = new Object[2];
						pParms [0] = "RecorderTest";
						pParms [1] = dbHelper;

						ConfigForm = (Form) configFormCtor.Invoke (pParms);
						
						if (ConfigForm.ShowDialog () == DialogResult.OK)
						{
							recordingSourceConfig.Save (null, Int32.Parse (CaptureSourceOIDTextBox.Text));
						}
					}
					catch (Exception ex)
					{
						MessageBox.Show (ex.ToString ());
					}
				}
				// A form shown with ShowDialog is not disposed when it closes, so it is disposed
				// here whichever path built it.
				if (ConfigForm != null)
					ConfigForm.Dispose ();
			}
			else
			{
				ConfigFormLabel.Text = recordingSourceConfig.getName () + " could not be found";
			}
		}

		private void RecordButton_Click(object sender, System.EventArgs e)
		{
			// The channel box must hold an integer; the second ChannelTuning argument is passed as
			// null.
			GBPVR.Public.ChannelTuning ct = new GBPVR.Public.ChannelTuning (Int32.Parse(ChannelTextBox.Text), null);

			// The quality key is the combo text, so the selected item "1:Medium" sends 1; the
			// remaining literal arguments are passed as they stand.
			recordingSource.startRecording
							(
								recordingSourceConfig,
								(int)qualities[QualityComboBox.Text],
								FileNameTextBox.Text,
								ct,
								1,
								true
							);

			// The source is now active, so Dispose and the start buttons are disabled until Stop
			// is pressed.
			RecordingStatusTimer.Enabled = true;
			DisposeButton.Enabled = false;
			RecordButton.Enabled = false;
			RecordRadioButton.Enabled = false;
			PreviewButton.Enabled = false;
			ReTuneButton.Enabled = true;
			StopRecordingButton.Enabled = true;
			ChangeFileNameButton.Enabled = true;
			GetFileNameButton.Enabled = true;
		}

		private void RecordRadioButton_Click(object sender, System.EventArgs e)
		{
			// The channel box value is parsed and passed as the integer argument for FM recording.
			recordingSource.startFMRecording (FileNameTextBox.Text, Int32.Parse(ChannelTextBox.Text));

			RecordingStatusTimer.Enabled = true;
			DisposeButton.Enabled = false;
			RecordButton.Enabled = false;
			RecordRadioButton.Enabled = false;
			PreviewButton.Enabled = false;
			ReTuneButton.Enabled = true;
			StopRecordingButton.Enabled = true;
			ChangeFileNameButton.Enabled = true;
			GetFileNameButton.Enabled = true;
		}

		private void PreviewButton_Click(object sender, System.EventArgs e)
		{
			int hr;
			GBPVR.Public.ChannelTuning previewTuning = new GBPVR.Public.ChannelTuning (Int32.Parse(ChannelTextBox.Text), null);
			PreviewGraph previewGraph = recordingSource.getPreviewGraph (previewTuning);
			// A zero pointer means no preview graph; in that case only the button state below
			// changes.
			if (previewGraph.graphBuilder != IntPtr.Zero)
			{
				// The wrapper holds its own COM reference, separate from the raw pointer, so both
				// are released at the end.
				DShowNET.IGraphBuilder graphBuilder = (DShowNET.IGraphBuilder) Marshal.GetObjectForIUnknown (previewGraph.graphBuilder);
				DShowNET.IBaseFilter filter = null;

				// Each HRESULT is checked; a negative value is a failure and becomes an exception,
				// which leaves the buttons unchanged.
				hr = graphBuilder.FindFilterByName (previewGraph.sourcePreviewVideoFilterName, out filter);
				if (hr < 0) Marshal.ThrowExceptionForHR (hr);

				DShowNET.IPin pin = null;
				hr = DShowNET.DsUtils.FindPin (filter, DShowNET.PinDirection.Output, previewGraph.sourcePreviewVideoPinName, out pin);
				if (hr < 0) Marshal.ThrowExceptionForHR (hr);

				// The graph keeps its own reference to the filter; only the pin is used from here.
				hr = Marshal.ReleaseComObject (filter);
				if (hr < 0) Marshal.ThrowExceptionForHR (hr);
				
				// Render builds the downstream chain from the video output pin to a renderer.
				hr = graphBuilder.Render (pin);
				if (hr < 0) Marshal.ThrowExceptionForHR (hr);

				DShowNET.IPin audioPin = null;
				// Audio is optional; a null or empty filter name gives a video-only preview.
				if (previewGraph.sourceAudioFilterName != null && previewGraph.sourceAudioFilterName.Length > 0)
				{
					DShowNET.IBaseFilter audioFilter = null;
					hr = graphBuilder.FindFilterByName (previewGraph.sourceAudioFilterName, out audioFilter);
					if (hr < 0) Marshal.ThrowExceptionForHR (hr);

					hr = DShowNET.DsUtils.FindPin (audioFilter, DShowNET.PinDirection.Output, previewGraph.sourceAudioPinName, out audioPin);
					if (hr < 0) Marshal.ThrowExceptionForHR (hr);

					hr = Marshal.ReleaseComObject (audioFilter);
					if (hr < 0) Marshal.ThrowExceptionForHR (hr);
				
					hr = graphBuilder.Render (audioPin);
					if (hr < 0) Marshal.ThrowExceptionForHR (hr);
				}

				// The cast queries the same graph for its media control interface, and Run starts
				// the graph before our references are released.
				DShowNET.IMediaControl mediaControl = (DShowNET.IMediaControl) graphBuilder;
				mediaControl.Run ();
				mediaControl = null;

				// The pins are released first, then the wrapper, then the raw pointer.
				hr = Marshal.ReleaseComObject (pin);
				if (hr < 0) Marshal.ThrowExceptionForHR (hr);

				if (audioPin != null)
				{
					hr = Marshal.ReleaseComObject (audioPin);
					if (hr < 0) Marshal.ThrowExceptionForHR (hr);
				}

				hr = Marshal.ReleaseComObject (graphBuilder);
				if (hr < 0) Marshal.ThrowExceptionForHR (hr);

				// Balances one reference on the raw pointer, separate from the wrapper's reference
				// released above.
				hr = Marshal.Release (previewGraph.graphBuilder);
				if (hr < 0) Marshal.ThrowExceptionForHR (hr);
			}

			// Preview shares the recording button state, so Stop ends it through stopRecording.
			RecordingStatusTimer.Enabled = true;
			DisposeButton.Enabled = false;
			RecordButton.Enabled = false;
			RecordRadioButton.Enabled = false;
			PreviewButton.Enabled = false;
			ReTuneButton.Enabled = true;
			StopRecordingButton.Enabled = true;
			ChangeFileNameButton.Enabled = true;
			GetFileNameButton.Enabled = true;
		}

		private void ReTuneButton_Click(object sender, System.EventArgs e)
		{
			GBPVR.Public.ChannelTuning ct = new GBPVR.Public.ChannelTuning (Int32.Parse(ChannelTextBox.Text), null);
			// Moves the running source to the channel now in the box without restarting the
			// session.
			recordingSource.setPreviewToChannel (ct);
		}

		private void StopRecordingButton_Click(object sender, System.EventArgs e)
		{
			recordingSource.stopRecording ();
			RecordingStatusTimer.Enabled = false;
			// One last manual tick after the timer stops, so the labels show the final status and
			// file size.
			RecordingStatusTimer_Tick (sender,e);

			DisposeButton.Enabled = true;
			RecordButton.Enabled = true;
			RecordRadioButton.Enabled = true;
			PreviewButton.Enabled = true;
			ReTuneButton.Enabled = false;
			StopRecordingButton.Enabled = false;
			ChangeFileNameButton.Enabled = false;
			GetFileNameButton.Enabled = false;
		}

		private void ChangeFileNameButton_Click(object sender, System.EventArgs e)
		{
			GBPVR.Public.ChannelTuning ct = new GBPVR.Public.ChannelTuning (Int32.Parse(ChannelTextBox.Text), null);
			// Asks the source to continue into a new file named in the box, tuned to the current
			// channel.
			recordingSource.startNewFile (FileNameTextBox.Text, ct);
		}

		private void RecordingStatusTimer_Tick(object sender, System.EventArgs e)
		{
			// Any exception while polling shows "unknown" and leaves the timer running.
			if (recordingSource != null)
			{
				try
				{
					IRecordingSource.RecordingStatus recordingStatus = recordingSource.getRecordingStatus ();
					RecordingStatusLabel.Text = recordingStatus.ToString ();
				}
				catch
				{
					RecordingStatusLabel.Text = "unknown";
				}
			}

			// The path in the box is read relative to the current directory. The format gives
			// digit grouping with at least one digit, so 1234567 shows "1,234,567" and 0 shows
			// "0".
			if (File.Exists (FileNameTextBox.Text))
			{
				FileInfo fileinfo = new FileInfo (FileNameTextBox.Text);
				FileSizeLabel.Text = fileinfo.Length.ToString("###,###,###,##0");
			}
			else
			{
				FileSizeLabel.Text = "-";
			}
		}

		private void GetFileNameButton_Click(object sender, System.EventArgs e)
		{
			// Copies the source's final file name into the box, so the size polls and Play then
			// use that path.
			FileNameTextBox.Text = recordingSource.getFinalFileName ();
		}

		private void AssemblyListButton_Click(object sender, System.EventArgs e)
		{
			// Shows every assembly in the domain, including plugin DLLs loaded by the startup
			// scan.
			Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
			string message = String.Empty;

			for (int i = 0; i < assemblies.Length; i++)
			{
				Assembly assembly = assemblies [i];
				message += assembly.FullName + "\n";
			}

			MessageBox.Show (message, "Assemblies loaded in the CurrentDomain");
		}

		private void PlayFileButton_Click(object sender, System.EventArgs e)
		{
			// Passing a file path opens it with the application registered for its type.
			Process.Start (FileNameTextBox.Text);
		}

		private void PokeButton_Click(object sender, System.EventArgs e)
		{
			// Calls a method named Poke with no arguments, found by name at run time; if the
			// source type has no such method, the call throws.
			recordingSource.GetType ().InvokeMember ("Poke", BindingFlags.InvokeMethod, null, recordingSource, new object[] {});
		}
	}
}
