// Stand-in for GBPVR.Public, the API that the host PVR program hands to its recorder plug-ins.
// The host is not on these machines; this holds only what the plug-in and RecorderTest use, so
// that they build and run without it.
using System;
using System.Data.Common;

namespace GBPVR.Public
{
	/// <summary>
	/// A capture source the host records from; the plug-in's recorder overrides every member.
	/// </summary>
	public abstract class IRecordingSource
	{
		public enum RecordingStatus
		{
			NotRecording,
			OK,
			NoSignal,
			Stopped
		}

		public abstract void startRecording( IRecordingSourceConfiguration config, int qualityLevel, string filename, ChannelTuning channelTuning, int minutes, Boolean useStreamBufferEngineIfAvailable );
		public abstract void startNewFile( string filename, ChannelTuning channelTuning );
		public abstract RecordingStatus getRecordingStatus();
		public abstract void stopRecording();
		public abstract String getFinalFileName();
		public abstract Boolean canRecordFMRadio();
		public abstract void startFMRecording( String filename, int freq );
		public abstract String getUniqueDeviceIdentifier();
		public abstract PreviewGraph getPreviewGraph( ChannelTuning channelTuning );
		public abstract void setPreviewToChannel( ChannelTuning channelTuning );
	}

	/// <summary>
	/// The settings of one capture source, which the host loads, saves and deletes by its number.
	/// </summary>
	public interface IRecordingSourceConfiguration
	{
		IRecordingSource getRecordingSource();
		string getName();
		void Delete( DbConnection connection, int captureSourceOID );
		void Load( int captureSourceOID );
		string getConfigurationFormClassName();
		void Save( DbConnection connection, int captureSourceOID );
	}

	public class ChannelTuning
	{
		public int analogChannelNumber;
		public object digitalTuningRequest;

		public ChannelTuning( int analogChannelNumber, object digitalTuningRequest )
		{
			this.analogChannelNumber = analogChannelNumber;
			this.digitalTuningRequest = digitalTuningRequest;
		}
	}

	/// <summary>
	/// A running preview graph and the names of the filters and pins the host renders from it.
	/// </summary>
	public class PreviewGraph
	{
		public IntPtr graphBuilder;
		public string sourceCaptureVideoFilterName;
		public string sourceCaptureVideoPinName;
		public string sourcePreviewVideoFilterName;
		public string sourcePreviewVideoPinName;
		public string sourceAudioFilterName;
		public string sourceAudioPinName;
	}

	public class Logger
	{
		public static void Verbose( string message )
		{
			Console.WriteLine( message );
		}
	}
}
