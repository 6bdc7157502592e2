// Stand-in for the ETS SDK's common types (Knx.Ets.Common.Types): only what SolneTix_DW calls.
namespace Knx.Ets.Common.Types
{
	// The plug-in also uses the values 3 and 10 by number, for property segments.
	public enum ResourceAddressSpace { Memory }

	public struct ResourceLocation
	{
		public ResourceAddressSpace AddressSpace { get; set; }
		public int InterfaceObjectRef { get; set; }
		public ushort PropertyId { get; set; }
		public int Occurrence { get; set; }
		public uint StartAddressOrOffset { get; set; }
	}

	public enum InterfaceObjectPropertyIds { PID_SERIAL_NUMBER = 11, PID_PROGRAM_VERSION = 13 }
}

namespace Knx.Ets.Common.Types.Enumerations
{
	public enum Priority { Low, High, Alarm }
}
