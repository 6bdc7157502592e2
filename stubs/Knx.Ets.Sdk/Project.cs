// Stand-in for the ETS SDK's project and product data (Knx.Ets.Sdk.Project, Knx.Ets.Sdk.Product):
// plain holders that the host fills.
using System.Collections.Generic;
using Knx.Ets.Common.Types.Enumerations;

namespace Knx.Ets.Sdk.Project
{
	public class Device
	{
		public IndividualAddress IndividualAddress { get; } = new IndividualAddress();
		public ComObjectInstanceRefCollection ComObjectInstanceRefs { get; } = new ComObjectInstanceRefCollection();
		public ParameterInstanceRefCollection ParameterInstanceRefs { get; } = new ParameterInstanceRefCollection();
	}

	public class IndividualAddress
	{
		public ushort Value { get; set; }
	}

	public class ComObjectInstanceRef
	{
		public int Number { get; set; }
		public string Text { get; set; }
		public ConnectorCollection Connectors { get; } = new ConnectorCollection();
		public bool CommunicationFlag { get; set; }
		public bool ReadFlag { get; set; }
		public bool WriteFlag { get; set; }
		public bool TransmitFlag { get; set; }
		public Priority Priority { get; set; }
		public bool IsActive { get; set; }
	}

	public class ComObjectInstanceRefCollection : List<ComObjectInstanceRef> { }

	public class Connector
	{
		public GroupAddress GroupAddress { get; set; }
		public bool Send { get; set; }
	}

	public class ConnectorCollection : List<Connector> { }

	public class GroupAddress
	{
		public int Address { get; set; }
	}

	public class ParameterInstanceRef
	{
		private readonly int number;

		public ParameterInstanceRef(int number, string value)
		{
			this.number = number;
			Value = value;
		}

		public string Value { get; set; }

		// Starts with the parameter's number: the plug-in finds its parameters by it.
		public override string ToString()
		{
			return number.ToString();
		}
	}

	public class ParameterInstanceRefCollection : List<ParameterInstanceRef> { }
}

namespace Knx.Ets.Sdk.Product
{
	public class ApplicationProgram { }
}
