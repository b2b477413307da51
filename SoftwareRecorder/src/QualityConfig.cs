/*
 * Lets the user pick a colour format and frame size for capture, or fall back to a default media
 * type. When the form loads, the caller's media types are grouped by subtype name, merging the
 * size ranges of each group, and the names fill a sorted combo box. Choosing a name copies that
 * group's limits and step sizes into the width and height spinners and shows them as text. The
 * default check box locks the inputs and loads the default type's values. OK writes the choice
 * into the quality object or clears it to null, which the caller then reads through GetQuality.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using static DShowNET.DsUtils;

namespace SoftwareRecorder
{

	public class QualityConfig : System.Windows.Forms.Form
	{
		private Button buttonCancel;
		private Button buttonOK;
		private NumericUpDown upDownWidth;
		private Label labelWidth;
		private Label labelColorSpace;
		private Label labelWidthUnit;
		private Label labelHeightUnit;
		private Label labelHeight;
		private CheckBox checkBoxUseDefault;
		private ComboBox comboBoxColorSpace;
		private Label labelHeightRange;
		private Label labelWidthRange;
		private NumericUpDown upDownHeight;
		private ArrayList allMediaTypes;
		/// <summary>
		/// Maps each subtype name to one merged DsAMMediaType; rebuilt on every Load and read by
		/// the combo box handler.
		/// </summary>
		private Hashtable mediaTypes;
		private DsAMMediaType defaultMediaType;
		/// <summary>
		/// Starts as the caller's object; OK may change it in place, replace it with a new Quality,
		/// or set it to null.
		/// </summary>
		private Quality quality;
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// allMediaTypes entries may have their size limits widened when the form loads; a null
		/// quality means default settings.
		/// </summary>
		public QualityConfig( ArrayList allMediaTypes, DsAMMediaType defaultMediaType , Quality quality)
		{
			// The fields are assigned after the controls exist, but they are only read from the
			// Load event and later handlers, which run once the form is shown.
			InitializeComponent();
			this.allMediaTypes = allMediaTypes;
			this.defaultMediaType = defaultMediaType;
			this.quality = quality;
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(QualityConfig));
			this.labelWidth = new System.Windows.Forms.Label();
			this.labelColorSpace = new System.Windows.Forms.Label();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.buttonOK = new System.Windows.Forms.Button();
			this.comboBoxColorSpace = new System.Windows.Forms.ComboBox();
			this.upDownWidth = new System.Windows.Forms.NumericUpDown();
			this.labelWidthUnit = new System.Windows.Forms.Label();
			this.labelHeightUnit = new System.Windows.Forms.Label();
			this.upDownHeight = new System.Windows.Forms.NumericUpDown();
			this.labelHeight = new System.Windows.Forms.Label();
			this.checkBoxUseDefault = new System.Windows.Forms.CheckBox();
			this.labelHeightRange = new System.Windows.Forms.Label();
			this.labelWidthRange = new System.Windows.Forms.Label();
			((System.ComponentModel.ISupportInitialize)(this.upDownWidth)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.upDownHeight)).BeginInit();
			this.SuspendLayout();
			// 
			// labelWidth
			// 
			this.labelWidth.Location = new System.Drawing.Point(16, 61);
			this.labelWidth.Name = "labelWidth";
			this.labelWidth.Size = new System.Drawing.Size(72, 16);
			this.labelWidth.TabIndex = 3;
			this.labelWidth.Text = "Width:";
			// 
			// labelColorSpace
			// 
			this.labelColorSpace.Location = new System.Drawing.Point(16, 36);
			this.labelColorSpace.Name = "labelColorSpace";
			this.labelColorSpace.Size = new System.Drawing.Size(72, 16);
			this.labelColorSpace.TabIndex = 1;
			this.labelColorSpace.Text = "Color Space:";
			// 
			// buttonCancel
			// 
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.Location = new System.Drawing.Point(192, 160);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.TabIndex = 12;
			this.buttonCancel.Text = "Cancel";
			// 
			// buttonOK
			// 
			this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.buttonOK.Location = new System.Drawing.Point(112, 160);
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.TabIndex = 11;
			this.buttonOK.Text = "Ok";
			this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
			// 
			// comboBoxColorSpace
			// 
			this.comboBoxColorSpace.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBoxColorSpace.ItemHeight = 13;
			this.comboBoxColorSpace.Location = new System.Drawing.Point(96, 33);
			this.comboBoxColorSpace.Name = "comboBoxColorSpace";
			this.comboBoxColorSpace.Size = new System.Drawing.Size(208, 21);
			this.comboBoxColorSpace.TabIndex = 2;
			this.comboBoxColorSpace.SelectedIndexChanged += new System.EventHandler(this.comboBoxColorSpace_SelectedIndexChanged);
			// 
			// upDownWidth
			// 
			this.upDownWidth.Increment = new System.Decimal(new int[] {
																		  32,
																		  0,
																		  0,
																		  0});
			this.upDownWidth.Location = new System.Drawing.Point(96, 58);
			this.upDownWidth.Maximum = new System.Decimal(new int[] {
																		6400,
																		0,
																		0,
																		0});
			this.upDownWidth.Minimum = new System.Decimal(new int[] {
																		32,
																		0,
																		0,
																		0});
			this.upDownWidth.Name = "upDownWidth";
			this.upDownWidth.Size = new System.Drawing.Size(64, 20);
			this.upDownWidth.TabIndex = 4;
			this.upDownWidth.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			this.upDownWidth.Value = new System.Decimal(new int[] {
																	  320,
																	  0,
																	  0,
																	  0});
			// 
			// labelWidthUnit
			// 
			this.labelWidthUnit.Location = new System.Drawing.Point(160, 61);
			this.labelWidthUnit.Name = "labelWidthUnit";
			this.labelWidthUnit.Size = new System.Drawing.Size(40, 16);
			this.labelWidthUnit.TabIndex = 5;
			this.labelWidthUnit.Text = "pixels";
			// 
			// labelHeightUnit
			// 
			this.labelHeightUnit.Location = new System.Drawing.Point(160, 85);
			this.labelHeightUnit.Name = "labelHeightUnit";
			this.labelHeightUnit.Size = new System.Drawing.Size(40, 16);
			this.labelHeightUnit.TabIndex = 9;
			this.labelHeightUnit.Text = "pixels";
			// 
			// upDownHeight
			// 
			this.upDownHeight.Increment = new System.Decimal(new int[] {
																		  32,
																		  0,
																		  0,
																		  0});
			this.upDownHeight.Location = new System.Drawing.Point(96, 83);
			this.upDownHeight.Maximum = new System.Decimal(new int[] {
																		 4800,
																		 0,
																		 0,
																		 0});
			this.upDownHeight.Minimum = new System.Decimal(new int[] {
																		 24,
																		 0,
																		 0,
																		 0});
			this.upDownHeight.Name = "upDownHeight";
			this.upDownHeight.Size = new System.Drawing.Size(64, 20);
			this.upDownHeight.TabIndex = 8;
			this.upDownHeight.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			this.upDownHeight.Value = new System.Decimal(new int[] {
																	   240,
																	   0,
																	   0,
																	   0});
			// 
			// labelHeight
			// 
			this.labelHeight.Location = new System.Drawing.Point(16, 85);
			this.labelHeight.Name = "labelHeight";
			this.labelHeight.Size = new System.Drawing.Size(72, 16);
			this.labelHeight.TabIndex = 7;
			this.labelHeight.Text = "Height:";
			// 
			// checkBoxUseDefault
			// 
			this.checkBoxUseDefault.Location = new System.Drawing.Point(96, 12);
			this.checkBoxUseDefault.Name = "checkBoxUseDefault";
			this.checkBoxUseDefault.Size = new System.Drawing.Size(200, 16);
			this.checkBoxUseDefault.TabIndex = 0;
			this.checkBoxUseDefault.Text = "Use Default Settings";
			this.checkBoxUseDefault.CheckedChanged += new System.EventHandler(this.checkBoxUseDefault_CheckedChanged);
			// 
			// labelHeightRange
			// 
			this.labelHeightRange.AutoSize = true;
			this.labelHeightRange.Location = new System.Drawing.Point(200, 85);
			this.labelHeightRange.Name = "labelHeightRange";
			this.labelHeightRange.Size = new System.Drawing.Size(101, 16);
			this.labelHeightRange.TabIndex = 10;
			this.labelHeightRange.Text = "[labelHeightRange]";
			// 
			// labelWidthRange
			// 
			this.labelWidthRange.AutoSize = true;
			this.labelWidthRange.Location = new System.Drawing.Point(200, 61);
			this.labelWidthRange.Name = "labelWidthRange";
			this.labelWidthRange.Size = new System.Drawing.Size(97, 16);
			this.labelWidthRange.TabIndex = 6;
			this.labelWidthRange.Text = "[labelWidthRange]";
			// 
			// QualityConfig
			// 
			this.AcceptButton = this.buttonOK;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.buttonCancel;
			this.ClientSize = new System.Drawing.Size(394, 197);
			this.Controls.Add(this.checkBoxUseDefault);
			this.Controls.Add(this.upDownHeight);
			this.Controls.Add(this.labelHeight);
			this.Controls.Add(this.upDownWidth);
			this.Controls.Add(this.buttonCancel);
			this.Controls.Add(this.buttonOK);
			this.Controls.Add(this.labelColorSpace);
			this.Controls.Add(this.comboBoxColorSpace);
			this.Controls.Add(this.labelWidth);
			this.Controls.Add(this.labelHeightRange);
			this.Controls.Add(this.labelWidthRange);
			this.Controls.Add(this.labelHeightUnit);
			this.Controls.Add(this.labelWidthUnit);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "QualityConfig";
			this.ShowInTaskbar = false;
			this.Text = "Edit Capture Settings";
			this.Load += new System.EventHandler(this.QualityConfig_Load);
			((System.ComponentModel.ISupportInitialize)(this.upDownWidth)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.upDownHeight)).EndInit();
			this.ResumeLayout(false);

		}

		private string GetNameFromMediaSubType( DsAMMediaType mediaType )
		{
			// The returned name is both the combo item text and the key in mediaTypes, and it must
			// match the key built in the Load loop.
			return GuidHelper.GetGuidName( typeof( DShowNET.MediaSubType ), mediaType.MediaType.subType );
		}

		private void SetUpDownValues( int width , int height )
		{
			// Clamps into the control's current range before assigning, because
			// NumericUpDown.Value throws when set outside Minimum..Maximum; e.g. 1000 with a
			// maximum of 720 becomes 720.
			upDownWidth.Value = width<upDownWidth.Maximum ? ( width>upDownWidth.Minimum ? width : upDownWidth.Minimum ) : upDownWidth.Maximum;
			upDownHeight.Value = height<upDownHeight.Maximum ? ( height>upDownHeight.Minimum ? height : upDownHeight.Minimum ) : upDownHeight.Maximum;
		}

		private void QualityConfig_Load(object sender, System.EventArgs e)
		{
			// System flat style is only applied when a manifest sits beside the executable and the
			// OS version is above 5.0.
			if ( ( System.Environment.OSVersion.Version.Major>5 ||
				( System.Environment.OSVersion.Version.Major==5 && System.Environment.OSVersion.Version.Minor>0 ) ) &&
				System.IO.File.Exists( Application.ExecutablePath + ".manifest" ) )
			{
				for( int i=0; i<Controls.Count; i++ )
				{
					// Compares BaseType exactly, so it matches only classes that derive straight
					// from ButtonBase, such as the Button and CheckBox controls here. A class one
					// level further down would be skipped.
					if ( Controls[i].GetType().BaseType==typeof(ButtonBase) )
					{
						((ButtonBase)Controls[i]).FlatStyle=FlatStyle.System;
					}
				}
			}

			mediaTypes=new Hashtable();
			foreach( DsAMMediaType dsMediaType in allMediaTypes )
			{
				// Media types whose maximum output size is zero in either dimension give no usable
				// frame-size range, so they are left out of the list.
				if ( !(dsMediaType.videoStreamConfigCaps.MaxOutputSize.X>0 &&
					dsMediaType.videoStreamConfigCaps.MaxOutputSize.Y>0) )
				{
					continue;
				}
				string mediaSubTypeName=GuidHelper.GetGuidName( typeof( DShowNET.MediaSubType ) , dsMediaType.MediaType.subType );
				// The Hashtable indexer returns null for a missing key, so the first media type
				// seen for a name is stored unchanged.
				DsAMMediaType mediaType=(DsAMMediaType)mediaTypes[mediaSubTypeName];
				if ( mediaType==null )
				{
					mediaType=dsMediaType;
				}
				else
				{
					// Several media types can share one subtype; their ranges are merged into the
					// widest one, smallest minimum and largest maximum. This writes into the first
					// DsAMMediaType seen for that subtype, so the object from allMediaTypes is
					// changed in place.
					if ( mediaType.videoStreamConfigCaps.MinOutputSize.X>dsMediaType.videoStreamConfigCaps.MinOutputSize.X )
						mediaType.videoStreamConfigCaps.MinOutputSize.X=dsMediaType.videoStreamConfigCaps.MinOutputSize.X;
					if ( mediaType.videoStreamConfigCaps.MinOutputSize.Y>dsMediaType.videoStreamConfigCaps.MinOutputSize.Y )
						mediaType.videoStreamConfigCaps.MinOutputSize.Y=dsMediaType.videoStreamConfigCaps.MinOutputSize.Y;
					// Example: if one type allows widths 160 to 640 and another 320 to 720, the
					// stored entry becomes 160 to 720.
					if ( mediaType.videoStreamConfigCaps.MaxOutputSize.X<dsMediaType.videoStreamConfigCaps.MaxOutputSize.X )
						mediaType.videoStreamConfigCaps.MaxOutputSize.X=dsMediaType.videoStreamConfigCaps.MaxOutputSize.X;
					if ( mediaType.videoStreamConfigCaps.MaxOutputSize.Y<dsMediaType.videoStreamConfigCaps.MaxOutputSize.Y )
						mediaType.videoStreamConfigCaps.MaxOutputSize.Y=dsMediaType.videoStreamConfigCaps.MaxOutputSize.Y;
				}
				mediaTypes[mediaSubTypeName]=mediaType;
			}

			// Keys are sorted so the combo box lists colour formats alphabetically; the names come
			// from GuidHelper, so unknown subtypes show as braced GUID strings.
			ArrayList colorSpaceTypes=new ArrayList( mediaTypes.Keys );
			colorSpaceTypes.Sort();
			foreach( string mediaSubType in colorSpaceTypes )
			{
				// Each item is built with the same GuidHelper call that made its key, so item text
				// and key are equal.
				comboBoxColorSpace.Items.Add( GetNameFromMediaSubType( (DsAMMediaType)mediaTypes[mediaSubType] ) );
			}

			if ( quality==null )
			{
				// Checking the box fires CheckedChanged, which disables the inputs and fills them
				// from the default media type.
				checkBoxUseDefault.Checked=true;
			}
			else
			{
				// Setting Text selects the matching item, which fires SelectedIndexChanged and
				// applies that format's limits before the width and height are set and clamped.
				comboBoxColorSpace.Text=quality.colorSpace;
				SetUpDownValues( quality.width , quality.height );
			}
		}

		/// <summary>
		/// The button's DialogResult closes the form after this handler runs. Cancel skips this
		/// handler, so the quality passed in comes back untouched.
		/// </summary>
		private void buttonOK_Click(object sender, System.EventArgs e)
		{
			// When defaults are chosen the profile is returned as null rather than as a Quality
			// holding the default values.
			if ( checkBoxUseDefault.Checked )
				quality=null;
			else
			{
				// A Quality created here keeps a null profileName; only the colour space and size
				// are filled in.
				if ( quality==null )
					quality=new Quality();
				
				quality.colorSpace=comboBoxColorSpace.Text;
				quality.width=(int)upDownWidth.Value;
				quality.height=(int)upDownHeight.Value;
			}
		}

		/// <summary>
		/// Null means default settings were chosen.
		/// </summary>
		public Quality GetQuality()
		{
			return quality;
		}

		private void checkBoxUseDefault_CheckedChanged(object sender, System.EventArgs e)
		{
			comboBoxColorSpace.Enabled=!checkBoxUseDefault.Checked;
			upDownWidth.Enabled=!checkBoxUseDefault.Checked;
			upDownHeight.Enabled=!checkBoxUseDefault.Checked;
			if ( checkBoxUseDefault.Checked )
			{
				// The colour space is set before the size so the size is clamped against the
				// default format's limits, not the ones left from the previous selection.
				comboBoxColorSpace.Text=GetNameFromMediaSubType( defaultMediaType );
				SetUpDownValues( defaultMediaType.videoInfoHeader.BmiHeader.Width , defaultMediaType.videoInfoHeader.BmiHeader.Height );
			}
			else
			{
				// When there is no saved quality, unchecking leaves the default values in place
				// but makes them editable.
				if ( quality!=null )
				{
					comboBoxColorSpace.Text=quality.colorSpace;
					SetUpDownValues( quality.width , quality.height );
				}
			}
		}

		private void comboBoxColorSpace_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// The lookup key is the displayed name, so item text and hashtable keys must stay
			// identical.
			DsAMMediaType mediaType=(DsAMMediaType)mediaTypes[comboBoxColorSpace.Text];

			// NumericUpDown pulls its current Value into a new Minimum..Maximum range by itself.
			// For example, a width of 800 drops to 720 when this format's maximum is 720.
			upDownWidth.Minimum=mediaType.videoStreamConfigCaps.MinOutputSize.X;
			upDownWidth.Maximum=mediaType.videoStreamConfigCaps.MaxOutputSize.X;
			// The output granularity becomes the spinner step. With a step of 8, pressing up from
			// 640 gives 648.
			upDownWidth.Increment=mediaType.videoStreamConfigCaps.OutputGranularityX;

			upDownHeight.Minimum=mediaType.videoStreamConfigCaps.MinOutputSize.Y;
			upDownHeight.Maximum=mediaType.videoStreamConfigCaps.MaxOutputSize.Y;
			upDownHeight.Increment=mediaType.videoStreamConfigCaps.OutputGranularityY;

			// For example, with a range of 160 to 720, a default of 320 and a step of 8, the label
			// reads "160 -> 720 (320 default, steps of 8)".
			labelWidthRange.Text=
				mediaType.videoStreamConfigCaps.MinOutputSize.X + " -> " + mediaType.videoStreamConfigCaps.MaxOutputSize.X +
				" (" + mediaType.videoInfoHeader.BmiHeader.Width + " default, steps of " + mediaType.videoStreamConfigCaps.OutputGranularityX + ")";
			labelHeightRange.Text=
				mediaType.videoStreamConfigCaps.MinOutputSize.Y + " -> " + mediaType.videoStreamConfigCaps.MaxOutputSize.Y +
				" (" + mediaType.videoInfoHeader.BmiHeader.Height + " default, steps of " + mediaType.videoStreamConfigCaps.OutputGranularityY + ")";
		}
	}
}
