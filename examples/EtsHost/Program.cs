// Plays ETS's part: loads the plug-in SolneTix.DKDw, runs its download and device-info passes, and answers
// the info reads from a few bytes of device memory and properties that it holds.
using System;
using System.Collections.Generic;
using System.Linq;
using Knx.Ets.Common.Types;
using Knx.Ets.Sdk.LoadControls;
using Knx.Ets.Sdk.Network;
using Knx.Ets.Sdk.PlugIn;
using Knx.Ets.Sdk.Product;
using Knx.Ets.Sdk.Project;
using SolneTix;

// A small device: two com objects with links, one DALI entry (address 3, level 80 %) and two scripts
var device = new Device();
// The address must be nonzero: the tests show that the download pass returns null for a device
// whose individual address is 0.
device.IndividualAddress.Value = 0x1101;
var light = new ComObjectInstanceRef { Number = 0, Text = "Light", IsActive = true, CommunicationFlag = true, WriteFlag = true };
light.Connectors.Add(new Connector { GroupAddress = new GroupAddress { Address = 0x0801 } });
light.Connectors.Add(new Connector { GroupAddress = new GroupAddress { Address = 0x0802 }, Send = true });
var status = new ComObjectInstanceRef { Number = 1, Text = "Status", IsActive = true, CommunicationFlag = true, ReadFlag = true, TransmitFlag = true };
status.Connectors.Add(new Connector { GroupAddress = new GroupAddress { Address = 0x0803 }, Send = true });
device.ComObjectInstanceRefs.AddRange(new[] { light, status });
// Each byte is two hex characters, so this is a 35-byte DALI entry: byte 0 is 00, byte 14 holds
// address 03, and byte 31 holds 0x50 = 80 %. That is the layout the tests' DaliEntry builds.
string dali = "00" + string.Concat(Enumerable.Repeat("FF", 13)) + "03" + string.Concat(Enumerable.Repeat("FF", 16)) + "50000A01";
// The entry's text is split over two parameters: the first 40 characters (bytes 0 to 19) go to 482
// and the remaining 30 go to 483.
device.ParameterInstanceRefs.Add(new ParameterInstanceRef(482, dali.Substring(0, 40)));
device.ParameterInstanceRefs.Add(new ParameterInstanceRef(483, dali.Substring(40)));
// The tests expect the values of 484 and 485 to land back to back at the start of memory block 48.
device.ParameterInstanceRefs.Add(new ParameterInstanceRef(484, "0102"));
device.ParameterInstanceRefs.Add(new ParameterInstanceRef(485, "0304"));

Console.WriteLine("Download:");
// A download needs a single pass, so an empty segment list stands for the previous pass.
var download = new DKDw(device, null).RunDownloadPass(new LoadDeviceOptions(), default(DeviceAccessType), new ImageSegments());
foreach (var control in download.Procedure.LoadControls)
	Console.WriteLine(control is WriteMem w ? $"  WriteMem {w.Address:X4} {w.Length} {Convert.ToHexString(w.Data)}" : "  " + control.GetType().Name);

// Removing index 1 drops parameter 483. The tests show that the pass then writes no memory and
// ends with a ProgressText whose id keys the refusal message.
device.ParameterInstanceRefs.RemoveAt(1);
var plugIn = new DKDw(device, null);
var refused = plugIn.RunDownloadPass(new LoadDeviceOptions(), default(DeviceAccessType), new ImageSegments());
var text = refused.Procedure.LoadControls.OfType<ProgressText>().Last();
Console.WriteLine($"Download without parameter 483: {plugIn.ProgressTexts[(uint)text.TextId]}");

// What the device holds: memory bytes, and properties by (object, property id)
var memory = new Dictionary<uint, byte> { [264] = 0x2A, [269] = 0x00 };
// The keys are (interface object, property id): 11 is the serial number and 13 the program
// version. As in the tests, where 00 83 12 34 05 gives "0083/1234/05", these bytes should print as
// Application ID 00FA/0012/03.
var properties = new Dictionary<(int, ushort), byte[]>
{
	// A first serial byte of 0xFF makes pass 1 read both memory bytes. The tests show that 0x12
	// leaves out CheckLim.
	[(0, 11)] = new byte[] { 0xFF, 0x01, 0x02, 0x03, 0x04, 0x05 },
	[(3, 13)] = new byte[] { 0x00, 0xFA, 0x00, 0x12, 0x03 },
};
var info = new DKDw(new ApplicationProgram(), null);
var read = new ImageSegments();
var previous = new ImageSegments();
// The loop has no bound of its own: it ends on the shared Empty result or on the pass marked last,
// which the tests show is pass 1.
for (int pass = 0; ; pass++)
{
	// Passing back the segments filled in the previous pass lets the plug-in choose what to read
	// next, from the serial number answered in pass 0.
	var result = info.RunInfoReadPass(pass, new DeviceInfoOptions(), default(DeviceAccessType), previous);
	if (result == MultiPassResult.Empty) break;
	foreach (var segment in result.Procedure.ImageSegments)
	{
		var location = segment.ResourceLocation;
		// Memory segments get a single byte. The serial segment is 6 bytes long, so the 6-byte
		// array fills it exactly.
		if (location.AddressSpace == ResourceAddressSpace.Memory) segment.Data[0] = memory[location.StartAddressOrOffset];
		else properties[(location.InterfaceObjectRef, location.PropertyId)].CopyTo(segment.Data, 0);
	}
	// Collects the segments of every pass, because FormatDeviceInfo is called once at the end.
	read.AddRange(result.Procedure.ImageSegments);
	// These are the same segment objects whose Data the loop just filled.
	previous = result.Procedure.ImageSegments;
	if (result.IsLastPass) break;
}
Console.WriteLine("Device info:");
foreach (var item in info.FormatDeviceInfo(read).InfoItems)
{
	if (item is DeviceInfoFragment.InfoSection section)
	{
		Console.WriteLine("  " + section.Name);
		foreach (var entry in section.Entries) Console.WriteLine($"    {entry.Name}: {entry.Value}");
	}
	else Console.WriteLine($"  {item.Name}: {((DeviceInfoFragment.InfoEntry)item).Value}");
}
