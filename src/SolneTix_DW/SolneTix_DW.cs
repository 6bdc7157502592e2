/*
 * Builds the ETS download image for a device plugin. CreateImage first collects group-object
 * flags, group-address associations and two pairs of hex-string parameters (482/483 and 484/485)
 * from the project. It then packs them into 72 blocks of 256 bytes. Each block is selected by
 * writing a selector to SWAPPOS, and only its 8-byte chunks that are not all 0xff are written to a
 * 256-byte window at address 256. Read_All_OCsFlags, Read_All_Asocs, Read_Instalation and
 * Read_Scripts fill instance tables that CreateImage reads afterwards, so they run before packing.
 * A separate two-pass info read fetches the serial number, status bytes and program version, which
 * FormatDeviceInfo turns into display entries.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using Knx.Ets.Sdk.PlugIn;
using Knx.Ets.Sdk.Network;
using Knx.Ets.Common.Types;
using Knx.Ets.Sdk.LoadControls;
using System.Runtime.InteropServices;
using System.IO;
using System.Runtime.Serialization;
using Knx.Ets.Sdk.Project;
using Knx.Ets.Common.Types.Enumerations;
using System.Globalization;
namespace SolneTix
{
    /// <summary>
    /// Download plugin whose CreateImage builds the full memory image in a single call and whose
    /// device-info read runs in two passes (CurrentInfoReadPass 0 and 1).
    /// </summary>
    [DownloadPlugInInfo(DownloadPlugInCapabilities.SupportsAdditionalLengthReadResponse)]
    public class DKDw : MultiPassDownloadPluginBase
    {
        /// <summary>
        /// Device-bound constructor for downloads; allocates the 512×25 text buffers and the
        /// 2048-entry tables the Read_* methods fill. Field initializers run before this body, so
        /// MAXASOCS is already 2048 here.
        /// </summary>
        public DKDw(Knx.Ets.Sdk.Project.Device device, object context) : base(device, context)
        {
			
			ParamsText = new char[512][];
			for (int i = 0; i < ParamsText.Length; i++) ParamsText[i] = new char[25];

			OCsText = new char[512][];
			for (int i = 0; i < OCsText.Length; i++) OCsText[i] = new char[25];

			Asoc[] asocs = new Asoc[MAXASOCS];
			TablaAsoc_DGs = new ushort[MAXASOCS];
			TablaAsoc_OCs = new ushort[MAXASOCS];
			
			for (int i = 0; i < asocs.Length; i++)
            {
                asocs[i].DG = 255;
				asocs[i].OC = 255;
			}
			TablaDGs = new ushort[MAXASOCS];
			TablaVisibilidadOCs = new byte[MAXASOCS];
			TablaFlagsOCs = new byte[MAXASOCS];
			Traduce = new int[MAXASOCS];
			TraduceOC = new int[MAXASOCS];

        }
	
        /// <summary>
        /// Application-program constructor that allocates none of the tables, so CreateImage's
        /// Read_* steps need the device constructor; the info-read methods use none of them.
        /// </summary>
        public DKDw(Knx.Ets.Sdk.Product.ApplicationProgram applicationProgram, object context) : base(applicationProgram, context)
        {

        }

		char[][] ParamsText;
		char[][] OCsText;
        public Asoc[] TablaAsoc; 
        public ushort[] TablaDGs;
        public ushort[] TablaAsoc_DGs;
        public ushort[] TablaAsoc_OCs;
        public byte[] TablaVisibilidadOCs;
        public byte[] TablaFlagsOCs;
        /// <summary>
        /// Total number of 256-byte blocks in the image: 1+5+16+2+16+4+4+24 = 72, the sum of the
        /// BLOQUES* counts below; CreateImage sizes its buffers from it.
        /// </summary>
        ushort MAXDISPOSITIVOS = 72;
        /// <summary>
        /// Memory address that receives the 7-byte block selector before each block's chunks are
        /// written.
        /// </summary>
        ushort SWAPPOS = 61732;
        /// <summary>
        /// Capacity of the association tables; entries 0-1023 go to one 16-block area of the image
        /// and 1024-2047 to a second one.
        /// </summary>
        ushort MAXASOCS = 2048;

        /// <summary>
        /// Block counts of each image area in layout order: address table, object flags,
        /// associations 0-1023, parameters, associations 1024-2047, scenes, groups, scripts.
        /// </summary>
        ushort BLOQUESTABLADIR = 1;
        ushort BLOQUESFLAGS = 5;
        ushort BLOQUESPARAMETROS = 2;
        ushort BLOQUESASOC = 16;
		ushort BLOQUESASOC2 = 16;
		ushort BLOQUESESCENAS = 4;
		ushort BLOQUESGRUPOS = 4;

		ushort BLOQUESSCRIPT = 24;

		public int reintentos = 0;
		public int[] Traduce;
		public int[] TraduceOC;
        public ushort DIR_KNX;
        public byte[] buffer;
        /// <summary>
        /// Hex strings from parameters 482/483 and 484/485; kept as fields, so values from an
        /// earlier call remain until those parameters are read again.
        /// </summary>
        private string Instalacion1;
        private string Instalacion2;
        private string Scripts1;
        private string Scripts2;

		public byte flagFalloLectura = 0;
        /// <summary>
        /// Decoded script bytes, 65000 long and 0xff-padded; reset to all 0xff by each CreateImage
        /// before Read_Scripts may replace it.
        /// </summary>
        private byte[] BloqueParamBINScripts;
        /// <summary>
        /// Tables unpacked by Read_Instalation; null until parameters 482 and 483 have both been
        /// read.
        /// </summary>
        private byte[] TablaDirDali;
		private byte[] TablaParametrosDali;
		private byte[] TablaEscenasDali;
		private byte[] TablaGruposDali; 
		private byte  ParamGlobalNotification;

		/// <summary>
		/// Texts for the ProgressText load controls; 1001 is queued when Read_Instalation fails.
		/// </summary>
		public override IDictionary<uint, string> ProgressTexts
		{
			get
			{
				return new Dictionary<uint, string>
				{
					{ 1001, "IN1001 - Instalation parameter recall error" },
					{ 1002, "IN1002 - Script parameter recall error" }
				};
			}
		}

		/// <summary>
		/// Reads project data into the tables, lays them out in buffer2 as 72 blocks, and emits a
		/// selector write plus chunk writes per block. Returns null when the individual address is
		/// 0 or 0xffff.
		/// </summary>
		protected override MultiPassResult CreateImage(LoadDeviceOptions loadOptions, DeviceAccessType deviceAccessType, ImageSegments imageSegmentsFromPreviousPass)
		{

			DownloadProcedure Download_Procedure = new DownloadProcedure(Device);
			// Only connects and disconnects; returned only when the block loop runs zero times.
			DownloadProcedure KO_Values_Download_Procedure = new DownloadProcedure(Device);

			KO_Values_Download_Procedure.LoadControls.Add(new Connect());
			KO_Values_Download_Procedure.LoadControls.Add(new Disconnect());

			// direccion logica

			ushort DIR = Device.IndividualAddress.Value;
			// Address 0 is folded into 0xffff so both unassigned forms hit the single early return
			// below and no image is produced.
			if (DIR == 0) DIR = 0xffff;

			if (DIR == 0xffff)
			{
				return null;
			}
			ResourceAddressSpace SP = ResourceAddressSpace.Memory;

			Download_Procedure.LoadControls.Add(new ProgressText(1000));
			Download_Procedure.LoadControls.Add(new Connect());

			int i;
			// One 8-byte array per chunk (72 blocks × 32 chunks = 2304), so every queued WriteMem
			// gets its own array rather than sharing one that later iterations overwrite.
			byte[][] buffer1 = new byte[MAXDISPOSITIVOS * 32][];
			for (int j = 0; j < MAXDISPOSITIVOS * 32; j++)
			{
				buffer1[j] = new byte[8];
				for (i = 0; i < 8; i++)
					buffer1[j][i] = 0xff;
			}
			// Flat image of 72 × 256 = 18432 bytes; 0xff marks unused bytes, and chunks left
			// entirely 0xff are never written.
			byte[] buffer2 = new byte[256 * MAXDISPOSITIVOS];
			for (int j = 0; j < MAXDISPOSITIVOS * 256; j++)
				buffer2[j] = 0xff;

			// Block selectors: byte 0 holds the block number and the other 15 bytes stay 0; there
			// are 74 entries, so index 72, used for the final selector write, exists.
			byte[][] DIRSWAP = new byte[MAXDISPOSITIVOS + 2][];
			
			for (int j = 0; j < MAXDISPOSITIVOS + 2; j++)
			{
				DIRSWAP[j] = new byte[16];
				DIRSWAP[j][0] = (byte)j;
			}

		
			// Default script area; stays all 0xff unless Read_Scripts finds both script strings
			// non-empty.
			BloqueParamBINScripts = new byte[65000];
			for (int j = 0; j < 65000; j++)
			{
				BloqueParamBINScripts[j] = 0xff;
			}

			// Flag and association tables are filled before packing; Read_All_Asocs stops at 2048
			// entries and its result is ignored here.
			Read_All_OCsFlags();
			Read_All_Asocs();

			reintentos= 0;
			flagFalloLectura=0;
			// Without both installation strings nothing is packed: the procedure only shows
			// progress text 1001 and disconnects.
			if (Read_Instalation() == 1)
			{
				Download_Procedure.LoadControls.Add(new ProgressText(1001));
				Download_Procedure.LoadControls.Add(new Disconnect());
				return new MultiPassResult(Download_Procedure, true, 100);
			}
			if (Read_Scripts() == 1)
			{
				return new MultiPassResult(Download_Procedure, true, 1001);
			}

			// Block 0: individual address big-endian at bytes 23-24 (1.1.5 = 0x1105 gives 0x11,
			// 0x05), 80 address-table bytes at 25-104, global notification byte at 255.
			buffer2[23] = (byte)((DIR & 0xff00) >> 8);
			buffer2[24] = (byte)(DIR & 0x00ff);
			Array.Copy(TablaDirDali, 0, buffer2, 25, 80);
			buffer2[255] = ParamGlobalNotification;
			// Blocks 1-5 take only the first 1280 flag bytes, so objects 0-1279 reach the image.
			Array.Copy(TablaFlagsOCs, 0, buffer2, 256, 256 * BLOQUESFLAGS);

			// Blocks 6-21 (offset 1536): associations 0-1023, 4 bytes each, object number then
			// group address, both big-endian; object 3 to group 0x0A01 gives 00 03 0A 01. Empty
			// slots (group 0xffff) keep 0xff.
			for (int j = 0; j < MAXASOCS/2; j++)
			{
				if (TablaAsoc_DGs[j] != 0xffff)
				{
					buffer2[256 * (BLOQUESFLAGS + BLOQUESTABLADIR ) + j*4 ] = (byte)((TablaAsoc_OCs[j] & 0xff00) >> 8);
					buffer2[256 * (BLOQUESFLAGS + BLOQUESTABLADIR ) + j*4 + 1] = (byte)(TablaAsoc_OCs[j] & 0x00ff);
					buffer2[256 * (BLOQUESFLAGS + BLOQUESTABLADIR ) + j*4 + 2] = (byte)((TablaAsoc_DGs[j] & 0xff00) >> 8);
					buffer2[256 * (BLOQUESFLAGS + BLOQUESTABLADIR ) + j*4 + 3] = (byte)(TablaAsoc_DGs[j] & 0x00ff);
				}
			}

			// Blocks 22-23 (offset 5632): 512 parameter bytes.
			for (int j = 0; j <512; j++)
			{
				buffer2[256 * (BLOQUESTABLADIR + BLOQUESFLAGS + BLOQUESASOC) + j ] = TablaParametrosDali[j];
			}

			// Blocks 24-39 (offset 6144): associations 1024-2047 in the same 4-byte form; j-1024
			// restarts the index at 0 within this area.
			for (int j = MAXASOCS/2; j < MAXASOCS; j++)
			{
				if (TablaAsoc_DGs[j] != 0xffff)
				{
					buffer2[256 * (BLOQUESTABLADIR + BLOQUESFLAGS + BLOQUESASOC + BLOQUESPARAMETROS)+ (j-1024)*4] = (byte)((TablaAsoc_OCs[j] & 0xff00) >> 8);
					buffer2[256 * (BLOQUESTABLADIR + BLOQUESFLAGS + BLOQUESASOC + BLOQUESPARAMETROS) + (j - 1024) * 4 +1] = (byte)(TablaAsoc_OCs[j] & 0x00ff);
					buffer2[256 * (BLOQUESTABLADIR + BLOQUESFLAGS + BLOQUESASOC + BLOQUESPARAMETROS)+ (j - 1024) * 4 +2] = (byte)((TablaAsoc_DGs[j] & 0xff00) >> 8);
					buffer2[256 * (BLOQUESTABLADIR + BLOQUESFLAGS + BLOQUESASOC + BLOQUESPARAMETROS) + (j - 1024) * 4 + 3] = (byte)(TablaAsoc_DGs[j] & 0x00ff);
				}
			}

			// Blocks 40-43 (offset 10240) hold scenes; blocks 44-47 (offset 11264) hold groups.
			for (int j = 0; j < 1024; j++)
			{
				buffer2[256 * (BLOQUESTABLADIR + BLOQUESFLAGS + BLOQUESASOC + BLOQUESPARAMETROS+ BLOQUESASOC2 ) + j] = TablaEscenasDali[j];
			}
			for (int j = 0; j < 1024; j++)
			{
				buffer2[256 * (BLOQUESTABLADIR + BLOQUESFLAGS + BLOQUESASOC + BLOQUESPARAMETROS + BLOQUESASOC2 +BLOQUESESCENAS) +j] = TablaGruposDali[j];
			}

			// Blocks 48-71 (offset 12288): the first 6144 script bytes, ending exactly at 18432,
			// the end of buffer2.
			for (int j = 0; j < (BLOQUESSCRIPT*256); j++)
			{
				buffer2[256 * (BLOQUESTABLADIR + BLOQUESFLAGS + BLOQUESASOC + BLOQUESPARAMETROS +BLOQUESASOC2+ BLOQUESESCENAS+BLOQUESGRUPOS) + j] = BloqueParamBINScripts[j];
			}
				
			// Each block 0-71 is first selected by writing 7 bytes of DIRSWAP[i] to SWAPPOS. Its
			// 32 chunks then go to the same window addresses 256-511, and all-0xff chunks are
			// skipped.
			for (i = 0; i < (BLOQUESTABLADIR+ BLOQUESFLAGS+ BLOQUESASOC + BLOQUESPARAMETROS + BLOQUESASOC2+BLOQUESESCENAS+ BLOQUESGRUPOS+BLOQUESSCRIPT ); i++)
			{
				Download_Procedure.LoadControls.Add(new WriteMem(SP, SWAPPOS, 7, false, DIRSWAP[i]));
				for (int j = 0; j < 32; j++)
				{					
					Array.Copy(buffer2, i * 256 + j * 8, buffer1[i*32+j], 0, 8);
					if (buffer1[i*32+j][0] != 255 || buffer1[i*32 + j][1] != 255 || buffer1[i*32 + j][2] != 255 || buffer1[i*32 + j][3] != 255 || buffer1[i*32 + j][4] != 255 || buffer1[i*32 + j][5] != 255 || buffer1[i*32 + j][6] != 255 || buffer1[i*32 + j][7] != 255)
						Download_Procedure.LoadControls.Add(new WriteMem(SP, (uint) (256+j*8), 8, false, buffer1[i*32+j]));
				}
			}
			int a;
			if (i == 0)
			{
				return new MultiPassResult(KO_Values_Download_Procedure, true, 100);
			}
			else
			{
				// After the loop i equals the block count 72, so a = (71/2)*2 + 2 = 35*2 + 2 = 72,
				// and DIRSWAP[72] is written as a final selector after the last data block.
				a = (i-1) / 2 * 2 + 2;
			}
			Download_Procedure.LoadControls.Add(new WriteMem(SP, SWAPPOS, 7, false, DIRSWAP[a]));
			Download_Procedure.LoadControls.Add(new Disconnect());
			
			return new MultiPassResult(Download_Procedure, true, 100);
			
		}
		/// <summary>
		/// Only an exception whose exact type is COMException (not a subclass) with the listed
		/// error code yields a MultiPassErrorReason flagged true; every other exception gets false.
		/// Both carry the exception message.
		/// </summary>
		public override MultiPassErrorReason OnError(Exception exceptionOccurred)
		{
			
			if (exceptionOccurred.GetType() == typeof(COMException) && ((COMException)exceptionOccurred).ErrorCode == -1073468665)
				return new MultiPassErrorReason(true, exceptionOccurred.Message);
			else
				return new MultiPassErrorReason(false, exceptionOccurred.Message);
		}


		/// <summary>
		/// Pass 0 fetches the 6-byte serial number; pass 1 uses its first byte to decide which
		/// status bytes to read and also reads the program version; any later pass returns
		/// MultiPassResult.Empty.
		/// </summary>
		protected override MultiPassResult CreateInfoReadImage(DeviceInfoOptions deviceInfoOptions, DeviceAccessType deviceAccessType, ImageSegments imageSegmentsFromPreviousPass)
		{
			DownloadProcedure procedure;
			switch (CurrentInfoReadPass)
			{
				case 0:
					procedure = new DownloadProcedure(ApplicationProgram);
					procedure.LoadControls.Add(new Connect());
					procedure.LoadControls.Add(new LoadImageProp(0, InterfaceObjectPropertyIds.PID_SERIAL_NUMBER));
					procedure.LoadControls.Add(new Disconnect());
					// Segment matches the property read above (object 0, serial number, 6 bytes),
					// so pass 1 receives that data as imageSegmentsFromPreviousPass[0].
					ImageSegment imgseg = new ImageSegment(new ResourceLocation
					{
						AddressSpace = (ResourceAddressSpace)10,
						InterfaceObjectRef = 0,
						PropertyId = (ushort) InterfaceObjectPropertyIds.PID_SERIAL_NUMBER,
						Occurrence = 0						
					}, 6);
					procedure.ImageSegments.Add(imgseg);
					return new MultiPassResult(procedure, false, 50);
				case 1:
					procedure = new DownloadProcedure(ApplicationProgram);
					procedure.LoadControls.Add(new Connect());
					// Memory byte 269 is always read; FormatDeviceInfo shows it as RunError.
					procedure.LoadControls.Add(new LoadImageMem(269, 1));
					ResourceLocation resourceLocation = default(ResourceLocation);
					resourceLocation.AddressSpace = ResourceAddressSpace.Memory;
					resourceLocation.StartAddressOrOffset = 269;
					procedure.ImageSegments.Add(new ImageSegment(resourceLocation, 1));
					// Byte 264 is read only when the first serial-number byte from pass 0 is 255;
					// FormatDeviceInfo treats that segment as optional.
					if (imageSegmentsFromPreviousPass[0].Data[0] == 255)
					{
						procedure.LoadControls.Add(new LoadImageMem(264, 1));
						ResourceLocation resourceLocation2 = default(ResourceLocation);
						resourceLocation2.AddressSpace = ResourceAddressSpace.Memory;
						resourceLocation2.StartAddressOrOffset = 264;
						procedure.ImageSegments.Add(new ImageSegment(resourceLocation2, 1));
					}
					// Program version of interface object 3, 5 bytes, decoded by FormatDeviceInfo
					// as manufacturer, application number and version.
					procedure.LoadControls.Add(new LoadImageProp(3, InterfaceObjectPropertyIds.PID_PROGRAM_VERSION));
					ImageSegment imgseg2 = new ImageSegment(new ResourceLocation
					{
						AddressSpace = (ResourceAddressSpace)3,
						InterfaceObjectRef = 3,
						PropertyId = (ushort)InterfaceObjectPropertyIds.PID_PROGRAM_VERSION
					}, 5);
					procedure.ImageSegments.Add(imgseg2);
					procedure.LoadControls.Add(new Disconnect());
					return new MultiPassResult(procedure, true, 100);
				default:
					return MultiPassResult.Empty;
			}
		}

		/// <summary>
		/// Turns pass-1 segments into display entries; First() throws if the byte-269 segment or
		/// the address-space-3 segment is absent, while the byte-264 segment is optional.
		/// </summary>
		public override DeviceInfoFragment FormatDeviceInfo(ImageSegments imageSegments)
		{
			ImageSegment imgseg = imageSegments.Where((ImageSegment seg) => seg.ResourceLocation.AddressSpace == ResourceAddressSpace.Memory && seg.ResourceLocation.StartAddressOrOffset == 269).First();
			DeviceInfoFragment deviceInfoFragment = new DeviceInfoFragment();
			DeviceInfoFragment.InfoSection infoSection = new DeviceInfoFragment.InfoSection("Additional info section");
			infoSection.AddEntry("RunError", imgseg.Data[0].ToString("X2"));
			ImageSegment imgseg2 = imageSegments.Where((ImageSegment seg) => seg.ResourceLocation.AddressSpace == ResourceAddressSpace.Memory && seg.ResourceLocation.StartAddressOrOffset == 264).FirstOrDefault();
			if (null != imgseg2)
			{
				infoSection.AddEntry("CheckLim", imgseg2.Data[0].ToString("X2"));
			}
			deviceInfoFragment.InfoItems.Add(infoSection);
			ImageSegment imgseg3 = imageSegments.Where((ImageSegment seg) => seg.ResourceLocation.AddressSpace == (ResourceAddressSpace)3).First();
			// Bytes form big-endian pairs: 01 2C 00 12 03 formats as 012C/0012/03.
			ushort manufacturerId = (ushort)((imgseg3.Data[0] << 8) | imgseg3.Data[1]);
			ushort applicationNumber = (ushort)((imgseg3.Data[2] << 8) | imgseg3.Data[3]);
			byte applicationVersion = imgseg3.Data[4];
			deviceInfoFragment.InfoItems.Add(new DeviceInfoFragment.InfoEntry("Application ID", $"{manufacturerId:X4}/{applicationNumber:X4}/{applicationVersion:X2}"));
			return deviceInfoFragment;
		}

		/// <summary>
		/// Copies the first 25 chars of each object's text into OCsText by enumeration order and
		/// records in Traduce which slot each object number got; texts longer than 256 chars do not
		/// fit target.
		/// </summary>
		private int Read_All_OCsText()
		{
			ComObjectInstanceRefCollection comObjectInstanceRefCollection = Device.ComObjectInstanceRefs;
			char[] target = new char[256];
			IEnumerator<ComObjectInstanceRef> enumerator = comObjectInstanceRefCollection.GetEnumerator();
			int DG = 0;
				while (enumerator.MoveNext())
			{
				ComObjectInstanceRef current = enumerator.Current;
				string Texto = current.Text;
				// BlockCopy counts bytes, hence Length * 2 for UTF-16 chars.
				Buffer.BlockCopy(Texto.ToArray(), 0, target, 0, Texto.Length * 2);
				Array.Copy(target, 0, OCsText[DG], 0, 25);
				Traduce[current.Number] = DG;
				DG++;
			}
			return 0;
		}


		/// <summary>
		/// Same copy as Read_All_OCsText, also from the communication-object texts, into ParamsText
		/// and without filling Traduce.
		/// </summary>
		private int Read_All_ParamsText()
		{
			ComObjectInstanceRefCollection comObjectInstanceRefCollection = Device.ComObjectInstanceRefs;
			char[] target = new char[256];
			IEnumerator<ComObjectInstanceRef> enumerator = comObjectInstanceRefCollection.GetEnumerator();
			int DG = 0;
			while (enumerator.MoveNext())
			{
				ComObjectInstanceRef current = enumerator.Current;
				string Texto = current.Text;
				Buffer.BlockCopy(Texto.ToArray(), 0, target, 0, Texto.Length * 2);
				Array.Copy(target, 0, ParamsText[DG], 0, 25);
				DG++;
			}
			return 0;
		}
		/// <summary>
		/// Flattens every object-to-group connector into the parallel tables TablaAsoc_OCs and
		/// TablaAsoc_DGs; unused entries stay 0xffff. Returns 1 as soon as a 2049th connector
		/// appears, keeping the first 2048.
		/// </summary>
		private int Read_All_Asocs()
		{
			ushort Cuenta =0;
			int i;
            for (i = 0; i < MAXASOCS; i++)
            {
                TablaAsoc_DGs[i] = 65535;
                TablaAsoc_OCs[i] = 65535;
                TablaDGs[i] = 0xff;
            }
			ComObjectInstanceRefCollection comObjectInstanceRefCollection = Device.ComObjectInstanceRefs;
			IEnumerator<ComObjectInstanceRef> enumerator = comObjectInstanceRefCollection.GetEnumerator();
			int n = 0;
			while (enumerator.MoveNext())
			{				
				
				ComObjectInstanceRef OC = enumerator.Current;
				ConnectorCollection connection = OC.Connectors;


				IEnumerator<Connector> enumerator2 = connection.GetEnumerator();

				while (enumerator2.MoveNext())
				{
					Connector Conectado = enumerator2.Current;
					if (n > MAXASOCS-1) return 1;
					TablaAsoc_OCs[n] = (ushort)OC.Number;
					TablaAsoc_DGs[n] = (ushort) Conectado.GroupAddress.Address;
					// A sending connector is swapped with the first earlier entry of the same
					// object, so its group address moves to the front of that object's entries.
					// For object 5 with listening group A and then sending group B, the order ends
					// as B, A.
					if (Conectado.Send == true)
					{
						for (int g=0; g < n; g++)
						{ 
							if
							(((ushort)OC.Number) == TablaAsoc_OCs[g])
							{
								TablaAsoc_OCs[n] = TablaAsoc_OCs[g];
								TablaAsoc_DGs[n] = TablaAsoc_DGs[g];
								TablaAsoc_OCs[g] = (ushort)OC.Number;
								TablaAsoc_DGs[g] = (ushort)Conectado.GroupAddress.Address;
								break;
							}
						
						}
					}

					n++;
				}
				Cuenta++;
			}
			return 0;
		}
        /// <summary>
        /// Encodes each active object's flags into one byte at TablaFlagsOCs[object number]: 0x04
        /// communication, 0x08 read, 0x10 write, 0x40 transmit, and priority in the low bits (Low
        /// 3, High 1, Alarm 2, otherwise 0). Inactive or absent objects keep 0xff.
        /// Communication+write+transmit at Low gives 0x57.
        /// </summary>
        private int Read_All_OCsFlags()
        {
			byte Flags = 0;
			int i;
			ComObjectInstanceRefCollection comObjectInstanceRefCollection = Device.ComObjectInstanceRefs;

			IEnumerator<ComObjectInstanceRef> enumerator = comObjectInstanceRefCollection.GetEnumerator();
			for (i = 0; i < MAXASOCS; i++)
			{
				TablaFlagsOCs[i] = 0xff;
			}

			while (enumerator.MoveNext())
			{
				Flags = 0;
				ComObjectInstanceRef OC = enumerator.Current;
				if (OC.CommunicationFlag == true) Flags = (byte) (Flags | 0x04);
				if (OC.ReadFlag == true) Flags = (byte)(Flags | 0x08);
				if (OC.WriteFlag == true) Flags = (byte)(Flags | 0x10);
				if (OC.TransmitFlag == true) Flags = (byte)(Flags | 0x40);

				if (OC.Priority == (Priority.Low)) Flags = (byte)(Flags | 3);
				if (OC.Priority == (Priority.High)) Flags = (byte)(Flags | 1);
				if (OC.Priority == (Priority.Alarm)) Flags = (byte)(Flags | 2);
				if (OC.IsActive == true) TablaFlagsOCs[OC.Number] = Flags;
			}
			return 0;
		}
		/// <summary>
		/// Collects the hex strings of parameters 482 and 483, decodes their concatenation and
		/// unpacks 80 records of 73 bytes into the address, parameter, scene and group tables.
		/// Returns 0 when both strings are known, else 1.
		/// </summary>
		private int Read_Instalation()
		{
			ParameterInstanceRefCollection parameterInstanceRefCollection= Device.ParameterInstanceRefs;
			IEnumerator<ParameterInstanceRef> enumerator = parameterInstanceRefCollection.GetEnumerator();
			int Cuenta = 0;
			int m;
			int io;

			byte[] BloqueParamBIN ;
			BloqueParamBIN = new byte[65000];
			for (int j0 = 0; j0 < 65000; j0++) BloqueParamBIN[j0] = 0xff;
			while (enumerator.MoveNext())
			{
				ParameterInstanceRef ParSel = enumerator.Current;
				// The parameter number is the leading integer of ToString(), parsed by
				// StringToInt.
				string Text = ParSel.ToString();
				m = DKDw.StringToInt(Text.ToArray());
					// Compruebo que es la variable 482
				if (m == 482)
				{
					Instalacion1 = ParSel.Value.ToString();

				}
				if (m == 483)
				{
					Instalacion2 = ParSel.Value.ToString();
				}
				// Rebuilt each time 482 or 483 is seen once both are known, so the tables reflect
				// the strings at the last such parameter in enumeration order.
				if (null != (Instalacion1) && null != (Instalacion2) && ( (m == 483) || ( m == 482 )))
				{
					string BloqueParam;
					BloqueParam = Instalacion1+Instalacion2;
					BloqueParamBIN = HexString2Bytes(BloqueParam, 65000);
					TablaDirDali = new byte[80];
					for (int j = 0; j < 80 ; j++) TablaDirDali[j] = 0xff;
					TablaParametrosDali = new byte[512];
					for (int j = 0; j <512 ; j++) TablaParametrosDali[j] = 0xff;
					TablaEscenasDali = new byte[1024];
					for (int j = 0; j <1024 ; j++) TablaEscenasDali[j] = 0xff;
					TablaGruposDali = new byte[1024];
					for (int j = 0; j <1024 ; j++) TablaGruposDali[j] = 0xff;
					// Taken from offset 71 of record 0, before the per-record loop.
					ParamGlobalNotification = BloqueParamBIN[71];
					for (int j = 0; j < 80; j++)
					{
						// A record whose first byte is 0xff is empty and leaves its table slots at
						// 0xff.
						if (BloqueParamBIN[j*73] != 255)
						{
							// Only records 0-63 supply an address byte, 16 scene bytes (15-30) and
							// 16 group bytes (47-62); 64 × 16 = 1024 fills those tables exactly.
							if (j < 64)
							{
								TablaDirDali[j]= BloqueParamBIN[j*73+14];
								for (io=0; io<16; io++)
								{
									TablaEscenasDali[j * 16 + io] = BloqueParamBIN[j * 73 + 15+io];
									TablaGruposDali[j*16+io] = BloqueParamBIN[j*73+47+io];

								}
							}

							// Byte 31 is rescaled from 0-100 to 0-254 in integer math: 50 gives
							// 50*254/100 = 127, 100 gives 254, and 0 stays 0. With 4 bytes per
							// record, 80 records use 320 of the 512 bytes.
							TablaParametrosDali[j*4] = BloqueParamBIN[j*73+31];
							if (TablaParametrosDali[j*4] != 0)
							{
								TablaParametrosDali[j*4] = (byte)(BloqueParamBIN[j * 73 + 31] * 254 / 100);
							}
							TablaParametrosDali[j*4+1] = BloqueParamBIN[j*73+32];
							TablaParametrosDali[j*4+2] = BloqueParamBIN[j*73+33];
							TablaParametrosDali[j*4+3] = BloqueParamBIN[j*73+34];

						}					    
					}
				}
				Cuenta++;
			}
			if (null != (Instalacion1) && null != (Instalacion2)) 
				return 0;
			else
				return 1;
		}
		/// <summary>
		/// Works like Read_Instalation for parameters 484 and 485, but decodes their concatenation
		/// only when both are non-empty; otherwise BloqueParamBINScripts keeps its current content.
		/// Always returns 0.
		/// </summary>
		private int Read_Scripts()
		{
			ParameterInstanceRefCollection parameterInstanceRefCollection = Device.ParameterInstanceRefs;
			IEnumerator<ParameterInstanceRef> enumerator = parameterInstanceRefCollection.GetEnumerator();
			int Cuenta = 0;
			int m = 0;
			while (enumerator.MoveNext())
			{
				ParameterInstanceRef ParSel = enumerator.Current;
				string Text = ParSel.ToString();
				m = DKDw.StringToInt(Text.ToArray());

				if (m == 484)
				{
					Scripts1 = ParSel.Value.ToString();
				}
				if (m == 485)
				{
					Scripts2 = ParSel.Value.ToString();
				}
				if (null != (Scripts1) && null != (Scripts2) && ( (m == 484) || ( m == 485 )))
				{
					if (Scripts1.Length > 0 && Scripts2.Length > 0)
						{
						string BloqueParam;
						BloqueParam = Scripts1 + Scripts2;
						BloqueParamBINScripts = HexString2Bytes(BloqueParam,65000);
						}
				}
				Cuenta++;
			}
			return 0;
		}
		/// <summary>
		/// Decodes pairs of hex digits: "0AFF" gives {0x0A, 0xFF}; an odd length makes the last
		/// Substring throw.
		/// </summary>
		public static byte[] StringToByteArray(string hex) {
				return Enumerable.Range(0, hex.Length).Where(x => x % 2 == 0).Select(x => Convert.ToByte(hex.Substring(x, 2), 16)).ToArray();
            }

		/// <summary>
		/// Decodes hexString into a leng-byte array padded with 0xff: "0A1F" with leng 4 gives 0A
		/// 1F FF FF. Null or odd-length input returns null, and input longer than 2*leng chars does
		/// not fit the array.
		/// </summary>
		private byte[] HexString2Bytes(string hexString, int leng)
		{
			if (hexString == null) return null;
			int longitud = hexString.Length;
			if (longitud % 2 == 1) return null;
			int numBytes = longitud / 2;
			byte[] resultado = new byte[leng];
			for (int j = 0; j < leng; j++)
			{
				resultado[j] = 0xff;
			}
			for (int j = 0; j != numBytes; j++)
			{
				resultado[j] = (byte)int.Parse(hexString.Substring(j * 2, 2), NumberStyles.HexNumber);
			}
			return resultado;
		}

		/// <summary>
		/// Returns the byte length of the object's DataContractSerializer output.
		/// </summary>
		private int GetObjectSize(object TestObject)
		{
			DataContractSerializer serializador = new DataContractSerializer(TestObject.GetType());
			MemoryStream ms = new MemoryStream();
			serializador.WriteObject(ms, TestObject);
			byte[] bytes = ms.ToArray();
			return bytes.Length;
		}

		/// <summary>
		/// Parses the leading integer of ch: an optional '-' first, spaces skipped, digits
		/// accumulated until the first other char. "482 Foo" gives 482; an empty array throws on
		/// ch[0].
		/// </summary>
		public static int StringToInt(char[] ch)
		{
			int longitud = ch.Length;
			int i = 0;
			int valor = 0;
			int digito = 0;
			bool negativo = false;
			int inicio = 0;
			if (ch[0] == '-')
			{
				negativo = true;
				inicio = 1;
			}
			i = inicio;
			while (i < longitud)
			{
				if (ch[i] != ' ')
				{
					if (ch[i] >= '0' && ch[i] <= '9')
					{
						digito = ch[i] - '0';
						if (i > 0) valor *= 10;
						valor += digito;
					}
					else
					{
						break;
					}
				}
				i++;
			}
			if (negativo) valor = -1 * valor;
			return valor;
		}

		/// <summary>
		/// Copies a marshalable struct's unmanaged layout into a byte array through a temporary
		/// HGlobal buffer, which the finally block frees.
		/// </summary>
		private byte[] StructToBytes(object structObj)
		{
			int size = Marshal.SizeOf(structObj);
			IntPtr buffer = Marshal.AllocHGlobal(size);
			try
			{
				Marshal.StructureToPtr(structObj, buffer, false);
				byte[] bytes = new byte[size];
				Marshal.Copy(buffer, bytes, 0, size);
				return bytes;
			}
			finally
			{
				Marshal.FreeHGlobal(buffer);
			}
		}

		/// <summary>
		/// Reverse of StructToBytes: reads Marshal.SizeOf(structType) bytes starting at offset, so
		/// bytes must hold at least that many past offset.
		/// </summary>
		private static object BytesToStruct(byte[] bytes, Type structType, int offset = 0)
		{
			int size = Marshal.SizeOf(structType);
			IntPtr buffer = Marshal.AllocHGlobal(size);
			try
			{
				Marshal.Copy(bytes, offset, buffer, size);
				return Marshal.PtrToStructure(buffer, structType);
			}
			finally
			{
				Marshal.FreeHGlobal(buffer);
			}
		}
    }

}
