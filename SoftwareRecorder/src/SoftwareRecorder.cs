/*
 * Builds and runs a DirectShow capture graph for an analog capture device, either to record to a
 * file or to hand a live preview graph to the caller. StartupVideo is the shared entry point: it
 * creates the graph and binds the devices. It then applies the quality format, audio mixer state,
 * crossbar routes and tuner settings. In record mode it also adds encoders, a muxer and a
 * file-writer sink. All COM objects live in instance fields that StartupVideo fills and
 * CloseInterfaces releases. Recording needs StartupVideo, then setSinkFileName, then
 * IMediaControl.Run. getRecordingStatus rebuilds the whole graph into a new chunk file when the
 * output file stops growing.
 */
using System;
using System.IO;
using System.Collections;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using System.Reflection;
using System.Collections.Generic;

using GBPVR.Public;

using DShowNET;

namespace SoftwareRecorder
{
	/// <summary>
	/// Summary description for SoftwareRecorder.
	/// </summary>
	public class SoftwareRecorder : IRecordingSource, IRecordingSourceConfiguration
	{
		#region Variables

		/// <summary>
		/// Supplies every device moniker, pin name, quality profile, routing string and tuning
		/// setting read below. The IRecordingSourceConfiguration methods at the end of the class
		/// delegate straight to it.
		/// </summary>
		internal SoftwareRecorderConfig	config;			//this recorder config
		
		#region DirectShow
		/// <summary>
		/// The video and audio capture filters can be the same object, when no separate audio
		/// device is configured. CloseInterfaces checks for this so that one object is not released
		/// twice.
		/// </summary>
		private IBaseFilter				capVideoFilter = null;        
		private IBaseFilter				capAudioFilter = null;
		/// <summary>
		/// Holds each crossbar found while walking upstream for the configured routings, so that
		/// CloseInterfaces can release every one of them.
		/// </summary>
		private ArrayList				crossbars = new ArrayList();
		
		private IGraphBuilder			graphBuilder = null;
		/// <summary>
		/// A raw COM pointer to the graph, created only by getPreviewGraph and passed out in the
		/// PreviewGraph. It is released with Marshal.Release, separately from the graphBuilder
		/// wrapper.
		/// </summary>
		private IntPtr					pGraphBuilder = IntPtr.Zero;
		private ICaptureGraphBuilder2	capGraph = null;
		/// <summary>
		/// Cast from graphBuilder, so it is the same graph object seen through its control
		/// interface.
		/// </summary>
		private IMediaControl			mediaCtrl = null;
        
		/// <summary>
		/// Filled only when tuningType is not None. The sink, both encoders and the muxer below are
		/// filled only in record mode.
		/// </summary>
		private IAMTVTuner				tuner = null;
        private IFileSinkFilter			sink = null;
        private IBaseFilter				videoEncoder = null;
        private IBaseFilter				audioEncoder = null;
        private IBaseFilter				mux = null;
		#endregion DirectShow
		

		/// <summary>
		/// Returned by getRecordingStatus. It is set to NoSignal just before each HRESULT failure
		/// is thrown, to OK after startRecording succeeds, and to Stopped in stopRecording.
		/// </summary>
		private RecordingStatus		currentStatus = RecordingStatus.NoSignal;
		/// <summary>
		/// The tuning and quality of the last startup are kept so that a stuck recording can be
		/// rebuilt with the same settings.
		/// </summary>
		private ChannelTuning		currentTuning = null;
		private int					currentQuality = 0;

		/// <summary>
		/// Both timestamps start at MinValue, so the first status poll always runs the size check
		/// and writes the size log line.
		/// </summary>
		private DateTime			chunkLastCheckedAt = DateTime.MinValue;
		private DateTime			statusLastReportedAt = DateTime.MinValue;
		
		/// <summary>
		/// Chunk naming state. recordingChunkName is the recording path without its extension, and
		/// recordingChunkNumber is the suffix picked to avoid an existing file. previousLength is
		/// the file size seen at the last check.
		/// </summary>
		private	int					recordingChunkNumber = 0;
		private String				recordingChunkName;
		private String				recordingChunkExtension;
		private long				previousLength = 0;

		/// <summary>
		/// Non-zero once the graph has been registered in the Running Object Table. CloseInterfaces
		/// only tries to unregister when it is non-zero.
		/// </summary>
		private	int					rotCookie = 0;


		#endregion Variables

		#region Constructors
		/// <summary>
		/// Create a software recorder with default config.
		/// </summary>
		public SoftwareRecorder()
		{
			// The assembly version is read only so that it can go into the verbose log.
			String version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
			Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: SoftwareRecorder(version="+version+")");
			// The default configuration is given a reference back to this recorder.
			this.config = new SoftwareRecorderConfig(this);
		}
		
		/// <summary>
		/// Create a software recorder with supplied config.
		/// </summary>
		public SoftwareRecorder(SoftwareRecorderConfig config)
		{
			String version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
			Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: SoftwareRecorder(version="+version+", config=["+config.GetHashCode()+"])");
			this.config = config;
		}
		#endregion Constructors

		#region Destructors
		/// <summary>
		/// Exceptions are swallowed because an exception escaping a finalizer would terminate the
		/// process.
		/// </summary>
		~SoftwareRecorder()
		{
			try{ CloseInterfaces(); } catch{}
			try{ Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: ~SoftwareRecorder()"); } catch{}
		}
		#endregion

		#region startupVideo
		/// <summary>
		/// The build order matters. The graph and capture builder must exist before any filter is
		/// added. CreateCaptureDevices finds the tuner, so tuning can only come after it. Preview
		/// mode skips the encoders, muxer and sink entirely. Any failure releases everything built
		/// so far before rethrowing, so no half-built graph is left in the fields.
		/// </summary>
		private void StartupVideo( ChannelTuning channelTuning, bool previewMode, int quality )
		{
			Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: enter StartupVideo(channelTuning:={"+channelTuning.analogChannelNumber.ToString()+","+channelTuning.digitalTuningRequest+"}, previewMode:="+previewMode+")" );
			
			try
			{
				GetCaptureInterfaces();

				CreateCaptureDevices( previewMode, quality);

				if( previewMode == false)
				{
					GetRecordInterfaces();
					SetupRecordingGraph();
				}
			
				setTuning( channelTuning, previewMode);
			}
			catch
			{
				// A bare throw rethrows with the original stack, after the partial graph has been
				// torn down.
				CloseInterfaces();
				//reraise the exception.
				throw;
			}
			Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: exit StartupVideo");
		}
		
		/// <summary>
		/// Creates the filter graph and the capture graph builder from their CLSIDs, registers the
		/// graph in the ROT and attaches the builder to the graph. Everything else in the class
		/// works on these two objects.
		/// </summary>
		private void GetCaptureInterfaces()
		{
			Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: enter GetCaptureInterfaces()");

			Type tFilterGraph = null;
			Type tCaptureGraphBuilder2 = null;
			object obj = null;
			int hr;
			try
			{
				//Make a new FilterGraph.
				tFilterGraph = Type.GetTypeFromCLSID(Clsid.FilterGraph);
				// A null type means the CLSID is not registered on this machine.
				if (tFilterGraph == null)
					throw new NotImplementedException("DirectShow FilterGraph not installed/registered!");
				obj = Activator.CreateInstance(tFilterGraph);
				// obj is cleared once the field owns the object, so the finally block only
				// releases an instance that was created but never stored.
				graphBuilder = (IGraphBuilder) obj;
				obj = null;
			
				//Add the graph to the Running Object Table so it can be viewed with GraphEdit
				DsROT.AddGraphToRot(graphBuilder, out rotCookie);

				// Make a new Capture Graph
				tCaptureGraphBuilder2 = Type.GetTypeFromCLSID(Clsid.CaptureGraphBuilder2);
				if (tCaptureGraphBuilder2 == null)
					throw new NotImplementedException("DirectShow CaptureGraphBuilder2 not installed/registered!");
				obj = Activator.CreateInstance(tCaptureGraphBuilder2);
				capGraph = (ICaptureGraphBuilder2) obj;
				obj = null;
			
				// The builder must be attached to this graph before later RenderStream and
				// FindInterface calls, which search and connect within it.
				hr = capGraph.SetFiltergraph(graphBuilder);
				if (hr < 0)
				{
					currentStatus = RecordingStatus.NoSignal;
					Marshal.ThrowExceptionForHR(hr);
				}
			
				// The cast queries the graph object for IMediaControl, so Run and Stop act on this
				// same graph.
				mediaCtrl = (IMediaControl)graphBuilder;
			}
			finally
			{
				if (obj != null)
					Marshal.ReleaseComObject(obj);
				obj = null;
			}
			Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: exit GetCaptureInterfaces");
		}
		
		/// <summary>
		/// Binds the video capture device and sets its TV standard and output format from the
		/// quality profile. It then settles where audio comes from and sets the mixer mute state.
		/// Finally it applies the crossbar routings and locates the tuner. The obj variable is
		/// cleared after each hand-off, so the finally block releases only an object that no field
		/// owns.
		/// </summary>
		private void CreateCaptureDevices( bool previewMode, int quality )
		{
			Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: enter CreateCaptureDevices()");
			object obj = null;
			int hr;
			
			try
			{
				Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: CreateCaptureDevices-BindToObject(VideoDevice)");
				// The configured identifier is a moniker display name, and the bound object is
				// used as the capture filter.
				obj = Marshal.BindToMoniker( config.uniqueVideoDeviceIdentifier);
				capVideoFilter = obj as IBaseFilter;
				obj = null;

				Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: CreateCaptureDevices-IGraphBuilder.AddFilter(VideoFilter)");
				// The name given here is what QueryFilterInfo later returns in getPreviewGraph,
				// and that becomes the filter name in the PreviewGraph.
				hr = graphBuilder.AddFilter( capVideoFilter, "Video Capture Device");
				if (hr < 0)
				{
					currentStatus = RecordingStatus.NoSignal;
					Marshal.ThrowExceptionForHR(hr);
				}


				// set the video standard from UI
				IAMAnalogVideoDecoder pVideoDecoder = capVideoFilter as IAMAnalogVideoDecoder;
				// Only devices exposing the analog decoder interface get a standard, and it is
				// written only when it differs from the current one.
				if( pVideoDecoder != null )
				{
					AnalogVideoStandard videoStandard;
					pVideoDecoder.get_TVFormat(out videoStandard);
					if( videoStandard != config.videoStandard )
					{
						Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: CreateCaptureDevices-IAMAnalogVideoDecoder.TVFormat="+config.videoStandard.ToString());
						pVideoDecoder.put_TVFormat(config.videoStandard);
					}
					pVideoDecoder = null;
				}
				
				// get a quality profile
				String qualityName = Enum.GetName(typeof(ScheduledRecording_Quality), quality);
				Quality qualityProfile = config.qualityProfiles[qualityName] as Quality;
				if( qualityProfile != null )
				{
					Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: CreateCaptureDevices-QualityProfile("+qualityName+")="+qualityProfile.colorSpace+"@"+qualityProfile.width+"x"+qualityProfile.height);

					// The format is applied to the pin that will actually be used: the preview pin
					// in preview mode, the capture pin when recording.
					string pinName = previewMode ? config.uniqueVideoDevicePreview : config.uniqueVideoDeviceCapture;
					IPin mPin;
					hr = DsUtils.FindPin( capVideoFilter, PinDirection.Output, pinName, out mPin);
					if (hr < 0)
					{
						currentStatus = RecordingStatus.NoSignal;
						Marshal.ThrowExceptionForHR(hr);
					}
					IAMStreamConfig pConfig = mPin as IAMStreamConfig;
					
					// format before
					DsUtils.DsAMMediaType videoFormat;
					DsUtils.GetFormat( pConfig, out videoFormat);
					Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: CreateCaptureDevices-format before: "+GuidHelper.GetGuidName(typeof(MediaSubType),videoFormat.MediaType.subType)+"@"+videoFormat.videoInfoHeader.BmiHeader.Width+"x"+videoFormat.videoInfoHeader.BmiHeader.Height);
					
					// override format
					videoFormat.MediaType.subType = GuidHelper.GetGuidValue(typeof(MediaSubType), qualityProfile.colorSpace);
					videoFormat.videoInfoHeader.BmiHeader.Width = qualityProfile.width;
					videoFormat.videoInfoHeader.BmiHeader.Height = qualityProfile.height;
					DsUtils.SetFormat( pConfig, videoFormat);
					
					// format after
					DsUtils.GetFormat( pConfig, out videoFormat);
					Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: CreateCaptureDevices-format after: "+GuidHelper.GetGuidName(typeof(MediaSubType),videoFormat.MediaType.subType)+"@"+videoFormat.videoInfoHeader.BmiHeader.Width+"x"+videoFormat.videoInfoHeader.BmiHeader.Height);
					Marshal.ReleaseComObject( mPin );
				}
				else
				{
					Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: CreateCaptureDevices-QualityProfile("+qualityName+")=default");
				}
				// Stored so that a stuck-recording restart uses the same quality.
				currentQuality = quality;			// remember for later

				// capAudio is true only in preview mode when the audio is not rendered in the
				// preview graph. In that case the separate audio device is neither bound nor
				// added, and the mixer is later unmuted so the sound still plays. For example,
				// previewMode true with audioRendersInPreview false gives capAudio true.
				bool capAudio;
				// An audio identifier that matches the video device, or is empty, means audio
				// comes from the video filter itself, so no second device is bound.
				if( config.uniqueAudioDeviceIdentifier == config.uniqueVideoDeviceIdentifier
					|| config.uniqueAudioDeviceIdentifier.Length == 0 )
				{
					Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: CreateCaptureDevices-AudioInputDevice is VideoInputDevice");
					capAudioFilter = capVideoFilter;
				}
				else
				{
					//we do not add or config ourselves to other audio devices, so we do stuff here
					capAudio = previewMode && !config.audioRendersInPreview;
					if( capAudio == false )
					{
						Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: CreateCaptureDevices-BindToObject(AudioDevice)");
						obj = Marshal.BindToMoniker( config.uniqueAudioDeviceIdentifier);
						capAudioFilter = obj as IBaseFilter;
						obj = null;
					
						Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: CreateCaptureDevices-IGraphBuilder.AddFilter(AudioFilter)");
						hr = graphBuilder.AddFilter( capAudioFilter, "Audio Capture Device");
						if (hr < 0)
						{
							currentStatus = RecordingStatus.NoSignal;
							Marshal.ThrowExceptionForHR(hr);
						}
				
						// Set audio pin (used when video input device is used for input instead of the audio crossbar)
						if( config.uniqueAudioDeviceSource!=null && config.uniqueAudioDeviceSource.Length > 0)
						{
							Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: CreateCaptureDevices-GetAudioPins");
							ArrayList audPins;
							hr = DsUtils.GetPins( capAudioFilter, PinDirection.Input, out audPins);
							if (hr < 0)
							{
								currentStatus = RecordingStatus.NoSignal;
								Marshal.ThrowExceptionForHR(hr);
							}
							if( audPins != null )
							{
								Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: CreateCaptureDevices-EnableAudioPin("+config.uniqueAudioDeviceSource+")");
								// turn on the correct audio input
								foreach( DsUtils.DsPin pin in audPins )
								{
									bool capture = pin.Name == config.uniqueAudioDeviceSource;
									Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: SetAudioCapturePinState-"+pin.Name+".Enable="+capture.ToString());
									((IAMAudioInputMixer) pin.Pin).put_Enable( capture );
									pin.Dispose();
								}
							}
						}
												
						// Connect the pipeline pins with the audio input device pins
						if( config.videoIsAudioSource )
						{
							Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: CreateCaptureDevices-RenderStream(Video->Audio)");
							Guid preview = Guid.Empty;
							Guid capture = Guid.Empty;
							hr = capGraph.RenderStream( 
								ref preview, 
								ref capture,
								capVideoFilter,
								null,
								capAudioFilter);	
							if (hr < 0)
							{
								currentStatus = RecordingStatus.NoSignal;
								Marshal.ThrowExceptionForHR(hr);
							}			
						}					
					}
					
					
					// If we have an audio source, enforce some audio settings
					if( config.uniqueAudioDeviceSource!=null && config.uniqueAudioDeviceSource.Length > 0)
					{
						try
						{
							SetAudioPreviewPinState( capAudio || config.commonRecordingPlaybackMixer );
						}
						catch( Exception ex )
						{
							Logger.Verbose("RecorderConfig["+this.GetHashCode()+"]: CreateCaptureDevices-failed to SetAudioPreviewPinState: "+ex.ToString());
						}
					}					
				}
						
				#region Override Crossbar Routings
				// The routing string holds one group per crossbar, separated by ';'. Each group
				// lists "input-output" pin index pairs separated by ','. Given "0-1,5-0;2-0", the
				// crossbar nearest the capture filter routes input 0 to output 1 and input 5 to
				// output 0. The next crossbar upstream then routes input 2 to output 0.
				// Non-numeric indices make Convert.ToInt32 throw.
				if( config.crossbarRoutings.Length > 0 ) 
				{
		
					String[] xRoutings = config.crossbarRoutings.Split(';');
					// Each crossbar found becomes the start of the next search, so successive
					// groups apply to crossbars further upstream.
					IBaseFilter currentFilter = capVideoFilter;
						
					foreach (String xRouting in xRoutings)
					{
						Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: CreateCaptureDevices-FindInterface(IAMCrossbar)");
						Guid cat = LookOnly.Upstream;
						Guid type = Guid.Empty;
						Guid riid = typeof(IAMCrossbar).GUID;
						hr = capGraph.FindInterface( ref cat, ref type, currentFilter, ref riid, out obj);
						if (hr < 0)
						{
							currentStatus = RecordingStatus.NoSignal;
							Marshal.ThrowExceptionForHR(hr);
						}
						// Kept in the list so that CloseInterfaces releases it.
						crossbars.Add( obj );
						IAMCrossbar xBar = obj as IAMCrossbar;
						obj = null;
						currentFilter = xBar as IBaseFilter;
											
						Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: CreateCaptureDevices-Crossbar.Route");
						String[] xDefs = xRouting.Split(',');
						foreach( String xDef in xDefs )
						{
							String[] xSplits = xDef.Split('-');
							// The left number is the input pin and the right number is the output
							// pin, matching Route(output, input) and get_IsRoutedTo(output, out
							// input).
							int pinLeft = Convert.ToInt32(xSplits[0]);
							int pinRight = Convert.ToInt32(xSplits[1]);
							int currentRoutedPin;
							hr = xBar.get_IsRoutedTo( pinRight, out currentRoutedPin );
							if (hr < 0)
							{
								currentStatus = RecordingStatus.NoSignal;
								Marshal.ThrowExceptionForHR(hr);
							}
							// A route is changed only when the output is not already fed from the
							// wanted input.
							if( currentRoutedPin != pinLeft )
							{
								Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: CreateCaptureDevices-Crossbar.Route("+pinLeft+"->"+pinRight+")");
								hr = xBar.Route(pinRight, pinLeft);	
								if (hr < 0)
								{
									currentStatus = RecordingStatus.NoSignal;
									Marshal.ThrowExceptionForHR(hr);
								}
							}
						}
					}
				}
				else
				{
					Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: CreateCaptureDevices-Not doing Crossbar.Route");
				}
				#endregion Override Crossbar Routings

				#region Get Tuner
				// The tuner is searched for upstream of the capture filter. Without a tuning type
				// the tuner field stays null, and setTuning returns before using it.
				if( config.tuningType != TunerInputType.None )
				{
					Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: CreateCaptureDevices-FindInterface(IAMTVTuner)");
					Guid cat = LookOnly.Upstream;
					Guid type = Guid.Empty;
					Guid riid = typeof(IAMTVTuner).GUID;
					hr = capGraph.FindInterface( ref cat, ref type, capVideoFilter, ref riid, out obj);
					if (hr < 0)
					{
						currentStatus = RecordingStatus.NoSignal;
						Marshal.ThrowExceptionForHR(hr);
					}
					tuner = obj as IAMTVTuner;
					obj = null;
				}
				else
				{
					Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: CreateCaptureDevices-Not doing FindInterface(IAMTVTuner)");
				}
				#endregion
			}
			finally
			{
				if (obj != null)
					Marshal.ReleaseComObject(obj);
				obj = null;
			}
		}
		
		/// <summary>
		/// Finds a Windows mixer control in four steps: the mixer, its first line whose target is
		/// wave-out, the source named by uniqueAudioDeviceMixer, and that source's first Mute
		/// control. The mute is then set to the opposite of enabled. Each step logs all candidates
		/// before picking one, and throws a plain Exception when nothing matches. Both callers
		/// catch and log that exception.
		/// </summary>
		private void SetAudioPreviewPinState( bool enabled )
		{			
			// get the name of the util mixer target from the audio source name configured
			String mixerNameToFind = config.uniqueAudioDeviceIdentifier;
			// The mixer name is the last backslash-separated part of the audio identifier, with "
			// input" replaced by " output". For example, "...\Card A input" becomes "Card A
			// output". An identifier with no backslash is used whole.
			String[] mixerSplits = mixerNameToFind.Split('\\');
			mixerNameToFind = mixerSplits[mixerSplits.Length-1].Replace(" input", " output");
			Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: SetAudioPreviewPinState(mixerName="+mixerNameToFind+", enabled="+enabled.ToString()+")");
			
			// find all mixers of the required name
			Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: SetAudioPreviewPinState-WmMixer.GetMixers");
			ArrayList wmMixers = WmMixer.GetMixers();
			WmMixer wmTargetMixer = null;
			if( wmMixers != null )
			{
				foreach( WmMixer wmMixer in wmMixers )
				{
					Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: SetAudioPreviewPinState-found mixer: "+wmMixer.Name);
				}
				
				foreach( WmMixer wmMixer in wmMixers )
				{
					if( wmMixer.Name == mixerNameToFind )
					{
						wmTargetMixer = wmMixer;
						break;
					}
				}
			}
			if( wmTargetMixer == null ) 
				throw new Exception("Could not find audio mixer device!");
			
			// find first destination of the correct type for this mixer
			// get lines for this mixer, W98SE it is source lines not destination lines
			Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: SetAudioPreviewPinState-mixer("+wmTargetMixer.Name+").GetLines");
			ArrayList wmLines = wmTargetMixer.GetLines();
			WmLine wmTargetLine = null;
			if( wmLines != null )
			{
				foreach( WmLine wmLine in wmLines )
				{
					Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: SetAudioPreviewPinState-found line: "+wmLine.Name+", targetName="+wmLine.Target.Name+", targetType="+wmLine.Target.Type.ToString());
				}
				
				foreach( WmLine wmLine in wmLines )
				{
					if( wmLine.Target.Type == MixerLine_TargetType.Waveout )
					{
						wmTargetLine = wmLine;
						break;
					}
				}
			}
			if( wmTargetLine == null ) 
				throw new Exception("Could not find audio mixer line!");
			
			// find the correct source line for this mixer
			// get lines for this mixer, W98SE it is source lines not destination lines
			Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: SetAudioPreviewPinState-line("+wmTargetLine.Name+").GetSources");
			ArrayList wmSources = wmTargetLine.GetSources();
			WmSource wmTargetSource = null;
			if( wmSources != null )
			{
				foreach( WmSource wmSource in wmSources )
				{
					Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: SetAudioPreviewPinState-found source: "+wmSource.Name+", targetName="+wmSource.Target.Name+", targetType="+wmSource.Target.Type.ToString());
				}
				
				foreach( WmSource wmSource in wmSources )
				{
					if( wmSource.Name == config.uniqueAudioDeviceMixer )
					{
						wmTargetSource = wmSource;
						break;
					}
				}
			}
			if( wmTargetSource == null )
				throw new Exception("Could not find audio mixer source!");
			
			// find the correct line control for this source
			// get line controls for this source
			Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: SetAudioPreviewPinState-source("+wmTargetSource.Name+").GetLineControls");
			ArrayList wmLineControls = wmTargetSource.GetLineControls();
			WmLineControl wmTargetLineControl = null;
			if( wmLineControls != null )
			{
				foreach( WmLineControl wmLineControl in wmLineControls )
				{
					Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: SetAudioPreviewPinState-found linecontrol: "+wmLineControl.Name+", type="+wmLineControl.ControlType.ToString());
				}
				
				foreach( WmLineControl wmLineControl in wmLineControls )
				{
					if( wmLineControl.ControlType == MixerLineControl_ControlType.Mute )
					{
						wmTargetLineControl = wmLineControl;
						break;
					}
				}
			}
			if( wmTargetLineControl == null ) 
				throw new Exception("Could not find audio mixer line control !");
			
			Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: SetAudioPreviewPinState-lineControl("+wmTargetLineControl.Name+").SetValue="+(!enabled).ToString());
			// enabled true clears the mute, and enabled false sets it.
			wmTargetLineControl.Value = !enabled;
		}
		
		/// <summary>
		/// Creates the record-only filters. The file writer sink comes from its CLSID, and the
		/// video encoder, audio encoder and muxer are bound from configured monikers. It is called
		/// only outside preview mode, before SetupRecordingGraph adds these filters to the graph.
		/// </summary>
		private void GetRecordInterfaces()
		{
			Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: enter GetRecordInterfaces()");
			object obj = null;
			Type tVideoEncoder = null;
			Type tAudioEncoder = null;
			Type tMux = null;
			Type tSink = null;
			try
			{
				Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: GetRecordInterfaces-CreateInstance(GBPVR.Writer)");
				tSink = Type.GetTypeFromCLSID( DShowNET.GBPVR.Clsid_GBPVR.Writer );
				if (tSink == null)
					throw new NotImplementedException("DirectShow GB-PVR Writer not installed/registered!");
				obj = Activator.CreateInstance(tSink);
				// The sink is held as IFileSinkFilter because it is later used for SetFileName and
				// GetCurFile. It is cast to IBaseFilter when added to the graph.
				sink = (IFileSinkFilter) obj;
				obj = null;

				Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: GetRecordInterfaces-BindToObject(VideoEncoder)");
				obj = Marshal.BindToMoniker(config.uniqueVideoEncoderIdentifier);
				videoEncoder = obj as IBaseFilter;
				obj = null;

				Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: GetRecordInterfaces-BindToObject(AudioEncoder)");
				obj = Marshal.BindToMoniker(config.uniqueAudioEncoderIdentifier);
				audioEncoder = obj as IBaseFilter;
				obj = null;

				Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: GetRecordInterfaces-BindToObject(Muxer)");
				obj = Marshal.BindToMoniker(config.uniqueMuxerIdentifier);
				mux = obj as IBaseFilter;
				obj = null;
			}
			finally
			{
				if (obj != null)
					Marshal.ReleaseComObject(obj);
				obj = null;
			}
			Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: exit GetRecordInterfaces");
		}

		/// <summary>
		/// Adds the encoders, muxer and sink to the graph. RenderStream then joins each capture
		/// filter through its encoder into the muxer, video first, then audio. Last, the muxer's
		/// first output pin is rendered, so the graph connects it onward, trying filters already in
		/// the graph, such as the sink, first.
		/// </summary>
		private void SetupRecordingGraph()
		{
			Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: enter SetupGraph()");
			int hr;
			IPin pin = null;
			object obj = null;
			try
			{
				Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: SetupGraph-AddFilter(VideoEncoder)");
				hr = graphBuilder.AddFilter( videoEncoder, "Video Encoder");
				if (hr < 0)
				{
					currentStatus = RecordingStatus.NoSignal;
					Marshal.ThrowExceptionForHR(hr);
				}

				Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: SetupGraph-AddFilter(AudioEncoder)");
				hr = graphBuilder.AddFilter( audioEncoder, "Audio Encoder");
				if (hr < 0)
				{
					currentStatus = RecordingStatus.NoSignal;
					Marshal.ThrowExceptionForHR(hr);
				}

				// A muxer exposing the IMoonlightConfig interface is configured before it is added
				// to the graph.
				if( mux as DShowNET.Moonlight.IMoonlightConfig != null )
				{
					Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: SetupGraph-ConfigureMoonlightMux(Muxer)");
					DShowNET.Moonlight.Moonlight.ConfigureMoonlightMux((DShowNET.Moonlight.IMoonlightConfig)mux);				
				}

				Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: SetupGraph-AddFilter(Muxer)");
				hr = graphBuilder.AddFilter( mux, "Muxer");
				if (hr < 0)
				{
					currentStatus = RecordingStatus.NoSignal;
					Marshal.ThrowExceptionForHR(hr);
				}

				Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: SetupGraph-AddFilter(Sink)");
				hr = graphBuilder.AddFilter( sink as IBaseFilter, null);
				if (hr < 0)
				{
					currentStatus = RecordingStatus.NoSignal;
					Marshal.ThrowExceptionForHR(hr);
				}

				Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: SetupGraph-RenderStream(Video)");
				// The pin categories come from the configuration, so they choose which capture pin
				// feeds the encoder.
				Guid cat = config.uniqueVideoDeviceCaptureCategory;
				Guid type = MediaType.Video;
				hr = capGraph.RenderStream( 
					ref cat, 
					ref type, 
					capVideoFilter,
					videoEncoder,
					mux);
				if (hr < 0)
				{
					currentStatus = RecordingStatus.NoSignal;
					Marshal.ThrowExceptionForHR(hr);
				}			

				Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: SetupGraph-RenderStream(Audio)");
				cat = config.uniqueAudioDeviceCaptureCategory;
				type = MediaType.Audio;
				// The audio stream starts from capAudioFilter, which may be the video capture
				// filter when no separate audio device is configured.
				hr = capGraph.RenderStream( 
					ref cat, 
					ref type, 
					capAudioFilter,
					audioEncoder,
					mux);
				if (hr < 0)
				{
					currentStatus = RecordingStatus.NoSignal;
					Marshal.ThrowExceptionForHR(hr);
				}
			
				Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: SetupGraph-GetPin(Muxer.Output)");
				// Index 0 selects the muxer's first output pin. The pin is released in the finally
				// block.
				hr = DsUtils.GetPin(mux, PinDirection.Output, 0, out pin);
				if (hr < 0)
				{
					currentStatus = RecordingStatus.NoSignal;
					Marshal.ThrowExceptionForHR(hr);
				}
				Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: SetupGraph-Render(Muxer.Output)");
				hr = graphBuilder.Render(pin);
				if (hr < 0)
				{
					currentStatus = RecordingStatus.NoSignal;
					Marshal.ThrowExceptionForHR(hr);
				}
			}
			finally
			{
				if (pin != null)
					Marshal.ReleaseComObject( pin );
				pin = null;

				if (obj != null)
					Marshal.ReleaseComObject(obj);
				obj = null;
			}
			Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: exit SetupGraph");
		}
		
		/// <summary>
		/// Called on startup failure, on a stuck-recording restart, from stopRecording and from the
		/// finalizer. Each release sits in its own try block so one failure does not stop the rest.
		/// Each field is set to null afterwards, so a repeated call skips what was already
		/// released. The graph is stopped before its filters are released.
		/// </summary>
		private void CloseInterfaces()
		{
			Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: enter CloseInterfaces()");
			try
			{
				if ( rotCookie != 0)
					DsROT.RemoveGraphFromRot( ref rotCookie );
			}
			catch{}

			try 
			{
				if(mediaCtrl != null)
					mediaCtrl.Stop();
				mediaCtrl = null;
			}
			catch{}

			try 
			{
				if( capGraph != null)
					Marshal.ReleaseComObject(capGraph);
				capGraph = null;
			}
			catch{}

			try
			{
				if(pGraphBuilder != IntPtr.Zero)
					Marshal.Release(pGraphBuilder);
				pGraphBuilder = IntPtr.Zero;
			}	
			catch{}

			try 
			{
				if( graphBuilder != null )
					Marshal.ReleaseComObject( graphBuilder ); 
				graphBuilder = null;
			}
			catch{}

			try
			{
				// When audio and video share one filter, only the audio branch below releases it.
				if( capVideoFilter != null && capVideoFilter != capAudioFilter)
					Marshal.ReleaseComObject( capVideoFilter ); 
				capVideoFilter = null;
			}
			catch{}

			try
			{
				if( capAudioFilter != null)
					Marshal.ReleaseComObject( capAudioFilter ); 
				capAudioFilter = null;
			}
			catch{}

			// The loop walks a clone because removing from the ArrayList being enumerated would
			// throw InvalidOperationException.
			foreach ( Object obj in ((ArrayList)crossbars.Clone()) )
			{
				try
				{
					Marshal.ReleaseComObject( obj );
					crossbars.Remove( obj );
				}
				catch{}
			}

			try
			{
				if ( tuner != null)
					Marshal.ReleaseComObject( tuner );
				tuner = null;
			}
			catch{}

			try
			{
				if ( sink != null)
					Marshal.ReleaseComObject( sink );
				sink = null;
			}
			catch{}

			try 
			{
				if ( videoEncoder != null)
					Marshal.ReleaseComObject( videoEncoder );
				videoEncoder = null;
			}
			catch{}

			try 
			{
				if ( audioEncoder != null)
					Marshal.ReleaseComObject( audioEncoder );
				audioEncoder = null;
			}
			catch{}

			try
			{
				if ( mux != null)
					Marshal.ReleaseComObject( mux );
				mux = null;
			}
			catch{}

			Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: exit CloseInterfaces");
		}
		#endregion
		
		#region record and tuning helpers
		/// <summary>
		/// Resets the chunk state and splits the path into base name and extension. It then picks
		/// the first free name by appending "-N" before giving it to the sink. If "show.mpg" and
		/// "show-1.mpg" both exist, the sink writes "show-2.mpg". The sink must already exist, so
		/// this works only after a record-mode startup.
		/// </summary>
		private void setSinkFileName( String fileName)
		{
			Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: enter setSinkFileName(fileName:="+fileName+")" );
			int hr;

			// A length of -1 can never equal a real file length, so the first stuck check after a
			// new file always just records the size.
			previousLength = -1;
			recordingChunkNumber = 0;
			recordingChunkExtension = Path.GetExtension(fileName);
			// Path.GetExtension returns an empty string when there is no extension, so the base
			// name is then the whole path.
			recordingChunkName = fileName.Substring(0,fileName.Length-recordingChunkExtension.Length);

			while( File.Exists(fileName) )						// already exists
			{
				recordingChunkNumber++;
				fileName = recordingChunkName + "-" + recordingChunkNumber + recordingChunkExtension;
			}

			hr = sink.SetFileName( fileName, null);
			if (hr < 0)
			{
				currentStatus = RecordingStatus.NoSignal;
				Marshal.ThrowExceptionForHR(hr);
			}
			Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: exit setSinkFileName");
		}

		/// <summary>
		/// Puts the tuner into TV mode and sets the country code, the input type of input 0 and the
		/// channel. Each property is written only when the current value differs. HRESULTs from
		/// these tuner calls are only logged, never thrown. The channel is always written when
		/// recording or when tuneTwice is set. In preview it is written only if the channel
		/// changes.
		/// </summary>
		private void setTuning( ChannelTuning channelTuning, bool previewMode )
		{
			int hr;
			AMTunerModeType mode, currentMode;
			int currentCountryCode;
			TunerInputType currentTunerInput;
			int currentChannel, currentVideoSubChannel, currentAudioSubChannel;
			
			Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: enter setTuning(channelTuning:={"+channelTuning.analogChannelNumber.ToString()+","+channelTuning.digitalTuningRequest+"})" );
			
			// Stored before the None return and any tuner call, so a stuck-recording restart
			// always has a tuning to start from.
			currentTuning = channelTuning;
			
			if( config.tuningType == TunerInputType.None )
			{
				Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: setTuning-tuningType is None");
				Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: exit setTuning");
				return;
			}
			
			if( config.fixedChannel != 0 )
			{
				// This writes into the caller's ChannelTuning object. currentTuning refers to the
				// same object, so later restarts also use the fixed channel.
				channelTuning.analogChannelNumber = config.fixedChannel;
				Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: setTuning-fixedChannel overides to "+channelTuning.analogChannelNumber.ToString());
			}
			
			mode = AMTunerModeType.TV;
			hr = tuner.get_Mode(out currentMode);
			if( currentMode != mode )
			{
				Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: setTuning-IAMTVTuner.Mode="+currentMode.ToString()+"->"+mode.ToString());
				hr = tuner.put_Mode( mode );
				Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: setTuning-put_Mode()="+hr);
			}
			
			hr = tuner.get_CountryCode(out currentCountryCode);
			if( currentCountryCode != config.countryCode )
			{
				Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: setTuning-IAMTVTuner.CountryCode="+currentCountryCode+"->"+config.countryCode);
				hr = tuner.put_CountryCode( config.countryCode );
				Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: setTuning-put_CountryCode()="+hr);
			}
			
			hr = tuner.get_InputType( 0, out currentTunerInput );
			if( currentTunerInput != config.tuningType )
			{
				Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: setTuning-IAMTVTuner.InputType="+currentTunerInput+"->"+config.tuningType);
				hr = tuner.put_InputType( 0, config.tuningType );
				Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: setTuning-put_InputType()="+hr);
			}
			
			hr = tuner.get_Channel( out currentChannel, out currentVideoSubChannel, out currentAudioSubChannel );
			// Re-tuning is forced for recordings and for tuneTwice, even when the tuner already
			// reports the wanted channel.
			if(currentChannel != channelTuning.analogChannelNumber || previewMode == false || config.tuneTwice == true )
			{
				Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: setTuning-IAMTVTuner.Channel="+currentChannel+"->"+channelTuning.analogChannelNumber);
				hr = tuner.put_Channel( channelTuning.analogChannelNumber, AMTunerSubChannel.Default, AMTunerSubChannel.Default);
				Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: setTuning-put_Channel()="+hr);
				
				// tune again if configured
				if(config.tuneTwice == true )
				{
					hr = tuner.get_Channel( out currentChannel, out currentVideoSubChannel, out currentAudioSubChannel );
					Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: setTuning-IAMTVTuner.Channel="+currentChannel+"->"+channelTuning.analogChannelNumber);
					hr = tuner.put_Channel( channelTuning.analogChannelNumber, AMTunerSubChannel.Default, AMTunerSubChannel.Default);
					Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: setTuning-put_Channel()="+hr);
				}
			}
			Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: exit setTuning");
		}
		#endregion
		
		#region IRecordingSource
		/// <summary>
		/// The config parameter hides the field, which is why the field is reached through
		/// this.config. minutes and useStreamBufferEngineIfAvailable are only logged. The file name
		/// must be set on the sink before Run, because the sink is built without one.
		/// </summary>
		public override void startRecording( IRecordingSourceConfiguration config, int qualityLevel, string filename, ChannelTuning channelTuning, int minutes, Boolean useStreamBufferEngineIfAvailable )
		{
			int hr;
			Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: enter startRecording(qualityLevel:="+qualityLevel+",filename:="+filename+",channelTuning:={"+channelTuning.analogChannelNumber.ToString()+","+channelTuning.digitalTuningRequest+"},minutes:="+minutes+",useStreamBufferEngineIfAvailable:="+useStreamBufferEngineIfAvailable+")" );
			StartupVideo( channelTuning, false, qualityLevel);

			setSinkFileName( filename );
			
			Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: startRecording-IMediaControl.Run");
			hr = mediaCtrl.Run();
			if (hr < 0)
			{
				currentStatus = RecordingStatus.NoSignal;
				Marshal.ThrowExceptionForHR(hr);
			}

			// With startRecordTwice, the freshly running graph is stopped and run again before the
			// status becomes OK.
			if(this.config.startRecordTwice)
			{
				hr = mediaCtrl.Stop();
				if (hr < 0)
				{
					currentStatus = RecordingStatus.NoSignal;
					Marshal.ThrowExceptionForHR(hr);
				}
								
				hr = mediaCtrl.Run();
				if (hr < 0)
				{
					currentStatus = RecordingStatus.NoSignal;
					Marshal.ThrowExceptionForHR(hr);
				}
			}

			// The status becomes OK only after every build and run step succeeded. A failure
			// throws out of this method before this line.
			currentStatus = RecordingStatus.OK;
			Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: exit startRecording");
		}
		
		/// <summary>
		/// Switches output to a new file without rebuilding the graph. It stops the graph, names
		/// the new file, retunes in record mode and runs again. A graph from startRecording must
		/// exist, since mediaCtrl and the sink are used directly.
		/// </summary>
		public override void startNewFile( string filename, ChannelTuning channelTuning )
		{
			int hr;

			Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: enter startNewFile(filename:="+filename+", channelTuning:={"+channelTuning.analogChannelNumber.ToString()+","+channelTuning.digitalTuningRequest+"})" );
			
			hr = mediaCtrl.Stop();
			if (hr < 0)
			{
				currentStatus = RecordingStatus.NoSignal;
				Marshal.ThrowExceptionForHR(hr);
			}

			setSinkFileName( filename );

			setTuning( channelTuning, false );

			hr = mediaCtrl.Run();
			if (hr < 0)
			{
				currentStatus = RecordingStatus.NoSignal;
				Marshal.ThrowExceptionForHR(hr);
			}

			Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: exit startNewFile");
		}
		
		/// <summary>
		/// Polled by the caller. At most once every stuckTimeout seconds, it compares the sink's
		/// current file size with the size from the previous check. With stuckTimeout 30, one check
		/// stores the size, and a check over 30 seconds later with the same size treats the
		/// recording as stuck. It then tears down and rebuilds the graph into a new chunk. If that
		/// rebuild throws, the exception leaves this method and the sink stays null, so later polls
		/// skip the check.
		/// </summary>
		public override RecordingStatus getRecordingStatus()
		{
			String finalFileName;
			AMMediaType mediaType;
			
			if( sink != null )
			{
				// only check chunk every stuckTimeout sec
				if( DateTime.Now > chunkLastCheckedAt.AddSeconds(config.stuckTimeout) )
				{
					chunkLastCheckedAt = DateTime.Now;
					sink.GetCurFile( out finalFileName, out mediaType );
					FileInfo finalFile = new System.IO.FileInfo(finalFileName);
					// Whole megabytes, used only in the log line. For example, 5,500,000 bytes
					// logs as 5 MB.
					long realFilesize = finalFile.Length/1024/1024;
					
					// report status at 50sec
					if( DateTime.Now > statusLastReportedAt.AddSeconds(50))
					{
						statusLastReportedAt = DateTime.Now;
						Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: getRecordingStatus, currentStatus="+currentStatus.ToString()+", file length="+realFilesize.ToString("#,##0")+" MB");
					}
					
					if( finalFile.Length == previousLength )
					{
						Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: getRecordingStatus-recording stuck");
						
						Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: getRecordingStatus-IMediaControl.Stop");
						int hr;
						try
						{
							hr = mediaCtrl.Stop();
							if (hr < 0)
							{
								currentStatus = RecordingStatus.NoSignal;
								Marshal.ThrowExceptionForHR(hr);
							}
						}
						catch( Exception ex)
						{
							Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: getRecordingStatus-catch: "+ex.ToString());
						}
						
						// The stuck graph is fully released before being rebuilt. CloseInterfaces
						// also clears the sink, which StartupVideo creates again in record mode.
						CloseInterfaces();

						// delete the empty stuck file if there is one
						if( finalFile.Length == 0 )
						{
							try
							{
								File.Delete( finalFileName );
								Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: getRecordingStatus-DeleteEmptyFile");
							}
							catch( Exception ex)
							{
								Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: getRecordingStatus-DeleteEmptyFile: "+ex.ToString());
							}

						}
						
						StartupVideo( currentTuning, false, currentQuality);
						
						// next recording into new chunk file
						setSinkFileName( recordingChunkName + recordingChunkExtension );
												
						Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: getRecordingStatus-IMediaControl.Run");
						hr = mediaCtrl.Run();
						if (hr < 0)
						{
							currentStatus = RecordingStatus.NoSignal;
							Marshal.ThrowExceptionForHR(hr);
						}
					}
					else
					{
						previousLength = finalFile.Length;
					}
				}
			}

			return currentStatus;
		}
		
		/// <summary>
		/// Stop the current recording graph.
		/// </summary>
		public void Poke()
		{
			int hr;
			hr = mediaCtrl.Stop();
			if (hr < 0)
			{
				Marshal.ThrowExceptionForHR(hr);
			}
		}
		
		/// <summary>
		/// Mutes the configured mixer source again when a separate audio device with a named source
		/// is used. It then stops the graph if there is one and releases every interface. The
		/// status becomes Stopped only when a graph existed. A failed Stop is logged instead of
		/// thrown, so the release still happens.
		/// </summary>
		public override void stopRecording()
		{
			Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: enter stopRecording()");

			// Clear audio enable restored
			if( config.uniqueAudioDeviceIdentifier != config.uniqueVideoDeviceIdentifier
				&& config.uniqueAudioDeviceSource!=null && config.uniqueAudioDeviceSource.Length > 0)
			{
				try
				{
					// Passing false sets the mute on the mixer source.
					SetAudioPreviewPinState( false );
				}
				catch( Exception ex )
				{
					Logger.Verbose("RecorderConfig["+this.GetHashCode()+"]: stopRecording-failed to SetAudioPreviewPinState: "+ex.ToString());
				}
			}
			
			if( mediaCtrl != null )
			{
				try
				{
					int hr = mediaCtrl.Stop();
					if (hr < 0)
					{
						Marshal.ThrowExceptionForHR(hr);
					}
				}
				catch( Exception ex)
				{
					Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: stopRecording-catch: "+ex.ToString() );
				}
				currentStatus = RecordingStatus.Stopped;
			}
			
			CloseInterfaces();

			Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: exit stopRecording");
		}
		
		/// <summary>
		/// Returns the file the sink is writing now, which after a stuck-recording restart is the
		/// latest chunk. It needs the sink, which stopRecording releases.
		/// </summary>
		public override String getFinalFileName()
		{
			Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: enter getFinalFileName()");
			String finalFileName;
			AMMediaType mediaType;
			sink.GetCurFile( out finalFileName, out mediaType );
			Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: exit getFinalFileName, return "+finalFileName);
			return finalFileName;
		}
		
		#region FM
		/// <summary>
		/// FM recording is reported as unsupported, and startFMRecording below throws if called
		/// anyway.
		/// </summary>
		public override Boolean canRecordFMRadio()
		{
			Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: canRecordFMRadio, return false");
			return false;
		}
		
		public override void startFMRecording( String filename, int freq)
		{
			Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: startFMRecording, throw NotImplementedException");
			throw new NotImplementedException("Currently not implemented");
		}
		#endregion FM
		
		/// <summary>
		/// Combines the class name with the capture source id. For example, id 3 gives
		/// "SoftwareRecorder:3".
		/// </summary>
		public override String getUniqueDeviceIdentifier()
		{
			return this.GetType().Name+":"+this.config.captureSourceOID;
		}
		#endregion IRecordingSource
		
		#region IPreview
		
		/// <summary>
		/// Builds the graph in preview mode, with no encoders, muxer or sink, and the LiveTVPreview
		/// quality. It returns the raw graph pointer together with the filter and pin names the
		/// caller needs to find the preview and audio pins. The video filter serves as both the
		/// capture and the preview source.
		/// </summary>
		public override PreviewGraph getPreviewGraph( ChannelTuning channelTuning )
		{
			Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: enter getPreviewGraph(channelTuning:={"+channelTuning.analogChannelNumber.ToString()+","+channelTuning.digitalTuningRequest+"})");

			StartupVideo( channelTuning, true, (int)ScheduledRecording_Quality.LiveTVPreview);
			
			Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: getPreviewGraph-GetComInterfaceForObject:IGraphBuilder");
			// This pointer carries its own reference, which CloseInterfaces releases through
			// pGraphBuilder.
			pGraphBuilder = Marshal.GetComInterfaceForObject(graphBuilder, typeof(IGraphBuilder));

			FilterInfo videoFilterInfo = new FilterInfo();
			Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: getPreviewGraph-VideoFilter:QueryFilterInfo");
			int hr = capVideoFilter.QueryFilterInfo(videoFilterInfo);
			if (hr < 0)
			{
				currentStatus = RecordingStatus.NoSignal;
				Marshal.ThrowExceptionForHR(hr);
			}			
			
			FilterInfo audioFilterInfo = new FilterInfo();
			// When the separate audio device was not bound, capAudioFilter is null and the audio
			// filter name keeps the FilterInfo default.
			if( capAudioFilter != null )
			{
				Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: getPreviewGraph-AudioFilter:QueryFilterInfo");
				hr = capAudioFilter.QueryFilterInfo(audioFilterInfo);
				if (hr < 0)
				{
					currentStatus = RecordingStatus.NoSignal;
					Marshal.ThrowExceptionForHR(hr);
				}
			}
						
			Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: getPreviewGraph-new PreviewGraph()");
			PreviewGraph previewGraph = new PreviewGraph();
			previewGraph.graphBuilder = pGraphBuilder;
			previewGraph.sourceCaptureVideoFilterName = videoFilterInfo.achName;
			previewGraph.sourceCaptureVideoPinName = config.uniqueVideoDeviceCapture;
			previewGraph.sourcePreviewVideoFilterName = videoFilterInfo.achName;
			previewGraph.sourcePreviewVideoPinName = config.uniqueVideoDevicePreview;
			previewGraph.sourceAudioFilterName = audioFilterInfo.achName;
			previewGraph.sourceAudioPinName = config.uniqueAudioDeviceCapture;

			// QueryFilterInfo hands back a graph reference in pGraph, which is released here
			// because only the name is kept.
			if (videoFilterInfo.pGraph != null)
				Marshal.ReleaseComObject(videoFilterInfo.pGraph);
			
			if (audioFilterInfo.pGraph != null)
				Marshal.ReleaseComObject(audioFilterInfo.pGraph);

			Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: exit getPreviewGraph, return ["+previewGraph.GetHashCode()+"]");
			return previewGraph;
		}

		/// <summary>
		/// Changes the preview channel. The graph is paused or stopped as configured, retuned in
		/// preview mode, then run again. With any other operation value the graph is left running
		/// while tuning. In preview mode the tuner is written only when the channel differs or
		/// tuneTwice is set.
		/// </summary>
		public override void setPreviewToChannel( ChannelTuning channelTuning )
		{
			int hr;

			Logger.Verbose("SoftwareRecorder["+this.GetHashCode()+"]: setPreviewToChannel(channelTuning:={"+channelTuning.analogChannelNumber.ToString()+","+channelTuning.digitalTuningRequest+"})");

			switch(config.channelChangeOperation)
			{
			case ChannelChangeOperation.Pause: 			hr = mediaCtrl.Pause();break;
			case ChannelChangeOperation.Stop: 			hr = mediaCtrl.Stop();break;
			case ChannelChangeOperation.StopWhenReady: 	hr = mediaCtrl.StopWhenReady();break;
			default: hr = 0;break;
			}
			
			if (hr < 0)
			{
				currentStatus = RecordingStatus.NoSignal;
				Marshal.ThrowExceptionForHR(hr);
			}			
			
			setTuning( channelTuning, true );

			switch(config.channelChangeOperation)
			{
			case ChannelChangeOperation.Pause: 			hr = mediaCtrl.Run();break;
			case ChannelChangeOperation.Stop: 			hr = mediaCtrl.Run();break;
			case ChannelChangeOperation.StopWhenReady: 	hr = mediaCtrl.Run();break;
			default: hr = 0;break;
			}
			
			if (hr < 0)
			{
				currentStatus = RecordingStatus.NoSignal;
				Marshal.ThrowExceptionForHR(hr);
			}			
		}
		#endregion IPreview
		
		#region IRecordingSourceConfiguration

		/// <summary>
		/// The configuration interface methods forward to the SoftwareRecorderConfig instance.
		/// </summary>
		public void Save( System.Data.Common.DbConnection connection, int captureSourceOID )
		{
			config.Save( connection, captureSourceOID );
		}
		
		public void Delete( System.Data.Common.DbConnection connection, int captureSourceOID )
		{
			config.Delete( connection, captureSourceOID );
		}
		
		public void Load( int captureSourceOID )
		{
			config.Load( captureSourceOID );
		}
		
		public String getName()
		{
			// The configured name is returned with a fixed suffix appended.
			return config.getName()+" (broken plugin loading pass-through)";
		}
		
		public String getConfigurationFormClassName()
		{
			return config.getConfigurationFormClassName();
		}
		
		public IRecordingSource getRecordingSource()
		{		
			// The recording source comes from the configuration object rather than being this
			// instance.
			return config.getRecordingSource();
		}
		#endregion IRecordingSourceConfiguration
	}
}
