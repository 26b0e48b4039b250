/*
 * Drives the simulated unit through the flash sequence over the facade and requires a positive
 * answer at every step. The test builds an Intel HEX image in memory and checks its device id
 * against the unit's. Each download then goes through Download, which sends a Request Download,
 * counted Transfer Data blocks and a Request Transfer Exit. FlashStep runs every call through
 * Flash and fails the test on a negative answer. BigEndian packs the addresses, lengths and CRCs
 * of the request payloads. The final checks read the unit's image, not only its answers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using AbsUnit;
using RaceAbsLogic.ACX;
using RaceAbsLogic.AbsAccess;
using RaceAbsLogic.CommandCodes;
using RaceAbsLogic.Flash;
using RaceAbsLogic.Response;
using RaceAbsModel.Devices;
using RaceAbsModel.DeviceService;
using Xunit;

namespace RaceAbs.Tests.Facade
{
    public partial class FacadeTests
    {
        /// <summary>
        /// The flash run of src/Flash/UdsFlasher.cs, which needs WPF, followed service by service
        /// in its order: behind a Developer licence with the flash application the ribbon's click
        /// shows the flash panel; the device type is read and matched with the hex file's, the
        /// unit is reset to its base OS (which locks it), the base driver, the CAN-id patch and
        /// the function driver are downloaded and the driver started, the application sectors
        /// are erased, downloaded and verified with their CRC, and the unit is reset.
        /// </summary>
        [Fact]
        public void FlashRunBringsTheHexSectorsIntoTheUnitWithTheirCrc()
        {
            AbsControlUnit unit = Start(RaceAbs_Protocol.RaceAbs);
            Assert.Null(Connect().Error);
            // The Developer grant is applied before the ribbon click because the panel's
            // visibility is asserted right after it; the finally block clears the grant so it does
            // not carry over when an assertion fails.
            _access.ApplyLicense(new LicenseGrant(UserLevel.Developer, 0, 0, true, new Dictionary<string, string>()));
            try
            {
                _access.NotifyFlashClick();
                Assert.True(_access.ShowFlash);

                // The device id at 0x2C and code across the border of the two application sectors.
                var hex = new StringBuilder(Record(0, 0x2C, Facade.Device_Id_Hex));
                // 32 records of 16 bytes cover 0x3FF00 to 0x400FF, crossing 0x40000. Each data
                // record, holding the low address half, is preceded by a type-4 record with the
                // upper half: 0x0003 for the first 16 records, 0x0004 from 0x40000 on. Each byte
                // is its address times 7, truncated to a byte.
                for (int at = 0x3FF00; at < 0x40100; at += 16)
                {
                    hex.Append(Record(4, 0, new[] { (byte)0, (byte)(at >> 16) })).Append(Record(0, at & 0xFFFF, Enumerable.Range(at, 16).Select(i => (byte)(i * 7)).ToArray()));
                }

                // The type-1 record ends the file before it is parsed.
                DataFileHex app = new HexParser().LoadStream(new MemoryStream(Encoding.ASCII.GetBytes(hex + Record(1, 0, new byte[0]))));
                ReadParametersObjs definitions = _access.ReadParameterXmls(Path.Combine(DataFolder, "UdsFlash.xml"), _access.GetConnectedProtocol.ToString());
                MemoryObj deviceType = definitions.ReadParameters["ReadDeviceType"];
                Assert.Null(Run(h => Facade.ReadParameterCompleted += (s, e) => h(e),
                    () => _access.ReadParameter(new[] { deviceType }, new CancellationTokenSource(), Facade.ProgrammingSessionType)).Error);
                byte[] hexId = new byte[4];
                // Offset 44 is the 0x2C of the first record, so this reads back the id written
                // there.
                app.getDataBytes(44, 4, ref hexId);
                Assert.Equal(Facade.Device_Id_Hex, hexId);
                Assert.Equal(("UdsFlash.xml", "ReadDeviceType"), (deviceType.FileName, deviceType.Type));
                Assert.Equal(Facade.Device_Id, deviceType.DataSegments.Single().Value.Array);
                Assert.Null(Run(h => Facade.GenericRequestCompleted += (s, e) => h(e), () => _access.ExecuteGenericRequests("ECUSoftReset",
                    "ECUResetToBaseOS_Completed", new[] { definitions.ReadParameters["ResetBaseOs"] }, new CancellationTokenSource(), Facade.ProgrammingSessionType)).Error);

                MemorySegment baseDriver = new HexParser().LoadStream(_access.GetResourceStream("RaceAbsLogic.Drivers.0265R10209_TMSx70BaseDriver_generisch_v113.hex")).MemorySegmentList.First();
                // The base driver goes in 32-byte blocks. The CAN-id patch fits one 16-byte block,
                // and the last assertion finds it in the unit's image after the soft reset.
                Download(baseDriver.Address, baseDriver.getDataBytes(0, baseDriver.Size), 32);
                Download(0x08000100, Facade.Get_CAN_ID_PATCH, 16);
                // With zero length the block loop in Download does not run, so only the request
                // and the exit are sent.
                Download(baseDriver.Address, new byte[0], 32);
                FlashStep(() => _access.RoutineControl(Routine_Control.Start_Routine, RoutineControl_SubFunction.start, new byte[0], null, Session_Control_Type.Programming_Session));
                FlashStep(() => _access.RoutineControl(Routine_Control.Start_Routine, RoutineControl_SubFunction.requestRoutineResults, new byte[0], null, Session_Control_Type.Programming_Session));
                MemorySegment functionDriver = new HexParser().LoadStream(_access.GetResourceStream(Facade.GetFunctionDriverFile)).MemorySegmentList.First();
                Download(functionDriver.Address, functionDriver.getDataBytes(0, functionDriver.Size), 32);
                FlashStep(() => _access.RoutineControl(Routine_Control.CheckDeviceID, RoutineControl_SubFunction.start, new byte[0], null, Session_Control_Type.Programming_Session));

                // Each of the three loops finishes every application sector before the next stage
                // begins, so all erasing comes before any download and all downloads before any
                // CRC check.
                List<FlashSector> sectors = Facade.GetFlashMap.Where(s => s.Type == FlashSectorType.Application).ToList();
                foreach (FlashSector sector in sectors)
                {
                    // The 7-byte payload is the start address in 4 bytes and the size in 3; for
                    // example start 0x40000 and size 0x40000 give 00 04 00 00 04 00 00.
                    FlashStep(() => _access.RoutineControl(Routine_Control.Erase_Block, RoutineControl_SubFunction.start,
                        BigEndian(sector.StartAddress, 4).Concat(BigEndian(sector.Size, 3)).ToArray(), null, Session_Control_Type.Programming_Session));
                }

                foreach (FlashSector sector in sectors)
                {
                    // The address is sent with its top bit set and the data in 1024-byte blocks,
                    // taken from the parsed file over the sector's full size.
                    Download(sector.StartAddress | 0x80000000, app.getDataBytesBig(sector.StartAddress, sector.Size), 1024);
                }

                foreach (FlashSector sector in sectors)
                {
                    // The CRC covers the same bytes that were downloaded, with start value 0. It
                    // closes a 15-byte payload: address (4 bytes), size (3), four zero bytes, CRC
                    // (4).
                    uint crc = Crypt.Crc32.CRC32(app.getDataBytesBig(sector.StartAddress, sector.Size), sector.Size, 0);
                    FlashStep(() => _access.RoutineControl(Routine_Control.Verify_CRC, RoutineControl_SubFunction.start,
                        BigEndian(sector.StartAddress, 4).Concat(BigEndian(sector.Size, 3)).Concat(new byte[4]).Concat(BigEndian(crc, 4)).ToArray(), null, Session_Control_Type.Programming_Session));
                    Assert.Equal(app.getDataBytesBig(sector.StartAddress, sector.Size), unit.Image.Read(sector.StartAddress, (int)sector.Size));
                }

                Assert.Null(Run(h => Facade.GenericRequestCompleted += (s, e) => h(e), () => _access.ExecuteGenericRequests("ECUSoftReset",
                    "ECUSoftResetFlash_Completed", new[] { definitions.ReadParameters["SoftReset"] }, new CancellationTokenSource(), Facade.ProgrammingSessionType)).Error);
                Assert.Equal(Facade.Get_CAN_ID_PATCH, unit.Image.Read(0x08000100, 16));
            }
            finally
            {
                _access.ApplyLicense(null);
            }
        }

        /// <summary>A download as the flasher sends it: request, blocks counted 1 to 255, then 0 on, exit.</summary>
        private void Download(uint address, byte[] data, int blockLength)
        {
            // BigEndian keeps only the low 24 bits of the length.
            FlashStep(() => _access.Request_Download(BigEndian(address, 4), BigEndian((uint)data.Length, 3), Facade.ProgrammingSessionType, CancellationToken.None));
            byte counter = 0;
            for (int at = 0; at < data.Length; at += blockLength)
            {
                // With 100 bytes and blockLength 32, the blocks are 32, 32, 32 and 4 bytes, with
                // counters 1 to 4.
                counter = (byte)(counter < 255 ? counter + 1 : 0);
                byte[] block = data.Skip(at).Take(blockLength).ToArray();
                FlashStep(() => _access.Transfer_Data_Download(counter, block, Session_Control_Type.Programming_Session, CancellationToken.None));
            }

            FlashStep(() => _access.Request_Transferexit(Session_Control_Type.Programming_Session, CancellationToken.None));
        }

        private void FlashStep(Action step)
        {
            DeviceResponse response = Flash(step);
            // Response_Info becomes the failure message, so a negative answer shows its details.
            Assert.True(response.IsPositiveResponse, response.Response_Info);
        }

        private static byte[] BigEndian(uint value, int count)
        {
            // The most significant byte comes first and bits above count bytes are dropped:
            // BigEndian(0x012345, 3) shifts by 16, 8 and 0 to give 01 23 45, while
            // BigEndian(0x01000000, 3) gives 00 00 00.
            return Enumerable.Range(1, count).Select(i => (byte)(value >> (8 * (count - i)))).ToArray();
        }
    }
}
