/*
 * Wraps a native digital and analog I/O library behind a static class. WebIONative declares the
 * P/Invoke entry points and the fixed-layout unit record. WebIO exposes overloads that copy
 * managed arrays into unmanaged scratch buffers before each native call and copy results back
 * afterwards. WebIO_Initial must run first, because it allocates those shared buffers and the
 * 32-slot unit table that the browse, read and write methods index into. The buffers are static
 * and reused on every call, so all callers share one scratch area, and the bit helpers turn a bit
 * number into a channel offset plus a one-bit mask.
 */
using System;
using System.Runtime.InteropServices;



namespace WebIOWrap
{
    /// <summary>
    /// P/Invoke declarations; parameters typed IntPtr expect pointers to unmanaged memory, which
    /// WebIO supplies from its own scratch buffers.
    /// </summary>
    internal class WebIONative
    {
        #region Global Type

        /// <summary>
        /// Sequential layout keeps the fields in declaration order for the native record, with the
        /// name embedded inline rather than passed as a pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct tagWEBIOUNIT
        {
            public byte btDevNo;
            public byte btUnitID;        
            public byte btSubID;
            public byte btTotalCh;
            public byte btChSize;            
             /// <summary>
             /// The name is marshalled as exactly 16 characters inside the struct; WebIO keeps only
             /// the text before the first '\0'.
             /// </summary>
             [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public char[] szName;
        }        
        #endregion


        #region API declaration
        [DllImport("WebIODLL.dll")]
        public static extern int WEBIOUNIT(ref tagWEBIOUNIT pWEBIOUNIT);
        
        //初始化DLL
        [DllImport("WebIODLL.dll")]
        public static extern short WebIO_Initial();

        //列出設備 /Dev0=生產測試板USB轉IO 01,Dev1=PCI1734,Dev3=PCI1756 02,Dev5=PCI1761,Dev6=USB-2050
        [DllImport("WebIODLL.dll")]
        public static extern bool WebIO_BrowseDevice(ref tagWEBIOUNIT pUsbIoUnit);

        //列一個設備
        [DllImport("WebIODLL.dll")]
        public static extern bool WebIO_BrowseDeviceIndex(short  nIndex, ref tagWEBIOUNIT pUsbIoUnit);

        //打開設備
        [DllImport("WebIODLL.dll")]
        public static extern IntPtr WebIO_Open(byte btDevNo, byte btUnitID);

        //關閉設備
        [DllImport("WebIODLL.dll")]
        public static extern bool WebIO_Close(Int32 hHandle);

        //讀數位某通道 btCH=通道號[0~7]/32](0xC1=讀bit0,0xC2=讀bit1...0xC8=讀bit7)
        [DllImport("WebIODLL.dll")]
        public static extern short WebIO_ReadDIO(Int32 hHandle, byte btCH, IntPtr btData);

        //讀數位某通道陣列 btLen=個數 pbtCH=通道號陣列[0~7]/32](0xC1=讀bit0,0xC2=讀bit1...0xC8=讀bit7)
        [DllImport("WebIODLL.dll")]
        public static extern short WebIO_MultiReadDIO(Int32 hHandle, byte btLen, IntPtr pbtCH, IntPtr pbtBuff);

        //寫數位某通道 btCH=通道號[0~7]/32](0xC1=寫bit0,0xC2=寫bit1...0xC8=寫bit7)
        [DllImport("WebIODLL.dll")]
        public static extern short WebIO_WriteDIO(Int32 hHandle, byte btCH, byte btData, byte btMask);

        //寫數位某通道陣列  btLen=個數 pbtCH=通道號陣列[0~7]/32](0xC1=讀bit0,0xC2=讀bit1...0xC8=讀bit7)
        [DllImport("WebIODLL.dll")]
        public static extern short WebIO_MultiWriteDIO(Int32 hHandle, byte btLen, IntPtr pbtCH, IntPtr pbtBuff, IntPtr pbtMask);

        //設定數位某通道方向 btLen=個數 pbtDir=方向陣列
        [DllImport("WebIODLL.dll")]
        public static extern short WebIO_SetChDirDIO(Int32 hHandle, byte btLen, IntPtr pbtDir);

        //讀ADIO某通道 btCH=ADIO通道0xB1=CH1..ADIO回傳是0 1 2 3 4 5 6 7分別為 CH1 CH2 CH3 CH4 CH5 CH6 CH7 CH8
        [DllImport("WebIODLL.dll")]
        public static extern short WebIO_ReadAIO(Int32 hHandle, byte btCH, IntPtr lData);

        //讀ADIO某通道陣列 btLen=通道號個數 pbtCH=通道號[0~7]ADIO回傳是0 1 2 3 4 5 6 7分別為 CH1 CH2 CH3 CH4 CH5 CH6 CH7 CH8
        [DllImport("WebIODLL.dll")]
        public static extern short WebIO_MultiReadAIO(Int32 hHandle, byte btLen, IntPtr pbtCH, IntPtr plBuff);

        //寫ADIO某通道 btCH=ADIO通道0xB1=CH1
        [DllImport("WebIODLL.dll")]
        public static extern short WebIO_WriteAIO(Int32 hHandle, byte btCH, Int32 lData);

        //寫ADIO陣列某通道 btLen=通道號個數 pbtCH=通道號[0~7]
        [DllImport("WebIODLL.dll")]
        public static extern short WebIO_MultiWriteAIO(Int32 hHandle, byte btLen, IntPtr pbtCH, IntPtr plBuff);

        //設定ADIO的增益 btCH=ADIO通道0xB1=CH1,CH2..... btGAIN = 1,2,4,8,10,20..250,500,1000
        [DllImport("WebIODLL.dll")]
        public static extern short WebIO_SetGainAIO(Int32 hHandle, byte btCH, byte btGain);
        #endregion
    }
    public static class WebIO
    {
        /// <summary>
        /// Managed scratch arrays of 256 entries, so any byte-sized btLen (at most 255) fits; rdata
        /// and rldata receive values copied back from native buffers and wldata stages narrowed
        /// analog values.
        /// </summary>
        private static byte[] chdata = new byte[256];
        private static byte[] rdata = new byte[256];
        private static byte[] wdata = new byte[256];
        private static byte[] mdata = new byte[256];
        private static Int32[] rldata = new Int32[256];
        private static Int32[] wldata = new Int32[256];

        /// <summary>
        /// Reused for two different allocation sizes in WebIO_Initial.
        /// </summary>
        private static int size;

        /// <summary>
        /// Holds the most recent handle returned by WebIO_Open.
        /// </summary>
        private static IntPtr p_handle;
        /// <summary>
        /// Unmanaged counterparts of the scratch arrays; they are IntPtr.Zero until WebIO_Initial
        /// allocates them.
        /// </summary>
        private static IntPtr p_chdata;
        private static IntPtr p_rdata;
        private static IntPtr p_wdata;
        private static IntPtr p_mdata;
        private static IntPtr p_rldata;
        private static IntPtr p_wldata;

        /// <summary>
        /// Native unit records indexed by device index; valid indices are 0 to 31 once
        /// WebIO_Initial creates the table.
        /// </summary>
        private static WebIONative.tagWEBIOUNIT[] WEBIOUNIT;
        /// <summary>
        /// Unit count from the native initialiser, used as the bound of the browse loop.
        /// </summary>
        private static short units = 0;

        #region Global Type

        /// <summary>
        /// Managed view of a unit with the name as a string; it has no layout attribute and is
        /// filled field by field from the native record.
        /// </summary>
        public struct tagWEBIOUNIT
        {
            public byte btDevNo;
            public byte btUnitID;
            public string szName;
            public byte btSubID;
            public byte btTotalCh;
            public byte btChSize;
        }
        #endregion

        #region API , DLL, CCL declaration

        //初始化DLL
        public static short WebIO_Initial()
        {
            // Buffer sizes work out to 1 × 256 = 256 bytes for each byte buffer and 4 × 256 = 1024
            // bytes for each Int32 buffer.
            WEBIOUNIT = new WebIONative.tagWEBIOUNIT[32];
            size = Marshal.SizeOf(rdata[0]) * rdata.Length;
            p_chdata = Marshal.AllocHGlobal(size);
            p_rdata = Marshal.AllocHGlobal(size);
            p_wdata = Marshal.AllocHGlobal(size);
            p_mdata = Marshal.AllocHGlobal(size);
            size = Marshal.SizeOf(rldata[0]) * rldata.Length;
            p_rldata = Marshal.AllocHGlobal(size);
            p_wldata = Marshal.AllocHGlobal(size);


            // The native return value is stored as the unit count and also returned to the caller.
            units = WebIONative.WebIO_Initial();

            return units;
        }

        //列出設備 /Dev0=生產測試板USB轉IO 01,Dev1=PCI1734,Dev3=PCI1756 02,Dev5=PCI1761,Dev6=USB-2050
        public static bool WebIO_BrowseDevice(tagWEBIOUNIT[] pUsbIoUnit)
        {
            // Walks indices 0 to units-1, so the caller's array must have at least units entries;
            // the method returns true whatever the native calls report.
            for (short i = 0; i < units; i++)
            {
                bool rs = WebIONative.WebIO_BrowseDeviceIndex(i, ref WEBIOUNIT[i]);

                pUsbIoUnit[i].btChSize = WEBIOUNIT[i].btChSize;
                pUsbIoUnit[i].btDevNo = WEBIOUNIT[i].btDevNo;
                pUsbIoUnit[i].btSubID = WEBIOUNIT[i].btSubID;
                pUsbIoUnit[i].btTotalCh = WEBIOUNIT[i].btTotalCh;
                pUsbIoUnit[i].btUnitID = WEBIOUNIT[i].btUnitID;
                // Turns the fixed char array into a string and keeps the part before the first
                // NUL, e.g. "AB\0\0..." becomes "AB".
                pUsbIoUnit[i].szName = new string(WEBIOUNIT[i].szName).Split('\0')[0];

                // On a native failure the slot has already been copied; setting i to units then
                // ends the loop after this iteration.
                if (rs == false)
                {
                    i = units;
                }
            }

            return true;
        }

        /// <summary>
        /// Refreshes one slot of the shared table from native code and copies it to the caller;
        /// nIndex must be 0 to 31.
        /// </summary>
        public static bool WebIO_BrowseDeviceIndex(short nIndex, ref tagWEBIOUNIT pUsbIoUnit)
        {
            bool rs = WebIONative.WebIO_BrowseDeviceIndex(nIndex, ref WEBIOUNIT[nIndex]);

            pUsbIoUnit.btChSize = WEBIOUNIT[nIndex].btChSize;
            pUsbIoUnit.btDevNo = WEBIOUNIT[nIndex].btDevNo;
            pUsbIoUnit.btSubID = WEBIOUNIT[nIndex].btSubID;
            pUsbIoUnit.btTotalCh = WEBIOUNIT[nIndex].btTotalCh;
            pUsbIoUnit.btUnitID = WEBIOUNIT[nIndex].btUnitID;
            pUsbIoUnit.szName = new string(WEBIOUNIT[nIndex].szName).Split('\0')[0];

            return rs;
        }

        /// <summary>
        /// Same native lookup as WebIO_BrowseDeviceIndex, but it returns only the device number,
        /// unit ID and trimmed name.
        /// </summary>
        public static bool WebIO_BrowseDeviceInfo(short nIndex, ref byte pbtDevno, ref byte pbtUnitID, ref string pszName)
        {
            bool rs = WebIONative.WebIO_BrowseDeviceIndex(nIndex, ref WEBIOUNIT[nIndex]);

            pbtDevno = WEBIOUNIT[nIndex].btDevNo;
            pbtUnitID = WEBIOUNIT[nIndex].btUnitID;
            pszName = new string(WEBIOUNIT[nIndex].szName).Split('\0')[0];

            return rs;
        }

        //打開主機
        public static Int32 WebIO_Open(byte btDevNo, byte btUnitID)
        {
            // The handle is returned as Int32 because the other wrappers take Int32 handles; on a
            // 64-bit process the explicit IntPtr-to-int conversion throws OverflowException if the
            // value does not fit.
            p_handle = WebIONative.WebIO_Open(btDevNo, btUnitID);

            return (int)p_handle;
        }

        //關閉主機
        public static bool WebIO_Close(Int32 handle)
        {
            return WebIONative.WebIO_Close(handle);
        }

        //讀數位某通道 btCH=通道號[0~7]/32](0xC1=讀bit0,0xC2=讀bit1...0xC8=讀bit7)
        public static short WebIO_ReadDIO(Int32 hHandle, byte btCH, ref byte pbtData)
        {
            short rs;
           
            // Native code writes one byte into p_rdata; only that first byte is copied back.
            rs = WebIONative.WebIO_ReadDIO(hHandle, btCH, p_rdata);
            Marshal.Copy(p_rdata, rdata, 0, 1);

            pbtData = rdata[0];
					
            return rs;
        }

        //讀數位某通道陣列 btLen=個數 pbtCH=通道號陣列[0~7]/32](0xC1=讀bit0,0xC2=讀bit1...0xC8=讀bit7)
        public static short WebIO_MultiReadDIO(Int32 hHandle, byte btLen, ref byte[] pbtCH, ref byte[] pbtData)
        {            
            // pbtCH and pbtData must each hold at least btLen elements; results are copied
            // straight from the unmanaged read buffer into pbtData.
            Marshal.Copy(pbtCH, 0, p_chdata, btLen);
            short rs = WebIONative.WebIO_MultiReadDIO(hHandle, btLen, p_chdata, p_rdata);
            Marshal.Copy(p_rdata, pbtData, 0, btLen);

            return rs;
        }

        //寫數位某通道 btCH=通道號[0~7]/32](0xC1=寫bit0,0xC2=寫bit1...0xC8=寫bit7)
        public static short WebIO_WriteDIO(Int32 hHandle, byte btCH, byte btData, byte btMask)
        {
            return WebIONative.WebIO_WriteDIO(hHandle, btCH, btData, btMask);
        }

        //寫數位某通道陣列 btLen=個數 pbtCH=通道號陣列[0~7]/32](0xC1=讀bit0,0xC2=讀bit1...0xC8=讀bit7)
        public static short WebIO_MultiWriteDIO(Int32 hHandle, byte btLen, ref byte[] pbtCH, ref byte[] pbtBuff, ref byte[] pbtMask)
        {
            // All three arrays must hold at least btLen elements; each is staged in its own
            // unmanaged buffer before the single native call.
            Marshal.Copy(pbtCH, 0, p_chdata, btLen);
            Marshal.Copy(pbtBuff, 0, p_wdata, btLen);
            Marshal.Copy(pbtMask, 0, p_mdata, btLen);
            short rs = WebIONative.WebIO_MultiWriteDIO(hHandle, btLen, p_chdata, p_wdata, p_mdata);

            return rs;
        }

        //設定數位某通道方向 btLen=個數 pbtDir=方向陣列
        public static short WebIO_SetChDirDIO(Int32 hHandle, byte btLen, ref byte[] pbtDir)
        {
            // The direction array is staged in the channel buffer p_chdata, not in a buffer of its
            // own.
            Marshal.Copy(pbtDir, 0, p_chdata, btLen);
            short rs = WebIONative.WebIO_SetChDirDIO(hHandle, btLen, p_chdata);

            return rs;
        }

        // 設定數位某通道寫On, bit= 通道的第幾個bit
        public static Int32 WebIO_WriteBitDIOoN(Int32 hHandle, byte btCH, byte btBit)
        {
            // Example: btCH=0xC1, btBit=10 gives ch=0xC2, bit=2, mask=0x04, so bit numbers past 7
            // move on to later channel codes.
            byte ch = btCH;
            ch += (byte)(btBit / 8);                           //通道的第幾個bit
            byte bit = (byte)(btBit % 8);                      //通道控制第bit
            byte mask = (byte)(1 << bit);                      //對應第bit通道控制的數值

            // Data equals the mask, so the selected bit is written as 1.
            return WebIO_WriteDIO(hHandle, ch, mask, mask);
        }

        /// <summary>
        /// Opens the unit, writes the bit and closes the handle before returning the write result;
        /// this overload is told apart from the handle version by its four arguments.
        /// </summary>
        public static Int32 WebIO_WriteBitDIOoN(byte btDevNo, byte btUnitID, byte btCH, byte btBit)
        {
            Int32 handle = WebIO_Open(btDevNo, btUnitID);
            Int32 rs = WebIO_WriteBitDIOoN(handle, btCH, btBit);
            WebIO_Close(handle);

            return rs;
        }

        // 設定數位某通道寫Off, bit= 通道的第幾個bit
        public static Int32 WebIO_WriteBitDIOoFF(Int32 hHandle, byte btCH, byte btBit)
        {
            byte ch = btCH;
            ch += (byte)(btBit / 8);                           //通道的第幾個bit
            byte bit = (byte)(btBit % 8);                      //通道控制第bit
            byte mask = (byte)(1 << bit);                      //對應第bit通道控制的數值
            
            // Data 0 with the same mask writes the selected bit as 0, e.g. btBit=3 gives mask
            // 0x08.
            return WebIO_WriteDIO(hHandle, ch, 0, mask);
        }

        /// <summary>
        /// Same open, write and close sequence as the On overload, clearing the bit instead.
        /// </summary>
        public static Int32 WebIO_WriteBitDIOoFF(byte btDevNo, byte btUnitID, byte btCH, byte btBit)
        {
            Int32 handle = WebIO_Open(btDevNo, btUnitID);
            Int32 rs = WebIO_WriteBitDIOoFF(handle, btCH, btBit);
            WebIO_Close(handle);

            return rs;
        }

        //讀ADIO某通道 btCH=ADIO通道0xB1=CH1..ADIO回傳是0 1 2 3 4 5 6 7分別為 CH1 CH2 CH3 CH4 CH5 CH6 CH7 CH8
        public static short WebIO_ReadAIO(Int32 hHandle, byte btCH, ref Int32 plData)
        {
            short rs;

            // Native code writes one Int32 into p_rldata, which is copied back through rldata.
            rs = WebIONative.WebIO_ReadAIO(hHandle, btCH, p_rldata);
            Marshal.Copy(p_rldata, rldata, 0, 1);
            plData = rldata[0];

            return rs;
        }

        //寫ADIO某通道 btCH=ADIO通道0xB1=CH1
        public static short WebIO_WriteAIO(Int32 hHandle, byte btCH, Int32 lData)
        {
            return WebIONative.WebIO_WriteAIO(hHandle, btCH, lData);
        }

        //讀ADIO陣列某通道 btLen=通道號個數 pbtCH=通道號[0~7]ADIO回傳是0  1  2  3  4  5  6  7分別為 CH1 CH2 CH3 CH4 CH5 CH6 CH7 CH8
        public static short WebIO_MultiReadAIO(Int32 hHandle, byte btLen, ref byte[] pbtCH, ref long[] plData)
        {

            // Results come back as Int32 and are widened into the caller's long array, which must
            // hold at least btLen elements.
            Marshal.Copy(pbtCH, 0, p_chdata, btLen);
            short rs = WebIONative.WebIO_MultiReadAIO(hHandle, btLen, p_chdata, p_rldata);
            Marshal.Copy(p_rldata, rldata, 0, btLen);
            for (int i = 0; i < btLen; i++)
            {
                plData[i] = rldata[i];
            }

            return rs;
        }

        //寫ADIO陣列某通道 btLen=通道號個數 pbtCH=通道號[0~7]
        public static short WebIO_MultiWriteAIO(Int32 hHandle, byte btLen, ref byte[] pbtCH, ref long[] plData)
        {
            // Each long is narrowed with an Int32 cast; in an unchecked context values outside the
            // Int32 range keep only their low 32 bits, e.g. 4294967297 becomes 1.
            Marshal.Copy(pbtCH, 0, p_chdata, btLen);
            for (int i = 0; i < btLen; i++)
            {
                wldata[i] = (Int32)plData[i];
            }
            // Copies btLen Int32 values, that is 4 × btLen bytes, into the unmanaged write buffer.
            Marshal.Copy(wldata, 0, p_wldata, btLen);
            short rs = WebIONative.WebIO_MultiWriteAIO(hHandle, btLen, p_chdata, p_wldata);

            return rs;
        }

        //設定ADIO的增益 btCH=ADIO通道0xB1=CH1,CH2..... btGAIN = 1,2,4,8,10,20..250,500,1000
        public static short WebIO_SetGainAIO(Int32 hHandle, byte btCH, byte btGain)
        {
            // Passes the call straight to the native gain setter with no buffer staging.
            return WebIONative.WebIO_SetGainAIO(hHandle, btCH, btGain);
        }
        #endregion
    }
}
