// Stand-in for DShowNET, the .NET wrapper of Windows' DirectShow. DirectShow, its filters and the
// capture devices exist only on Windows, so nothing here reaches a device: the interfaces declare
// just the methods that the plug-in and RecorderTest call, and the helpers work through them.
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace DShowNET
{
	public enum PinDirection
	{
		Input,
		Output
	}

	public enum AnalogVideoStandard
	{
		None		= 0x00000000,
		NTSC_M		= 0x00000001,
		NTSC_M_J	= 0x00000002,
		NTSC_433	= 0x00000004,
		PAL_B		= 0x00000010,
		PAL_D		= 0x00000020,
		PAL_G		= 0x00000040,
		PAL_H		= 0x00000080,
		PAL_I		= 0x00000100,
		PAL_M		= 0x00000200,
		PAL_N		= 0x00000400,
		PAL_60		= 0x00000800,
		SECAM_B		= 0x00001000,
		SECAM_D		= 0x00002000,
		SECAM_G		= 0x00004000,
		SECAM_H		= 0x00008000,
		SECAM_K		= 0x00010000,
		SECAM_K1	= 0x00020000,
		SECAM_L		= 0x00040000,
		SECAM_L1	= 0x00080000,
		PAL_N_COMBO	= 0x00100000
	}

	/// <summary>
	/// None means the source has no tuner to set.
	/// </summary>
	public enum TunerInputType
	{
		Cable,
		Antenna,
		None
	}

	public enum AMTunerModeType
	{
		Default	= 0,
		TV		= 1
	}

	public enum AMTunerSubChannel
	{
		Default	= -1
	}

	public interface IBaseFilter
	{
		int QueryFilterInfo( FilterInfo pInfo );
		int EnumPins( out IEnumPins ppEnum );
	}

	public interface IEnumPins
	{
		int Next( int cPins, IPin[] ppPins, out int pcFetched );
	}

	public interface IPin
	{
		int QueryPinInfo( PinInfo pInfo );
	}

	public interface IGraphBuilder
	{
		int AddFilter( IBaseFilter pFilter, string pName );
		int FindFilterByName( string pName, out IBaseFilter ppFilter );
		int Render( IPin ppinOut );
	}

	public interface ICaptureGraphBuilder2
	{
		int SetFiltergraph( IGraphBuilder pfg );
		int RenderStream( ref Guid pCategory, ref Guid pType, object pSource, IBaseFilter pfCompressor, IBaseFilter pfRenderer );
		int FindInterface( ref Guid pCategory, ref Guid pType, IBaseFilter pf, ref Guid riid, out object ppint );
	}

	public interface IMediaControl
	{
		int Run();
		int Pause();
		int Stop();
		int StopWhenReady();
	}

	[Guid( "211A8766-03AC-11d1-8D13-00AA00BD8339" )]
	public interface IAMTVTuner
	{
		int get_Mode( out AMTunerModeType plMode );
		int put_Mode( AMTunerModeType lMode );
		int get_CountryCode( out int plCountryCode );
		int put_CountryCode( int lCountryCode );
		int get_InputType( int lIndex, out TunerInputType pInputType );
		int put_InputType( int lIndex, TunerInputType inputType );
		int get_Channel( out int plChannel, out int plVideoSubChannel, out int plAudioSubChannel );
		int put_Channel( int lChannel, AMTunerSubChannel lVideoSubChannel, AMTunerSubChannel lAudioSubChannel );
	}

	[Guid( "C6E13380-30AC-11d0-A18C-00A0C9118956" )]
	public interface IAMCrossbar
	{
		int get_IsRoutedTo( int OutputPinIndex, out int InputPinIndex );
		int Route( int OutputPinIndex, int InputPinIndex );
	}

	public interface IAMAnalogVideoDecoder
	{
		int get_TVFormat( out AnalogVideoStandard plAnalogVideoStandard );
		int put_TVFormat( AnalogVideoStandard lAnalogVideoStandard );
	}

	public interface IAMAudioInputMixer
	{
		int put_Enable( bool fEnable );
	}

	public interface IFileSinkFilter
	{
		int SetFileName( string pszFileName, AMMediaType pmt );
		int GetCurFile( out string ppszFileName, out AMMediaType pmt );
	}

	public interface IAMStreamConfig
	{
		int SetFormat( AMMediaType pmt );
		int GetFormat( out AMMediaType ppmt );
		int GetNumberOfCapabilities( out int piCount, out int piSize );
		int GetStreamCaps( int iIndex, out AMMediaType ppmt, out VideoStreamConfigCaps pSCC );
	}

	public class FilterInfo
	{
		public string achName;
		public IGraphBuilder pGraph;
	}

	public class PinInfo
	{
		public IBaseFilter filter;
		public PinDirection dir;
		public string achName;
	}

	/// <summary>
	/// A media type; for video the format block at formatPtr is a VideoInfoHeader.
	/// </summary>
	public class AMMediaType
	{
		public Guid majorType;
		public Guid subType;
		public Guid formatType;
		public IntPtr formatPtr;
	}

	[StructLayout( LayoutKind.Sequential )]
	public struct DsRECT
	{
		public int Left, Top, Right, Bottom;
	}

	[StructLayout( LayoutKind.Sequential )]
	public struct BitmapInfoHeader
	{
		public int Size;
		public int Width;
		public int Height;
		public short Planes;
		public short BitCount;
		public int Compression;
		public int ImageSize;
		public int XPelsPerMeter;
		public int YPelsPerMeter;
		public int ClrUsed;
		public int ClrImportant;
	}

	[StructLayout( LayoutKind.Sequential )]
	public struct VideoInfoHeader
	{
		public DsRECT SrcRect;
		public DsRECT TargetRect;
		public int BitRate;
		public int BitErrorRate;
		public long AvgTimePerFrame;
		public BitmapInfoHeader BmiHeader;
	}

	public struct DsPOINT
	{
		public int X, Y;
	}

	/// <summary>
	/// The frame sizes a capture pin offers for one media type.
	/// </summary>
	public struct VideoStreamConfigCaps
	{
		public DsPOINT MinOutputSize;
		public DsPOINT MaxOutputSize;
		public int OutputGranularityX;
		public int OutputGranularityY;
	}

	public class PinCategory
	{
		public static readonly Guid Capture			= new Guid( "fb6c4281-0353-11d1-905f-0000c0cc16ba" );
		public static readonly Guid Preview			= new Guid( "fb6c4282-0353-11d1-905f-0000c0cc16ba" );
		public static readonly Guid AnalogVideoIn	= new Guid( "fb6c4283-0353-11d1-905f-0000c0cc16ba" );
		public static readonly Guid VBI				= new Guid( "fb6c4284-0353-11d1-905f-0000c0cc16ba" );
		public static readonly Guid VideoPort		= new Guid( "fb6c4285-0353-11d1-905f-0000c0cc16ba" );
		public static readonly Guid CC				= new Guid( "fb6c4289-0353-11d1-905f-0000c0cc16ba" );
		public static readonly Guid Still			= new Guid( "fb6c428a-0353-11d1-905f-0000c0cc16ba" );
	}

	public class MediaType
	{
		public static readonly Guid Video = new Guid( "73646976-0000-0010-8000-00AA00389B71" );
		public static readonly Guid Audio = new Guid( "73647561-0000-0010-8000-00AA00389B71" );
	}

	/// <summary>
	/// Video subtypes only: every public field is read as a Guid by the plug-in's GuidHelper.
	/// </summary>
	public class MediaSubType
	{
		public static readonly Guid YUY2	= new Guid( "32595559-0000-0010-8000-00AA00389B71" );
		public static readonly Guid UYVY	= new Guid( "59565955-0000-0010-8000-00AA00389B71" );
		public static readonly Guid YVYU	= new Guid( "55595659-0000-0010-8000-00AA00389B71" );
		public static readonly Guid YV12	= new Guid( "32315659-0000-0010-8000-00AA00389B71" );
		public static readonly Guid I420	= new Guid( "30323449-0000-0010-8000-00AA00389B71" );
		public static readonly Guid IYUV	= new Guid( "56555949-0000-0010-8000-00AA00389B71" );
		public static readonly Guid NV12	= new Guid( "3231564E-0000-0010-8000-00AA00389B71" );
		public static readonly Guid Y411	= new Guid( "31313459-0000-0010-8000-00AA00389B71" );
		public static readonly Guid Y41P	= new Guid( "50313459-0000-0010-8000-00AA00389B71" );
		public static readonly Guid MJPG	= new Guid( "47504A4D-0000-0010-8000-00AA00389B71" );
		public static readonly Guid RGB8	= new Guid( "e436eb7a-524f-11ce-9f53-0020af0ba770" );
		public static readonly Guid RGB565	= new Guid( "e436eb7b-524f-11ce-9f53-0020af0ba770" );
		public static readonly Guid RGB555	= new Guid( "e436eb7c-524f-11ce-9f53-0020af0ba770" );
		public static readonly Guid RGB24	= new Guid( "e436eb7d-524f-11ce-9f53-0020af0ba770" );
		public static readonly Guid RGB32	= new Guid( "e436eb7e-524f-11ce-9f53-0020af0ba770" );
	}

	public class LookOnly
	{
		public static readonly Guid Upstream = new Guid( "ac798be0-98e3-11d1-b3f1-00aa003761c5" );
	}

	public class Clsid
	{
		public static readonly Guid FilterGraph				= new Guid( "e436ebb3-524f-11ce-9f53-0020af0ba770" );
		public static readonly Guid CaptureGraphBuilder2	= new Guid( "BF87B6E1-8C27-11d0-B3F0-00AA003761C5" );
	}

	public class DsUtils
	{
		private const int E_FAIL = unchecked( (int)0x80004005 );

		/// <summary>
		/// A media type with its video format and, when it comes from the pin's capabilities, the
		/// frame sizes the pin offers for it.
		/// </summary>
		public class DsAMMediaType
		{
			public AMMediaType MediaType;
			public VideoInfoHeader videoInfoHeader;
			public VideoStreamConfigCaps videoStreamConfigCaps;

			internal void ReadFormat()
			{
				if( MediaType.formatPtr != IntPtr.Zero )
					videoInfoHeader = (VideoInfoHeader)Marshal.PtrToStructure( MediaType.formatPtr, typeof( VideoInfoHeader ) );
			}
		}

		public class DsPin : IDisposable
		{
			public IPin Pin;
			public string Name;

			public DsPin( IPin pin, string name )
			{
				Pin = pin;
				Name = name;
			}

			public void Dispose()
			{
				if( Pin != null && Marshal.IsComObject( Pin ) )
					Marshal.ReleaseComObject( Pin );
				Pin = null;
			}
		}

		/// <summary>
		/// Lists the filter's pins of one direction, in the filter's order, as DsPin.
		/// </summary>
		public static int GetPins( IBaseFilter filter, PinDirection direction, out ArrayList pins )
		{
			pins = new ArrayList();
			IEnumPins enumPins;
			int hr = filter.EnumPins( out enumPins );
			IPin[] pin = new IPin[1];
			int fetched;
			while( hr >= 0 && enumPins.Next( 1, pin, out fetched ) == 0 && fetched == 1 )
			{
				PinInfo pinInfo = new PinInfo();
				hr = pin[0].QueryPinInfo( pinInfo );
				if( hr >= 0 && pinInfo.dir == direction )
					pins.Add( new DsPin( pin[0], pinInfo.achName ) );
			}
			return hr;
		}

		public static int FindPin( IBaseFilter filter, PinDirection direction, string name, out IPin pin )
		{
			pin = null;
			ArrayList pins;
			int hr = GetPins( filter, direction, out pins );
			foreach( DsPin dsPin in pins )
			{
				if( pin == null && dsPin.Name == name )
					pin = dsPin.Pin;
			}
			return hr < 0 ? hr : ( pin == null ? E_FAIL : 0 );
		}

		public static int GetPin( IBaseFilter filter, PinDirection direction, int index, out IPin pin )
		{
			ArrayList pins;
			int hr = GetPins( filter, direction, out pins );
			pin = index < pins.Count ? ( (DsPin)pins[index] ).Pin : null;
			return hr < 0 ? hr : ( pin == null ? E_FAIL : 0 );
		}

		public static int GetFormat( IAMStreamConfig streamConfig, out DsAMMediaType mediaType )
		{
			mediaType = new DsAMMediaType();
			int hr = streamConfig.GetFormat( out mediaType.MediaType );
			if( hr >= 0 )
				mediaType.ReadFormat();
			return hr;
		}

		public static int SetFormat( IAMStreamConfig streamConfig, DsAMMediaType mediaType )
		{
			if( mediaType.MediaType.formatPtr != IntPtr.Zero )
				Marshal.StructureToPtr( mediaType.videoInfoHeader, mediaType.MediaType.formatPtr, false );
			return streamConfig.SetFormat( mediaType.MediaType );
		}

		/// <summary>
		/// Lists every media type the pin offers, each with its frame size range.
		/// </summary>
		public static int GetStreamCaps( IAMStreamConfig streamConfig, out ArrayList mediaTypes )
		{
			mediaTypes = new ArrayList();
			int count, size;
			int hr = streamConfig.GetNumberOfCapabilities( out count, out size );
			for( int i = 0; hr >= 0 && i < count; i++ )
			{
				DsAMMediaType mediaType = new DsAMMediaType();
				hr = streamConfig.GetStreamCaps( i, out mediaType.MediaType, out mediaType.videoStreamConfigCaps );
				if( hr >= 0 )
				{
					mediaType.ReadFormat();
					mediaTypes.Add( mediaType );
				}
			}
			return hr;
		}
	}

	/// <summary>
	/// Registers a graph in the running object table so that a graph viewer can open it.
	/// </summary>
	public class DsROT
	{
		// Only Windows keeps a running object table: here no graph is registered and the cookie
		// stays 0, which callers read as "not registered".
		public static void AddGraphToRot( object graph, out int cookie )
		{
			cookie = 0;
		}

		public static void RemoveGraphFromRot( ref int cookie )
		{
			cookie = 0;
		}
	}

	public enum MixerLine_TargetType
	{
		Undefined,
		Waveout
	}

	public enum MixerLineControl_ControlType
	{
		Custom,
		Mute
	}

	public class WmTarget
	{
		public string Name;
		public MixerLine_TargetType Type;
	}

	/// <summary>
	/// A wave mixer device with its destination lines.
	/// </summary>
	public class WmMixer
	{
		public string Name;

		// The wave mixers are Windows' own (winmm); none exist here, so none are found.
		public static ArrayList GetMixers()
		{
			return new ArrayList();
		}

		public ArrayList GetLines()
		{
			return new ArrayList();
		}
	}

	public class WmLine
	{
		public string Name;
		public WmTarget Target = new WmTarget();

		public ArrayList GetSources()
		{
			return new ArrayList();
		}
	}

	public class WmSource
	{
		public string Name;
		public WmTarget Target = new WmTarget();

		public ArrayList GetLineControls()
		{
			return new ArrayList();
		}
	}

	public class WmLineControl
	{
		public string Name;
		public MixerLineControl_ControlType ControlType;
		// On Windows setting it writes the mixer control; no mixer exists here.
		public bool Value;
	}
}

namespace DShowNET.GBPVR
{
	public class Clsid_GBPVR
	{
		// The host's installer registers its file writer filter under its own class id. That id is
		// not known here: this one is registered nowhere, so creating the writer fails.
		public static readonly Guid Writer = new Guid( "4afee9e5-505d-4193-874e-54454be4397c" );
	}
}

namespace DShowNET.Moonlight
{
	/// <summary>
	/// The settings interface of the Moonlight MPEG muxer filter.
	/// </summary>
	public interface IMoonlightConfig
	{
	}

	public class Moonlight
	{
		// The muxer and its settings exist only where the Windows filter is installed; there is
		// nothing to set here.
		public static void ConfigureMoonlightMux( IMoonlightConfig config )
		{
		}
	}
}
