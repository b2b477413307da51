/*
 * Holds one capture source's device, tuning, encoder and quality settings, marked up for XML
 * storage through XmlType, XmlAttribute and XmlArray attributes. Load, Save and Delete pass the
 * source OID, and for Load and Save this instance, on to Config.getConfig(). Load also records the
 * instance in a static map by OID so getConfigFromMemory can find it later. getRecordingSource
 * builds the SoftwareRecorder for this configuration on first use and then keeps returning that
 * one.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data.Common;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using static DShowNET.DsUtils;
using DShowNET;
using GBPVR.Public;
using RecorderHelper;

namespace SoftwareRecorder
{
	public enum ChannelChangeOperation
	{
		None,
		Pause,
		Stop,		
		StopWhenReady
	}
/*
 * For Scheduled Recordings
 */
	public enum ScheduledRecording_Quality
	{
		High,
		Medium,
		Low,
		Custom1,
		Custom2,
		LiveTV,
		/// <summary>
		/// The other members take 0 to 5 in order (High=0 … LiveTV=5), while LiveTVPreview is
		/// pinned to 99 apart from them.
		/// </summary>
		LiveTVPreview=99
	}

	[XmlType("captureSource")]
	public class SoftwareRecorderConfig : IRecordingSourceConfiguration
	{

	//
	//	Member Variables
	//

		[XmlAttribute( "oid" )]
		[XmlHashKey]
		internal int captureSourceOID=0;
		/// <summary>
		/// Static, so one map is shared by every instance; entries are added only in Load and never
		/// removed here, so loading the same OID again replaces the earlier instance.
		/// </summary>
		[NonSerialized]
		static private HybridDictionary recordingSources=new HybridDictionary(); 

		internal string uniqueVideoDeviceIdentifier=null;

		internal Guid uniqueVideoDeviceCaptureCategory=DShowNET.PinCategory.Capture;
		internal string uniqueVideoDeviceCapture=null;
		internal string uniqueVideoDevicePreview=null;
		internal string uniqueAudioDeviceIdentifier=null;

		internal string uniqueAudioDeviceSource=null;
		internal Guid uniqueAudioDeviceCaptureCategory=DShowNET.PinCategory.Capture;
		internal string uniqueAudioDeviceCapture=null;
		internal string uniqueAudioDeviceMixer=null;
		internal string crossbarRoutings=null;
		
		internal int countryCode=1;
		internal bool videoIsAudioSource=false;
		internal bool audioRendersInPreview=false;
		internal bool commonRecordingPlaybackMixer=false;
		internal bool startRecordTwice=false;
		internal bool tuneTwice=false;
		internal int stuckTimeout=5; 
		
		/// <summary>
		/// No initializer, so this holds the enum's zero value until Load fills it.
		/// </summary>
		internal AnalogVideoStandard videoStandard;
		internal ChannelChangeOperation channelChangeOperation=ChannelChangeOperation.Stop;
		/* Tuning Properties
		 */
		internal TunerInputType tuningType;
		// end Tuning Properties
				
		internal int fixedChannel;

		/// <summary>
		/// Stored as an XML array of Quality items rather than as key/value pairs.
		/// </summary>
		[XmlArray]
		[XmlArrayItem(typeof(Quality))]
		internal Hashtable qualityProfiles=new Hashtable();


		/*
		* Recorder Configuration
		*/
		internal string uniqueVideoEncoderIdentifier=null;

		internal string uniqueAudioEncoderIdentifier=null;
		internal string uniqueMuxerIdentifier=null;

		[NonSerialized]
		internal SoftwareRecorder recordingSource=null;


	//
	//	Constructors
	//

		public SoftwareRecorderConfig()
		{
			string myVersion=Assembly.GetExecutingAssembly().GetName().Version.ToString();
			Logger.Verbose("SoftwareRecorderConfig["+GetHashCode()+"]: SoftwareRecorderConfig(version="+myVersion+")");
		}
		public SoftwareRecorderConfig( SoftwareRecorder recordingSource )
		{
			// The log line dereferences recordingSource, so a null argument throws before the
			// field is set.
			string myVersion=Assembly.GetExecutingAssembly().GetName().Version.ToString();
			Logger.Verbose("SoftwareRecorderConfig["+GetHashCode()+"]: SoftwareRecorderConfig(version="+myVersion+", recordingSource=["+recordingSource.GetHashCode()+"])");
			this.recordingSource=recordingSource;
		}
	
	
	//
	//	Implementation of IRecordingSourceConfiguration
	//

		public IRecordingSource getRecordingSource()
		{
			// Lazy creation: the first call builds a recorder around this config and later calls
			// reuse it; the constructor that takes a recorder presets it so none is built.
			if( recordingSource==null )
			{
				recordingSource = new SoftwareRecorder(this);
			}
			return recordingSource;
		}
		
		public string getName()
		{
			Logger.Verbose("SoftwareRecorderConfig["+GetHashCode()+"]: getName, return WDM Recording Plugin");
			return "WDM Recording Plugin";
		}

		public void Delete( DbConnection connection , int captureSourceOID )
		{			
			Logger.Verbose("SoftwareRecorderConfig["+GetHashCode()+"]: Delete("+captureSourceOID+")");
			Config.getConfig().Delete( captureSourceOID );
		}

		public void Load( int captureSourceOID )
		{
			Logger.Verbose("SoftwareRecorderConfig["+GetHashCode()+"]: Load("+captureSourceOID+")");
			// The OID is stored before loading and the instance is registered only after Config
			// has filled it, so getConfigFromMemory never hands out a half-loaded config.
			this.captureSourceOID=captureSourceOID;
			Config.getConfig().Load( captureSourceOID , this );

			recordingSources[captureSourceOID]=this;
		}

		public string getConfigurationFormClassName()
		{
			Logger.Verbose("SoftwareRecorderConfig["+GetHashCode()+"]: getConfigurationFormClassName, return "+typeof( RecorderConfig ).FullName);
			return typeof( RecorderConfig ).FullName;
		}

		public void Save( DbConnection connection , int captureSourceOID )
		{
			Logger.Verbose("SoftwareRecorderConfig["+GetHashCode()+"]: Save("+captureSourceOID+")");
			// Keeps the OID on the instance in step with the key it is saved under.
			this.captureSourceOID=captureSourceOID;
			
			Config.getConfig().Save( captureSourceOID , this );
		}


	//
	//	Member Functions
	//

	
		internal static SoftwareRecorderConfig getConfigFromMemory( int captureSourceOID )
		{
			// Yields null when no Load has run for this OID, since the cast of a missing entry
			// gives null.
			SoftwareRecorderConfig instance=(SoftwareRecorderConfig)recordingSources[captureSourceOID];
			
			Logger.Verbose("SoftwareRecorderConfig: getConfigFromMemory("+captureSourceOID+"), return ["+(instance==null ? "null" : instance.GetHashCode().ToString())+"]");
			return instance;
		}
	

	}

	[XmlType("quality")]
	public class Quality
	{
		[XmlAttribute("profile")]
		[XmlHashKey]
		internal string profileName=null;
		/// <summary>
		/// Defaults give a 320×240 profile with an empty colour space.
		/// </summary>
		internal string colorSpace=string.Empty;
		internal int width=320;
		internal int height=240;
	}

}
