/*
 * Drives QualityConfig with four made-up capture formats and reads back what OK gives. Formats of
 * one subtype merge into one colour space whose size range spans them all. A format whose maximum
 * is 0x0 is left out. OK either clamps the stored size into the chosen colour space's range or
 * gives null when default settings are chosen.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using DShowNET;
using SoftwareRecorder;
using Xunit;
using static DShowNET.DsUtils;
using static RecorderTests.RecorderTestTests;

namespace RecorderTests
{
	/// <summary>
	/// QualityConfig, the dialog that edits one quality profile from a capture pin's formats.
	/// </summary>
	public class QualityConfigTests
	{
		/// <summary>
		/// Fills in only the subtype, the size range, a step of 8 and a current size of 320x240;
		/// the AMMediaType has no format block.
		/// </summary>
		private static DsAMMediaType NewMediaType( Guid subType, int minX, int minY, int maxX, int maxY )
		{
			DsAMMediaType mediaType = new DsAMMediaType();
			mediaType.MediaType = new AMMediaType();
			mediaType.MediaType.subType = subType;
			mediaType.videoStreamConfigCaps.MinOutputSize.X = minX;
			mediaType.videoStreamConfigCaps.MinOutputSize.Y = minY;
			mediaType.videoStreamConfigCaps.MaxOutputSize.X = maxX;
			mediaType.videoStreamConfigCaps.MaxOutputSize.Y = maxY;
			mediaType.videoStreamConfigCaps.OutputGranularityX = 8;
			mediaType.videoStreamConfigCaps.OutputGranularityY = 8;
			mediaType.videoInfoHeader.BmiHeader.Width = 320;
			mediaType.videoInfoHeader.BmiHeader.Height = 240;
			return mediaType;
		}

		/// <summary>
		/// Shows the dialog for formats YUY2 160x120 to 640x480, RGB24 with no maximum, YUY2
		/// 320x240 to 720x576 and I420 320x240 to 352x288, and clicks OK.
		/// </summary>
		private static Quality ShowAndOk( Quality quality, Action<QualityConfig, ArrayList> check )
		{
			ArrayList mediaTypes = new ArrayList();
			mediaTypes.Add( NewMediaType( MediaSubType.YUY2, 160, 120, 640, 480 ) );
			mediaTypes.Add( NewMediaType( MediaSubType.RGB24, 160, 120, 0, 0 ) );
			mediaTypes.Add( NewMediaType( MediaSubType.YUY2, 320, 240, 720, 576 ) );
			mediaTypes.Add( NewMediaType( MediaSubType.I420, 320, 240, 352, 288 ) );
			Quality result = null;
			// The result is assigned inside the callback and returned once OnUiThread comes back.
			Setup.OnUiThread( () =>
			{
				// The first format is passed as the pin's current one.
				QualityConfig dialog = new QualityConfig( mediaTypes, (DsAMMediaType)mediaTypes[0], quality );
				dialog.Show();
				check( dialog, mediaTypes );
				// Clicking OK runs the dialog's OK handler, so GetQuality then reads the edited
				// result.
				Get<Button>( dialog, "buttonOK" ).PerformClick();
				result = dialog.GetQuality();
				dialog.Close();
			} );
			return result;
		}

		[Fact]
		public void FormatsOfOneSubtypeMergeAndThoseWithNoMaximumAreLeftOut()
		{
			ShowAndOk( null, ( dialog, mediaTypes ) =>
			{
				ComboBox colorSpaces = Get<ComboBox>( dialog, "comboBoxColorSpace" );
				// RGB24 has no entry because its maximum is 0x0, and the two YUY2 formats share a
				// single entry.
				Assert.Equal( new object[] { "I420", "YUY2" }, new ArrayList( colorSpaces.Items ).ToArray() );

				// The merge writes into the first YUY2 format in place: 160x120 to 640x480 joined
				// with 320x240 to 720x576 gives 160x120 to 720x576.
				VideoStreamConfigCaps merged = ( (DsAMMediaType)mediaTypes[0] ).videoStreamConfigCaps;
				Assert.Equal( new int[] { 160, 120, 720, 576 }, new int[] { merged.MinOutputSize.X, merged.MinOutputSize.Y, merged.MaxOutputSize.X, merged.MaxOutputSize.Y } );
				Assert.Equal( "YUY2", colorSpaces.Text );
				// The width control's upper limit follows the merged maximum.
				Assert.Equal( 720, Get<NumericUpDown>( dialog, "upDownWidth" ).Maximum );
			} );
		}

		[Fact]
		public void UseDefaultSettingsGivesNoQuality()
		{
			Quality quality = new Quality();
			// With default settings chosen, GetQuality gives null, which RecorderConfig reads as
			// removing that profile.
			Assert.Null( ShowAndOk( quality, ( dialog, mediaTypes ) => Get<CheckBox>( dialog, "checkBoxUseDefault" ).Checked = true ) );
		}

		[Fact]
		public void OkGivesTheChosenColorSpaceWithTheSizeClampedIntoItsRange()
		{
			Quality quality = new Quality();
			quality.colorSpace = "YUY2";
			quality.width = 1000;
			quality.height = 100;
			Quality result = ShowAndOk( quality, ( dialog, mediaTypes ) => { } );
			// The Quality passed in is edited and returned, not copied.
			Assert.Same( quality, result );
			// YUY2 ranges from 160x120 to 720x576, so width 1000 drops to 720 and height 100 rises
			// to 120.
			Assert.Equal( new object[] { "YUY2", 720, 120 }, new object[] { result.colorSpace, result.width, result.height } );
		}
	}
}
