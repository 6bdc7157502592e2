/*
 * Checks the plug-in's device-info passes. Pass 0 asks only for the 6-byte serial number property,
 * pass 1 is the last and asks for memory bytes and the program version, and a third pass returns
 * MultiPassResult.Empty. ReadInfo plays the host, answering each memory segment with the low byte
 * of its own address, so every value in the formatted output shows where it was read.
 */
using System.Linq;
using Knx.Ets.Common.Types;
using Knx.Ets.Sdk.Network;
using Knx.Ets.Sdk.PlugIn;
using Knx.Ets.Sdk.Product;
using SolneTix;
using Xunit;

public class DeviceInfoTests
{
	static MultiPassResult Pass(DKDw plugIn, int pass, ImageSegments previous)
	{
		return plugIn.RunInfoReadPass(pass, new DeviceInfoOptions(), default(DeviceAccessType), previous);
	}

	// Runs passes 0 and 1 and answers them with the given serial number's first byte
	static ImageSegments ReadInfo(DKDw plugIn, byte serialFirstByte)
	{
		var pass0 = Pass(plugIn, 0, new ImageSegments());
		Assert.False(pass0.IsLastPass);
		var serial = Assert.Single(pass0.Procedure.ImageSegments);
		Assert.Equal((0, (ushort)11, 6), (serial.ResourceLocation.InterfaceObjectRef, serial.ResourceLocation.PropertyId, serial.Data.Length));
		serial.Data[0] = serialFirstByte;

		var pass1 = Pass(plugIn, 1, pass0.Procedure.ImageSegments);
		Assert.True(pass1.IsLastPass);
		foreach (var seg in pass1.Procedure.ImageSegments)
			seg.Data[0] = (byte)(seg.ResourceLocation.AddressSpace == ResourceAddressSpace.Memory ? seg.ResourceLocation.StartAddressOrOffset : 0);
		var version = pass1.Procedure.ImageSegments.Single(s => s.ResourceLocation.PropertyId == 13 && s.ResourceLocation.InterfaceObjectRef == 3);
		// Overwrites the version segment: bytes 00 83 12 34 05 are formatted as "0083/1234/05".
		new byte[] { 0x00, 0x83, 0x12, 0x34, 0x05 }.CopyTo(version.Data, 0);
		return pass1.Procedure.ImageSegments;
	}

	[Fact]
	public void InfoPassesReadSerialThenMemoryAndVersion()
	{
		var plugIn = new DKDw(new ApplicationProgram(), null);

		var segments = ReadInfo(plugIn, 255);
		var info = plugIn.FormatDeviceInfo(segments);
		var section = Assert.IsType<DeviceInfoFragment.InfoSection>(info.InfoItems[0]);
		Assert.Equal(new[] { ("RunError", "0D"), ("CheckLim", "08") }, section.Entries.Select(e => (e.Name, e.Value)));
		var id = Assert.IsType<DeviceInfoFragment.InfoEntry>(info.InfoItems[1]);
		Assert.Equal(("Application ID", "0083/1234/05"), (id.Name, id.Value));

		// With 0x12 as the serial's first byte, pass 1 asks for only one memory byte plus the
		// version, so the section holds RunError alone.
		segments = ReadInfo(plugIn, 0x12);
		Assert.Equal(2, segments.Count);
		Assert.Equal(new[] { "RunError" }, ((DeviceInfoFragment.InfoSection)plugIn.FormatDeviceInfo(segments).InfoItems[0]).Entries.Select(e => e.Name));

		// A pass number past the last returns the shared Empty instance itself, which is how a
		// host loop knows to stop.
		Assert.Same(MultiPassResult.Empty, Pass(plugIn, 2, segments));
	}
}
