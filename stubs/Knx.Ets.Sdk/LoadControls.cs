// Stand-in for the ETS SDK's load controls (Knx.Ets.Sdk.LoadControls): each keeps what it was given,
// so the host can read back the steps of a procedure.
using Knx.Ets.Common.Types;

namespace Knx.Ets.Sdk.LoadControls
{
	public abstract class LoadControl { }

	public class Connect : LoadControl { }

	public class Disconnect : LoadControl { }

	public class ProgressText : LoadControl
	{
		public ProgressText(int textId)
		{
			TextId = textId;
		}

		public int TextId { get; }
	}

	public class WriteMem : LoadControl
	{
		public WriteMem(ResourceAddressSpace addressSpace, uint address, int length, bool verify, byte[] data)
		{
			AddressSpace = addressSpace;
			Address = address;
			Length = length;
			Verify = verify;
			Data = data;
		}

		public ResourceAddressSpace AddressSpace { get; }
		public uint Address { get; }
		public int Length { get; }
		public bool Verify { get; }
		public byte[] Data { get; }
	}

	public class LoadImageMem : LoadControl
	{
		public LoadImageMem(int address, int length)
		{
			Address = address;
			Length = length;
		}

		public int Address { get; }
		public int Length { get; }
	}

	public class LoadImageProp : LoadControl
	{
		public LoadImageProp(int objectIndex, InterfaceObjectPropertyIds propertyId)
		{
			ObjectIndex = objectIndex;
			PropertyId = propertyId;
		}

		public int ObjectIndex { get; }
		public InterfaceObjectPropertyIds PropertyId { get; }
	}
}
