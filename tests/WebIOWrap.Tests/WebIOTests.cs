/*
 * Checks WebIO against the two boards from the test settings: device 6 unit 0 (USB-2050) and
 * device 1 unit 1 (PCI1734). Results are checked through status codes: 0 is success, -1 a handle
 * not open and -2 a write to an input port. Open returns 0 for a board not attached. Written
 * values are confirmed by reading them back through ReadPort or the multi-read calls.
 */
using WebIOWrap;
using Xunit;

namespace WebIOWrap.Tests
{
    // WebIO is static: the tests stay in this one class, so that they run one after another.
    // Each starts anew from WebIO_Initial, with the two boards that WebIOWrap.runsettings sets in WEBIO_DEVICES.
    public class WebIOTests
    {
        /// <summary>
        /// Handle to device 6 unit 0. Some tests close it, and xUnit builds a new instance, and so
        /// reopens it, for every test.
        /// </summary>
        private readonly int handle;

        /// <summary>
        /// Calling WebIO_Initial before opening resets the port values, so expectations such as
        /// 0xF0 or 0x0F below start from zero.
        /// </summary>
        public WebIOTests()
        {
            WebIO.WebIO_Initial();
            handle = WebIO.WebIO_Open(6, 0);
        }

        /// <summary>
        /// Asserts the read status is 0, so a failed read can't pass as data. Widens the byte to
        /// int so it compares directly with int literals and tuples.
        /// </summary>
        private int ReadPort(byte btCH)
        {
            byte data = 0;
            Assert.Equal(0, WebIO.WebIO_ReadDIO(handle, btCH, ref data));
            return data;
        }

        [Fact]
        public void Initial_CountsTheAttachedBoards()
        {
            Assert.Equal(2, WebIO.WebIO_Initial());
        }

        [Fact]
        public void Browse_ListsEachBoardWithItsName()
        {
            // Sized for the two configured boards, with device 6 unit 0 at index 0 and device 1
            // unit 1 at index 1.
            var units = new WebIO.tagWEBIOUNIT[2];
            Assert.True(WebIO.WebIO_BrowseDevice(units));
            Assert.Equal((6, 0, "USB-2050"), (units[0].btDevNo, units[0].btUnitID, units[0].szName));
            Assert.Equal((1, 1, "PCI1734", 32, 4), (units[1].btDevNo, units[1].btUnitID, units[1].szName, units[1].btTotalCh, units[1].btChSize));

            var unit = new WebIO.tagWEBIOUNIT();
            Assert.True(WebIO.WebIO_BrowseDeviceIndex(1, ref unit));
            Assert.Equal("PCI1734", unit.szName);

            // devNo and unitID start at values other than the expected ones, so the assert shows
            // the call wrote them. The first argument is the browse index.
            byte devNo = 0, unitID = 9;
            string name = null;
            Assert.True(WebIO.WebIO_BrowseDeviceInfo(0, ref devNo, ref unitID, ref name));
            Assert.Equal((6, 0, "USB-2050"), (devNo, unitID, name));
        }

        [Fact]
        public void BrowseDeviceIndex_PastTheLastBoard_ReturnsFalse()
        {
            var unit = new WebIO.tagWEBIOUNIT();
            // Indices run 0 to 1 for two boards, so 2 is one past the end.
            Assert.False(WebIO.WebIO_BrowseDeviceIndex(2, ref unit));
        }

        [Fact]
        public void Open_AttachedBoard_ClosesOnce()
        {
            int h = WebIO.WebIO_Open(1, 1);
            Assert.NotEqual(0, h);
            Assert.True(WebIO.WebIO_Close(h));
            Assert.False(WebIO.WebIO_Close(h));
        }

        [Fact]
        public void Open_BoardNotAttached_ReturnsZero()
        {
            // Device 6 is attached only as unit 0, so asking for unit 1 yields 0 instead of a
            // handle.
            Assert.Equal(0, WebIO.WebIO_Open(6, 1));
        }

        [Fact]
        public void Calls_OnAHandleNotOpen_ReturnMinusOne()
        {
            // Once the constructor's handle is closed, both digital and analog calls on it report
            // -1.
            WebIO.WebIO_Close(handle);
            byte data = 0;
            Assert.Equal(-1, WebIO.WebIO_ReadDIO(handle, 0, ref data));
            Assert.Equal(-1, WebIO.WebIO_WriteAIO(handle, 0xB1, 5));
        }

        [Fact]
        public void WriteDIO_ChangesOnlyTheBitsOfItsMask()
        {
            // Port 0 is set to 0xFF, then data 0x00 under mask 0x0F clears only the low nibble:
            // 0xFF becomes 0xF0.
            Assert.Equal(0, WebIO.WebIO_WriteDIO(handle, 0, 0xFF, 0xFF));
            Assert.Equal(0, WebIO.WebIO_WriteDIO(handle, 0, 0x00, 0x0F));
            Assert.Equal(0xF0, ReadPort(0));

            byte[] ch = { 1, 2 }, data = { 0xAA, 0xFF }, mask = { 0xFF, 0x0F }, read = new byte[2];
            // Port 1 takes 0xAA under a full mask. Port 2 takes 0xFF under mask 0x0F, so its high
            // nibble keeps the reset value 0 and it reads 0x0F.
            Assert.Equal(0, WebIO.WebIO_MultiWriteDIO(handle, 2, ref ch, ref data, ref mask));
            Assert.Equal(0, WebIO.WebIO_MultiReadDIO(handle, 2, ref ch, ref read));
            Assert.Equal(new byte[] { 0xAA, 0x0F }, read);

            ch = new byte[32]; data = new byte[32]; mask = new byte[32]; read = new byte[32];
            // Ports 0 to 31 each get i + 100 under a full mask, so one call writes and reads back
            // 32 ports.
            for (int i = 0; i < 32; i++) (ch[i], data[i], mask[i]) = ((byte)i, (byte)(i + 100), 0xFF);
            Assert.Equal(0, WebIO.WebIO_MultiWriteDIO(handle, 32, ref ch, ref data, ref mask));
            Assert.Equal(0, WebIO.WebIO_MultiReadDIO(handle, 32, ref ch, ref read));
            Assert.Equal(data, read);
        }

        [Fact]
        public void SetChDirDIO_InputPortIgnoresWrites()
        {
            byte[] dir = { 0, 1 };
            // Direction 0 keeps port 0 an output and 1 makes port 1 an input. The write to port 1
            // returns -2 and the port still reads 0.
            Assert.Equal(0, WebIO.WebIO_SetChDirDIO(handle, 2, ref dir));
            Assert.Equal(-2, WebIO.WebIO_WriteDIO(handle, 1, 0xFF, 0xFF));
            Assert.Equal(0, WebIO.WebIO_WriteDIO(handle, 0, 0xFF, 0xFF));
            Assert.Equal((0xFF, 0), (ReadPort(0), ReadPort(1)));
        }

        [Fact]
        public void WriteBitDIO_SwitchesOneBitByHandleOrByBoard()
        {
            // Bit 9 counted from port 0 lands in port 1: 9 = 8 × 1 + 1, so port 1 reads 0x02 while
            // port 0 stays 0.
            Assert.Equal(0, WebIO.WebIO_WriteBitDIOoN(handle, 0, 9));
            Assert.Equal((0, 0x02), (ReadPort(0), ReadPort(1)));
            Assert.Equal(0, WebIO.WebIO_WriteBitDIOoFF(handle, 0, 9));
            Assert.Equal(0, ReadPort(1));

            // The byte casts select the overload that names device 6, unit 0, port 0 and bit 3
            // (0x08) instead of a handle. Close still succeeds once afterwards, so this path
            // leaves the handle open.
            Assert.Equal(0, WebIO.WebIO_WriteBitDIOoN((byte)6, (byte)0, (byte)0, (byte)3));
            Assert.Equal(0x08, ReadPort(0));
            Assert.Equal(0, WebIO.WebIO_WriteBitDIOoFF((byte)6, (byte)0, (byte)0, (byte)3));
            Assert.Equal(0, ReadPort(0));
            Assert.True(WebIO.WebIO_Close(handle));
            Assert.False(WebIO.WebIO_Close(handle));
        }

        [Fact]
        public void AIO_ReadsBackWhatWasWritten()
        {
            int value = 0;
            Assert.Equal(0, WebIO.WebIO_WriteAIO(handle, 0xB1, 123));
            // Channel code 0xB1 and index 0 reach the same channel, just as 0xB3 and 0xB4 match
            // indices 2 and 3 below.
            Assert.Equal(0, WebIO.WebIO_ReadAIO(handle, 0, ref value));
            Assert.Equal(123, value);

            byte[] ch = { 2, 3 }, chB = { 0xB3, 0xB4 };
            long[] data = { 5, -6 }, read = new long[2];
            Assert.Equal(0, WebIO.WebIO_MultiWriteAIO(handle, 2, ref ch, ref data));
            Assert.Equal(0, WebIO.WebIO_MultiReadAIO(handle, 2, ref chB, ref read));
            Assert.Equal(data, read);
        }

        [Fact]
        public void SetGainAIO_ScalesTheChannelRead()
        {
            int value = 0;
            WebIO.WebIO_WriteAIO(handle, 0xB2, 25);
            // Gain 4 scales the 25 written to 0xB2, read as index 1: 25 × 4 = 100.
            Assert.Equal(0, WebIO.WebIO_SetGainAIO(handle, 0xB2, 4));
            Assert.Equal(0, WebIO.WebIO_ReadAIO(handle, 1, ref value));
            Assert.Equal(100, value);
        }
    }
}
