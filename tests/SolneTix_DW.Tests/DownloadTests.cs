/*
 * Checks the plug-in's single download pass against a device built here: four com objects, two
 * DALI entries in parameters 482 and 483, and short values in 484 and 485. The first test replays
 * every WriteMem into a memory array to check where each piece of the image lands. The others
 * check the refusals, which errors OnError retries, and the text-parsing helpers.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Knx.Ets.Common.Types.Enumerations;
using Knx.Ets.Sdk.LoadControls;
using Knx.Ets.Sdk.Network;
using Knx.Ets.Sdk.PlugIn;
using Knx.Ets.Sdk.Project;
using SolneTix;
using Xunit;

public class DownloadTests
{
	/// <summary>
	/// A write to this address carries one byte, the number of the 256-byte block that the
	/// following writes go to.
	/// </summary>
	const uint SWAPPOS = 61732;

	// One DALI entry of 73 bytes: address at 14, scenes from 15, level in percent at 31, groups from 47.
	static string DaliEntry(byte address, byte levelPercent)
	{
		byte[] entry = Enumerable.Repeat((byte)0xFF, 73).ToArray();
		entry[0] = 0;
		entry[14] = address;
		// The scene and group bytes are tagged with the address (0x20 + address, 0x40 + address),
		// so address 5 shows up as 0x25 and 0x45 in blocks 40 and 44.
		entry[15] = (byte)(0x20 + address);
		entry[31] = levelPercent;
		entry[32] = 1; entry[33] = 2; entry[34] = 3;
		entry[47] = (byte)(0x40 + address);
		// BitConverter gives "00-FF-…"; dropping the dashes leaves 146 hex characters, two per
		// byte.
		return BitConverter.ToString(entry).Replace("-", "");
	}

	static ComObjectInstanceRef Object(int number, bool active, Priority priority, params (int address, bool send)[] links)
	{
		var oc = new ComObjectInstanceRef { Number = number, IsActive = active, Priority = priority };
		foreach (var link in links)
			oc.Connectors.Add(new Connector { GroupAddress = new GroupAddress { Address = link.address }, Send = link.send });
		return oc;
	}

	static Device NewDevice(ushort individualAddress, params int[] parameters)
	{
		var device = new Device();
		device.IndividualAddress.Value = individualAddress;
		var oc0 = Object(0, true, Priority.Low, (0x0801, false), (0x0802, true));
		oc0.CommunicationFlag = oc0.WriteFlag = true;
		var oc1 = Object(1, true, Priority.High, (0x0803, true));
		oc1.CommunicationFlag = oc1.ReadFlag = oc1.TransmitFlag = true;
		var oc2 = Object(2, false, Priority.Low, (0x0804, false));
		oc2.CommunicationFlag = true;
		var oc3 = Object(3, true, Priority.Alarm);
		device.ComObjectInstanceRefs.AddRange(new[] { oc0, oc1, oc2, oc3 });
		// A parameter number n takes values[n - 482], so the numbers passed in choose which of 482
		// to 485 the device has.
		var values = new[] { DaliEntry(5, 100), DaliEntry(6, 50), "0102", "0A0B" };
		foreach (int number in parameters)
			device.ParameterInstanceRefs.Add(new ParameterInstanceRef(number, values[number - 482]));
		return device;
	}

	static MultiPassResult Download(Device device)
	{
		return new DKDw(device, null).RunDownloadPass(new LoadDeviceOptions(), default(DeviceAccessType), new ImageSegments());
	}

	[Fact]
	public void DownloadWritesTheImagePageByPage()
	{
		var result = Download(NewDevice(0x1105, 482, 483, 484, 485));

		var controls = result.Procedure.LoadControls;
		Assert.Equal(1000, Assert.IsType<ProgressText>(controls[0]).TextId);
		Assert.IsType<Connect>(controls[1]);
		Assert.IsType<Disconnect>(controls.Last());
		var writes = controls.OfType<WriteMem>().ToList();
		// Blocks 0 to 72 are selected in order, one after another, and the pass ends on a block
		// selection.
		Assert.Equal(Enumerable.Range(0, 73), writes.Where(w => w.Address == SWAPPOS).Select(w => (int)w.Data[0]));
		Assert.Equal(SWAPPOS, writes.Last().Address);

		// The device's memory, as the writes leave it
		byte[] memory = Enumerable.Repeat((byte)0xFF, 72 * 256).ToArray();
		int block = -1;
		foreach (var write in writes)
		{
			// Other writes go to block * 256 + address - 256, so address 256 is the first byte of
			// a block; block 6 with address 264 lands at 1544.
			if (write.Address == SWAPPOS) { block = write.Data[0]; continue; }
			Assert.Equal(8, write.Length);
			// Every write is 8 bytes with at least one byte other than 0xFF, so the test expects
			// pages left all 0xFF to be skipped.
			Assert.Contains(write.Data, b => b != 0xFF);
			Array.Copy(write.Data, 0, memory, block * 256 + (int)write.Address - 256, 8);
		}
		// Block 0 from byte 23: individual address 0x1105 high byte first, then the DALI addresses
		// 5 and 6.
		Assert.Equal(new byte[] { 0x11, 0x05, 5, 6, 0xFF }, memory.Skip(23).Take(5));
		// One byte per com object. 0x04 comes with the communication flag and 0x10 with write.
		// 0x08 and 0x40 come from object 1's read and transmit flags. The low bits give priority
		// Low 3, High 1 and Alarm 2. Inactive object 2 stays 0xFF.
		Assert.Equal(new byte[] { 0x04 | 0x10 | 3, 0x04 | 0x08 | 0x40 | 1, 0xFF, 2, 0xFF }, memory.Skip(256).Take(5));
		// Four bytes per link: object number, then group address, both high byte first. Object 0's
		// sending link 0x0802 comes before 0x0801, and inactive object 2's link is still written.
		Assert.Equal(new byte[] { 0, 0, 0x08, 0x02, 0, 0, 0x08, 0x01, 0, 1, 0x08, 0x03, 0, 2, 0x08, 0x04, 0xFF }, memory.Skip(6 * 256).Take(17));
		// Levels 100 % and 50 % become 254 and 127, each followed by the entry's bytes 32 to 34.
		Assert.Equal(new byte[] { 254, 1, 2, 3, 127, 1, 2, 3, 0xFF }, memory.Skip(22 * 256).Take(9));
		Assert.Equal((0x25, 0x26, 0x45), (memory[40 * 256], memory[40 * 256 + 16], memory[44 * 256]));
		Assert.Equal(new byte[] { 1, 2, 0x0A, 0x0B, 0xFF }, memory.Skip(48 * 256).Take(5));
	}

	[Fact]
	public void DownloadIsRefusedWithoutInstallationOrIndividualAddress()
	{
		// Parameter 483 is left out, which refuses the download.
		var result = Download(NewDevice(0x1105, 482, 484, 485));
		var controls = result.Procedure.LoadControls;
		// The text is looked up on a fresh plug-in, so the table of progress texts does not depend
		// on the device.
		Assert.Equal("IN1001 - Instalation parameter recall error", new DKDw(new Device(), null).ProgressTexts[(uint)controls.OfType<ProgressText>().Last().TextId]);
		Assert.IsType<Disconnect>(controls.Last());
		Assert.InRange(result.Progress, 0, 100);
		Assert.Empty(controls.OfType<WriteMem>());

		// An individual address of 0 gives no result at all rather than a refusing procedure.
		Assert.Null(Download(NewDevice(0, 482, 483, 484, 485)));
	}

	[Fact]
	public void OnErrorRetriesOnlyTheBusyComError()
	{
		var plugIn = new DKDw(new Device(), null);
		// Only a COMException with this exact error code is retried, and its message is passed on.
		var busy = plugIn.OnError(new COMException("busy", -1073468665));
		Assert.True(busy.Retry);
		Assert.Equal("busy", busy.Message);
		Assert.False(plugIn.OnError(new COMException("other", -1)).Retry);
		Assert.False(plugIn.OnError(new InvalidOperationException("other")).Retry);
	}

	[Fact]
	public void HelpersParseNumbersAndHexText()
	{
		Assert.Equal(482, DKDw.StringToInt("482 Instalacion".ToCharArray()));
		Assert.Equal(-12, DKDw.StringToInt("-12".ToCharArray()));
		// Leading spaces are skipped and parsing stops at the first non-digit, so "482
		// Instalacion" yields 482.
		Assert.Equal(7, DKDw.StringToInt("  7x9".ToCharArray()));
		Assert.Equal(new byte[] { 0x0A, 0xFF, 0x10 }, DKDw.StringToByteArray("0AFF10"));
	}
}
