// Stand-in for the ETS SDK's plug-in API (Knx.Ets.Sdk.PlugIn, Knx.Ets.Sdk.Network): only what SolneTix_DW
// calls, and one public call for each kind of pass through which a host runs a plug-in.
using System;
using System.Collections.Generic;
using Knx.Ets.Common.Types;
using Knx.Ets.Sdk.LoadControls;
using Knx.Ets.Sdk.Network;
using Knx.Ets.Sdk.Product;
using Knx.Ets.Sdk.Project;

namespace Knx.Ets.Sdk.Network
{
	// Pass options that the host hands in.
	public class LoadDeviceOptions { }

	public class DeviceInfoOptions { }

	public enum DeviceAccessType { }
}

namespace Knx.Ets.Sdk.PlugIn
{
	public enum DownloadPlugInCapabilities { SupportsAdditionalLengthReadResponse }

	[AttributeUsage(AttributeTargets.Class)]
	public class DownloadPlugInInfoAttribute : Attribute
	{
		public DownloadPlugInInfoAttribute(DownloadPlugInCapabilities capabilities)
		{
			Capabilities = capabilities;
		}

		public DownloadPlugInCapabilities Capabilities { get; }
	}

	public abstract class MultiPassDownloadPluginBase
	{
		protected MultiPassDownloadPluginBase(Device device, object context)
		{
			Device = device;
		}

		protected MultiPassDownloadPluginBase(ApplicationProgram applicationProgram, object context)
		{
			ApplicationProgram = applicationProgram;
		}

		public Device Device { get; }
		public ApplicationProgram ApplicationProgram { get; }
		public int CurrentInfoReadPass { get; private set; }

		public abstract IDictionary<uint, string> ProgressTexts { get; }

		public MultiPassResult RunDownloadPass(LoadDeviceOptions loadOptions, DeviceAccessType deviceAccessType, ImageSegments imageSegmentsFromPreviousPass)
		{
			return CreateImage(loadOptions, deviceAccessType, imageSegmentsFromPreviousPass);
		}

		public MultiPassResult RunInfoReadPass(int pass, DeviceInfoOptions deviceInfoOptions, DeviceAccessType deviceAccessType, ImageSegments imageSegmentsFromPreviousPass)
		{
			CurrentInfoReadPass = pass;
			return CreateInfoReadImage(deviceInfoOptions, deviceAccessType, imageSegmentsFromPreviousPass);
		}

		protected abstract MultiPassResult CreateImage(LoadDeviceOptions loadOptions, DeviceAccessType deviceAccessType, ImageSegments imageSegmentsFromPreviousPass);

		public abstract MultiPassErrorReason OnError(Exception exceptionOccurred);

		protected abstract MultiPassResult CreateInfoReadImage(DeviceInfoOptions deviceInfoOptions, DeviceAccessType deviceAccessType, ImageSegments imageSegmentsFromPreviousPass);

		public abstract DeviceInfoFragment FormatDeviceInfo(ImageSegments imageSegments);
	}

	public class MultiPassResult
	{
		public static readonly MultiPassResult Empty = new MultiPassResult(null, true, 0);

		// progress: how much of the whole job is done after this pass, in percent.
		public MultiPassResult(DownloadProcedure procedure, bool isLastPass, int progress)
		{
			Procedure = procedure;
			IsLastPass = isLastPass;
			Progress = progress;
		}

		public DownloadProcedure Procedure { get; }
		public bool IsLastPass { get; }
		public int Progress { get; }
	}

	public class MultiPassErrorReason
	{
		public MultiPassErrorReason(bool retry, string message)
		{
			Retry = retry;
			Message = message;
		}

		public bool Retry { get; }
		public string Message { get; }
	}

	public class DownloadProcedure
	{
		public DownloadProcedure(Device device) { }

		public DownloadProcedure(ApplicationProgram applicationProgram) { }

		public List<LoadControl> LoadControls { get; } = new List<LoadControl>();
		public ImageSegments ImageSegments { get; } = new ImageSegments();
	}

	// A piece of the device that a pass reads; the host fills Data.
	public class ImageSegment
	{
		public ImageSegment(ResourceLocation resourceLocation, int length)
		{
			ResourceLocation = resourceLocation;
			Data = new byte[length];
		}

		public ResourceLocation ResourceLocation { get; }
		public byte[] Data { get; }
	}

	public class ImageSegments : List<ImageSegment> { }

	public class DeviceInfoFragment
	{
		public List<InfoItem> InfoItems { get; } = new List<InfoItem>();

		public abstract class InfoItem
		{
			protected InfoItem(string name)
			{
				Name = name;
			}

			public string Name { get; }
		}

		public class InfoSection : InfoItem
		{
			public InfoSection(string name) : base(name) { }

			public List<InfoEntry> Entries { get; } = new List<InfoEntry>();

			public void AddEntry(string name, string value)
			{
				Entries.Add(new InfoEntry(name, value));
			}
		}

		public class InfoEntry : InfoItem
		{
			public InfoEntry(string name, string value) : base(name)
			{
				Value = value;
			}

			public string Value { get; }
		}
	}
}
