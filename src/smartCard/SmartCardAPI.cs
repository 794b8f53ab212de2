using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;

namespace EasySmartCardApp.smartCard
{
    /// <summary>
    /// Wrapper around the WinSCard smart card API.
    /// </summary>
    public class SmartCardAPI
    {
        #region 處理 DllImport 方法指標
        // 記憶體配置。 可自動配置多少記憶體來存放內容
        private const uint SCARD_AUTOALLOCATE = 0xFFFFFFFF;    // SCARD_AUTOALLOCATE is (DWORD)-1 
        /// <summary>
        /// Protocol not set  
        /// </summary>
        private const uint SCARD_PROTOCOL_UNDEFINED = 0x00000000;


        // Values for Scope in SCardEstablishContext
        private const int SCARD_SCOPE_USER = 0x0; // Scope is user space
        /// <summary>
        /// Scope passed to SCardEstablishContext. Every method here uses the system scope.
        /// </summary>
        private const int SCARD_SCOPE_TERMINAL = 0x1; // Scope is terminal
        private const int SCARD_SCOPE_SYSTEM = 0x2; // Scope is system-wide

        /// <summary>
        /// Reader group names end in NUL because the API takes them as multi-strings.
        /// </summary>
        private const string SCARD_ALL_READERS = "SCard$AllReaders\0";
        private const string SCARD_DEFAULT_READERS = "SCard$DefaultReaders\0";
        private const string CARD_LOCAL_READERS = "SCard$LocalReaders\0";
        private const string SCARD_SYSTEM_READERS = "SCard$SystemReaders\0";

        /// <summary> 
        /// 共享模式。 應用程式及 PC/SC 均可使用讀卡機
        /// </summary> 
        private const int SCARD_SHARE_SHARED = 0x00000002;
        /// <summary> 
        /// 獨佔模式，應用程式可使用讀卡機。  PC/SC 不允許使用它
        /// </summary> 
        private const int SCARD_SHARE_EXCLUSIVE = 0x00000001;
        /// <summary> 
        /// 只能使用 SCardControl()
        /// </summary> 
        private const int SCARD_SHARE_DIRECT = 0x00000003;

        // Service Provider abstracted interface types. These are the
        // types of interface data that the service provider offers. For
        // many drivers and hardware platforms only one type is supported.
        private const int SCARD_PROTOCOL_T0 = 0x00000001; // T=0 or Character device
        private const int SCARD_PROTOCOL_T1 = 0x00000002; // T=1 or Block device
        private const int SCARD_PROTOCOL_RAW = 0x00000004; // Raw data by PCSC clients

        // ReaderAction action type.
        private const int SCARD_LEAVE_CARD = 0x00000000; // Do nothing
        private const int SCARD_RESET_CARD = 0x00000001; // Reset the card 
        private const int SCARD_UNPOWER_CARD = 0x00000002; // Power down the card                        
        private const int SCARD_EJECT_CARD = 0x00000003; // Eject the card   
        #endregion

        /// <summary>
        /// Sequential layout keeps dwProtocol before cbPciLength, matching the native header. Two
        /// uints make cbPciLength 8 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class SCARD_IO_REQUEST
        {
            internal uint dwProtocol;
            internal uint cbPciLength;
            public SCARD_IO_REQUEST(uint protocol)
            {
                dwProtocol = protocol;
                cbPciLength = (uint)Marshal.SizeOf(typeof(SCARD_IO_REQUEST));
            }
        };

        private IntPtr SC_hSC = IntPtr.Zero;
        private IntPtr SC_hCardHandle = IntPtr.Zero;

        [DllImport("WinScard.dll", EntryPoint = "SCardSetTimeout")]
        public static extern int SCardSetTimeout(IntPtr hContext, int dwTimeout);


        /// <summary>
        ///  Establish a Resource Manager context (scope being user, terminal or system).
        /// </summary>
        [DllImport("WinScard.dll", EntryPoint = "SCardEstablishContext")]
        public static extern int SCardEstablishContext(int dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext);

        /// <summary>
        /// frees an established Resource Manager 會與作業系統互動
        /// </summary>
        [DllImport("WinScard.dll", EntryPoint = "SCardReleaseContext")]
        private static extern int SCardReleaseContext(IntPtr hContext);

        /// <summary>
        /// Connect to the hardware (card/terminal), specify sharing mode (exclusive, shared, direct).
        /// 連接到讀卡機，會與作業系統互動
        /// </summary>
        [DllImport("WinScard.dll", EntryPoint = "SCardConnect")]
        public static extern int SCardConnect(IntPtr hContext, string szReader, uint dwShareMode,
                           uint dwPreferredProtocols, out IntPtr phCard, out uint pdwActiveProtocol);

        /// <summary>
        /// 斷開智慧卡連線 會與作業系統互動
        /// </summary>
        [DllImport("WinScard.dll", EntryPoint = "SCardDisconnect")]
        private static extern int SCardDisconnect(IntPtr hCard, uint dwDisposition);


        /// <summary>
        /// 列出讀卡機群組
        /// </summary>
        [DllImport("WinScard.dll", EntryPoint = "SCardListReaderGroups")]
        public static extern int SCardListReaderGroups(IntPtr hContext,ref string cGroups, ref int nStringSize);

        /// <summary>
        /// 列出連接的讀卡器
        /// </summary>
        [DllImport("WinScard.dll", EntryPoint = "SCardListReaders")]
        public static extern int SCardListReaders(IntPtr hContext, string cGroups,
		                                          byte[] cReaderLists, ref int nReaderCount);


        /// <summary>
        /// This function tells the smart card subsystem that a block of memory,
        ///  previously returned from the smart card subsystem in response to another 
        ///  smart card function, is no longer needed by the caller.
        /// </summary>
        [DllImport("WinScard.dll", EntryPoint = "SCardFreeMemory")]
        private static extern int SCardFreeMemory(IntPtr hContext, string cResourceToFree);

        [DllImport("WinScard.dll", EntryPoint = "SCardGetAttrib")]
        public static extern int SCardGetAttrib(IntPtr hContext, uint dwAttrId, byte[] bytRecvAttr,
            ref int nRecLen);

        /// <summary>
        /// SCardTransmit 函數 - 命令傳遞
        /// </summary>
        /// <param name="hCard">卡片連線 handle</param>
        /// <param name="pioSendPci">An SCARD_IO_REQUEST structure that begins an
        /// ouput protocol control information structure.  The format of the
        /// TransmitData depends on the protocol control information.</param>
        /// <param name="pbSendBuffer">The actual data to be written to the card.
        /// The format depends on the protocol header.</param>
        /// <param name="cbSendLength">The length, in bytes, of the pbSendBuffer
        /// parameter.</param>
        /// <param name="pioRecvPci">An SCARD_IO_REQUEST structure that begins
        /// an input protocol control information structure.  The format of
        /// the pbRecvBuffer depends on the returned protocol.</param>
        /// <param name="pbRecvBuffer">The returned data from the smart card</param>
        /// <param name="pcbRecvLength">On input, supplies the length, in bytes,
        /// of the pbRecvBuffer parameter, on output receives the actual number
        /// of bytes received from the smart card.</param>
        /// <returns>Returns SCARD_S_SUCCESS if successful; otherwise returns error
        /// code.</returns>
        [DllImport("WinScard.dll", EntryPoint = "SCardTransmit")]
        private static extern int SCardTransmit(IntPtr hCard, SCARD_IO_REQUEST pioSendPci,
            byte[] pbSendBuffer, int cbSendLength, SCARD_IO_REQUEST pioRecvPci,
            byte[] pbRecvBuffer, ref int pcbRecvLength);

        [DllImport("kernel32", CharSet = CharSet.Ansi)]
        public static extern IntPtr LoadLibrary(string libName);

        [DllImport("kernel32", CharSet = CharSet.Ansi)]
        public static extern bool FreeLibrary(IntPtr module);

        [DllImport("kernel32", CharSet = CharSet.Ansi)]
        public static extern IntPtr GetProcAddress(IntPtr module, string export);

        [DllImport("winscard.dll", EntryPoint = "SCardStatus")]
        private static extern uint SCardStatus(IntPtr hCard, byte[] szReaderName, ref int pcchReaderLen,
            ref int pdwState, ref int pdwProtocol, byte[] pbAtr, ref int pcbAtrLen);



        #region 實作ADPU 傳遞方法 GM_SAM_ADPU
        /// <summary>
        /// 執行ADPU2傳遞
        /// </summary>
        /// <param name="Cmd">傳送資料(Header+檔頭))</param>
        /// <param name="inData">request contend資料</param>
        /// <param name="outData">回應資料</param>
        /// <param name="RpsLe">回來資料長度</param>
        /// <param name="SendStr">送出指令的十六進位字串</param>
        /// <param name="RcvStr">接收資料的十六進位字串</param>
        /// <returns></returns>
        public int GM_SAM_ADPU2(byte[] Cmd, byte[] inData, byte[] outData,
                               ref int RpsLe, ref string SendStr, ref string RcvStr)
        {
            // Builds a short APDU from Cmd and sends it. Cmd[0..3] are CLA INS P1 P2, Cmd[4] is Lc
            // and Cmd[6] is Le; inData must hold at least Cmd[4] bytes. Returns 5 when the
            // transmit call fails, otherwise the card status word as SW1*256+SW2. SendStr and
            // RcvStr get the dash-separated hex of the bytes sent and of the final answer.
            int StatusCode = 0; //狀態碼 成功/失敗
            byte[] Send = new byte[261];
            byte[] Rcv = new byte[258];
            RpsLe = 0;
            byte[] bytCom = new byte[512];
            int nCommandLenth = 0;
            // The four header bytes always go first. The command grows from here, so nCommandLenth
            // is both the write index and the final length.
            bytCom[nCommandLenth++] = Cmd[0];
            bytCom[nCommandLenth++] = Cmd[1];
            bytCom[nCommandLenth++] = Cmd[2];
            bytCom[nCommandLenth++] = Cmd[3];
            // Lc and its data are added only when Lc is non-zero. For example, header 00 A4 04 00
            // with Lc 02 and two data bytes gives 4+1+2 = 7 bytes.
            if (Cmd[4] != 0)
            {
                bytCom[nCommandLenth++] = Cmd[4];
                Array.ConstrainedCopy(inData, 0, bytCom, nCommandLenth, Cmd[4]);
                nCommandLenth = nCommandLenth + Cmd[4];
            }
            // A non-zero Le is appended as the last byte. The 6C retry below depends on Le being
            // the last byte.
            if (Cmd[6] != 0) bytCom[nCommandLenth++] = Cmd[6];
            // With neither Lc nor Le, a zero Le byte is appended, so the shortest command sent is
            // 5 bytes.
            if (Cmd[4] == 0 && Cmd[6] == 0) bytCom[nCommandLenth++] = 0;//Le歸零，強制歸零

            Array.ConstrainedCopy(bytCom, 0, Send, 0, nCommandLenth);
            SendStr = BitConverter.ToString(Send, 0, nCommandLenth);
            // The receive length is in/out for SCardTransmit. It must hold the buffer capacity
            // (258) before every call and holds the bytes received afterwards.
            RpsLe = Rcv.Length;
            // Trimmed so that Send.Length equals the command length passed to the card.
            Array.Resize(ref Send, nCommandLenth);
            // The protocol comes from the one negotiated in Connect. Connect must run first, or
            // the protocol stays 0.
            SCARD_IO_REQUEST scRcvPci = new SCARD_IO_REQUEST(scPrefProtocol);

            // The same request object serves as both send and receive protocol information.
            StatusCode = SCardTransmit(SC_hCardHandle, scRcvPci, Send, Send.Length, scRcvPci, Rcv, ref RpsLe);

            if (StatusCode != 0)
            {
                RpsLe = 0;
                return 5;
            }

            // SW1 0x61 means more data is waiting and SW2 gives its length. GET RESPONSE (00 C0 00
            // 00 Le=SW2) fetches it into the same buffer.
            if (Rcv[RpsLe - 2] == 0x61)
            {
                byte[] GetRsp = { 0x00, 0xC0, 0x00, 0x00, 0x00 };
                GetRsp[4] = Rcv[RpsLe - 1];
                RpsLe = Rcv.Length;
                StatusCode = SCardTransmit(SC_hCardHandle, scRcvPci, GetRsp, GetRsp.Length, scRcvPci, Rcv, ref RpsLe);

            }
            else if (Rcv[RpsLe - 2] == 0x6C)
            {
                Send[nCommandLenth - 1] = Rcv[RpsLe - 1];
                RpsLe = Rcv.Length;
                StatusCode = SCardTransmit(SC_hCardHandle, scRcvPci, Send, Send.Length, scRcvPci, Rcv, ref RpsLe);

            }

            if (StatusCode != 0)
            {
                RpsLe = 0;
                return 5;
            }

            RcvStr = BitConverter.ToString(Rcv, 0, RpsLe);
            // The status word is the last two bytes. For example, 90 00 gives 0x90*256+0x00 =
            // 36864.
            StatusCode = Rcv[RpsLe - 2] * 256 + Rcv[RpsLe - 1];

            // Only the data before the status word is copied, so outData needs room for RpsLe-2
            // bytes.
            if (RpsLe > 2)
            {
                Array.ConstrainedCopy(Rcv, 0, outData, 0, RpsLe - 2);
            }
            // On return RpsLe counts data bytes only, without SW1 SW2.
            RpsLe = RpsLe - 2; //排除結尾碼

            return StatusCode;
        }


        /// <summary>
        /// 執行ADPU傳遞
        /// </summary>
        /// <param name="Cmd">傳送資料(Header+檔頭))</param>
        /// <param name="inData">request contend資料</param>
        /// <param name="outData">回應資料</param>
        /// <param name="RpsLe">回來資料長度</param>
        /// <param name="TimeOut">逾時時間(未使用)</param>
        /// <returns></returns>
        public int GM_SAM_ADPU(byte[] Cmd, byte[] inData, byte[] outData,
                              ref int RpsLe, int TimeOut)
        {
            // Same exchange as GM_SAM_ADPU2, but it builds no hex strings. TimeOut is not read.
            int StatusCode = 0; //狀態碼 成功/失敗
            byte[] Send = new byte[261];
            byte[] Rcv = new byte[258];
            RpsLe = 0;
            byte[] bytCom = new byte[512];
            int nCommandLenth = 0;
            bytCom[nCommandLenth++] = Cmd[0];
            bytCom[nCommandLenth++] = Cmd[1];
            bytCom[nCommandLenth++] = Cmd[2];
            bytCom[nCommandLenth++] = Cmd[3];
            // Lc and its data are added only when Lc is non-zero. Lc is also the number of inData
            // bytes copied.
            if (Cmd[4] != 0)
            {
                bytCom[nCommandLenth++] = Cmd[4];
                Array.ConstrainedCopy(inData, 0, bytCom, nCommandLenth, Cmd[4]);
                nCommandLenth = nCommandLenth + Cmd[4];
            }
            // Le, when present, is the last byte of the command, which the 6C retry overwrites.
            if (Cmd[6] != 0) bytCom[nCommandLenth++] = Cmd[6];
            if (Cmd[4] == 0 && Cmd[6] == 0) bytCom[nCommandLenth++] = 0;//Le歸零，強制歸零

            Array.ConstrainedCopy(bytCom, 0, Send, 0, nCommandLenth);
            // Reset to the buffer capacity before transmit, because the value is overwritten with
            // the received count.
            RpsLe = Rcv.Length;
            Array.Resize(ref Send, nCommandLenth);

            SCARD_IO_REQUEST scRcvPci = new SCARD_IO_REQUEST(scPrefProtocol);

            StatusCode = SCardTransmit(SC_hCardHandle, scRcvPci, Send, Send.Length, scRcvPci, Rcv, ref RpsLe);

            if (StatusCode != 0)
            {
                RpsLe = 0;
                return 5;
            }

            // 61 xx means GET RESPONSE with Le = xx. The answer replaces the first one in Rcv.
            if (Rcv[RpsLe - 2] == 0x61)
            {
                byte[] GetRsp = { 0x00, 0xC0, 0x00, 0x00, 0x00 };
                GetRsp[4] = Rcv[RpsLe - 1];
                RpsLe = Rcv.Length;
                StatusCode = SCardTransmit(SC_hCardHandle, scRcvPci, GetRsp, GetRsp.Length, scRcvPci, Rcv, ref RpsLe);

            }
            else if (Rcv[RpsLe - 2] == 0x6C)
            {
                // 6C xx means resend the same command with Le replaced by xx.
                Send[nCommandLenth - 1] = Rcv[RpsLe - 1];
                RpsLe = Rcv.Length;
                StatusCode = SCardTransmit(SC_hCardHandle, scRcvPci, Send, Send.Length, scRcvPci, Rcv, ref RpsLe);

            }

            if (StatusCode != 0)
            {
                RpsLe = 0;
                return 5;
            }

            // The status word is taken from whichever answer came last, the first one or the
            // retry.
            StatusCode = Rcv[RpsLe - 2] * 256 + Rcv[RpsLe - 1];

            if (RpsLe > 2) Array.ConstrainedCopy(Rcv, 0, outData, 0, RpsLe - 2);
            // The returned length excludes the two status bytes.
            RpsLe = RpsLe - 2; //排除結尾碼

            return StatusCode;
        }
        #endregion


        /// <summary>
        /// Sending an APDU (Application Protocol Data Unit) to the smart card and receiving data back from the card.
        /// 向智慧卡(要裝在讀卡機裡)發送一個 APDU(應用程式通訊協議單位)並從卡片接收資料
        /// </summary>
        /// <param name="pbSendBuffer">要寫入卡的實際資料。格式取決於協議頭。The actual data to be written to the card. The format depends on the protocol header.</param>
        /// <param name="cbSendLength">pbSendBuffer 的長度，以位元組為單位。The length, in bytes, of the pbSendBuffer parameter.</param>
        /// <param name="pbRecvBuffer">從智慧卡傳回的資料。The returned data from the smart card</param>
        /// <param name="pcbRecvLength">傳入時，提供pbRecvBuffer參數的長度（以位元組為單位），傳出時接收從智慧卡接收的位元組數。On input, supplies the length, in bytes, of the pbRecvBuffer parameter, 
        /// on output receives the actual number of bytes received from the smart card.</param>
        /// <returns>Returns SCARD_S_SUCCESS if successful; otherwise returns error code.</returns>
        public int Transmit(byte[] pbSendBuffer, int cbSendLength,
                   byte[] pbRecvBuffer, ref int pcbRecvLength)
        {
            int nStatus = 0;
            try
            {

                // Uses the protocol stored by Connect. The same request object describes both
                // directions.
                SCARD_IO_REQUEST scRcvPci = new SCARD_IO_REQUEST(scPrefProtocol);
                // The first cbSendLength bytes of the send array go to the card. pcbRecvLength must
                // hold pbRecvBuffer's capacity on entry.
                nStatus = SCardTransmit(SC_hCardHandle, scRcvPci, pbSendBuffer, cbSendLength, scRcvPci, pbRecvBuffer, ref pcbRecvLength);

            }
            catch (Exception Ex)
            {
                // Any exception is rethrown as a SystemException carrying only the message, so the
                // original type and stack trace are lost.
                throw new SystemException(Ex.Message);
            }

            return nStatus;
        }

        /// <summary>
        /// Gets an attribute from the SmartCard reader status
        /// </summary>
        /// <param name="dwAttrId">Identifier for the attribute to get.</param>
        /// <param name="bytRecvAttr">Received attribute byte array.</param>
        /// <param name="nRecLen">Length of attribute byte array after return.</param>
        public void GetAttrib(uint dwAttrId, byte[] bytRecvAttr, ref int nRecLen)
        {
            int nStatus = 0;

            try
            {
                // Reads through the card handle, so Connect must have succeeded. nRecLen is
                // in/out: the buffer capacity going in, the attribute length coming out.
                nStatus = SCardGetAttrib(SC_hCardHandle, dwAttrId, bytRecvAttr, ref nRecLen);

                if (nStatus != 0)
                    throw new SystemException("Smart Card SCardGetAttrib失敗");
            }
            catch (Exception Ex)
            {
                throw new SystemException(Ex.Message);
            }
        }

        /// <summary>
        /// Formats a byte array to a hexadecimal string.
        /// </summary>
        /// <param name="inData"></param>
        /// <param name="start"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public string GetByteToHexString(byte[] inData, int start, int length)
        {
            // Starts as null, so a zero length returns null, not an empty string. For example,
            // bytes 0A FF with start 0 and length 2 give "0AFF", with no separators.
            string str = null;
            for (int i = start; i < start + length; i++)
            {
                str += inData[i].ToString("X2");
            }
            return str;
        }

        public enum SCardProtocolIdentifiers
        {
            /// <summary>
            /// unchecked is needed because 0x80000000 does not fit in a signed int; the value
            /// becomes int.MinValue.
            /// </summary>
            Default = unchecked((int)0x80000000),
            Undefined = 0,
            /// <summary>
            /// Optimal and Undefined share the value 0, so converting 0 back to text cannot tell
            /// them apart.
            /// </summary>
            Optimal = 0,
            T0 = 1,
            T1 = 2,
            Raw = 0x00010000
        }

        /// <summary>
        /// Attribute ids for GetAttrib. The upper 16 bits are the attribute class and the lower 16
        /// bits the tag within it; for example, 0x00090303 is the ATR.
        /// </summary>
        public enum SCardReaderCapability
        {
            VendorName = 0x00010100,
            VendorIFDType = 0x00010101,
            VendorIFDVersion = 0x00010102,
            VendorIFDSerialNo = 0x00010103,
            ChannelID = 0x00020110,
            ProtocolTypes = 0x00030120,
            ProtocolDefaultCLK = 0x00030121,
            ProtocolMaxCLK = 0x00030122,
            ProtocolDefaultDataRate = 0x00030123,
            ProtocolMaxDataRate = 0x00030124,
            ProtocolMaxIFSD = 0x00030125,
            PowerMgmtSupport = 0x00040131,
            UserToCardAuthDevice = 0x00050140,
            UserAuthInputDevice = 0x00050142,
            Characteristics = 0x00060150,
            EscReset = 0x0007A000,
            EscCancel = 0x0007A003,
            EscAuthRequest = 0x0007A005,
            MaxInput = 0x0007A007,
            CurrentProtocolType = 0x00080201,
            CurrentCLK = 0x00080202,
            CurrentF = 0x00080203,
            CurrentD = 0x00080204,
            CurrentN = 0x00080205,
            CurrentW = 0x00080206,
            CurrentIFSC = 0x00080207,
            CurrentIFSD = 0x00080208,
            CurrentBWT = 0x00080209,
            CurrentCWT = 0x0008020A,
            CurrentEBCEncoding = 0x0008020B,
            ExtendedBWT = 0x0008020C,
            ICCPresence = 0x00090300,
            ICCInterfaceStatus = 0x00090301,
            CurrentIOState = 0x00090302,
            ATRString = 0x00090303,
            ICCTypePerATR = 0x00090304,
            PerfNumTransmissions = 0x7FFE0001,
            PerfBytesTransmitted = 0x7FFE0002,
            PerfTransmissionTime = 0x7FFE0003,
            DeviceUnit = 0x7FFF0001,
            DeviceInUse = 0x7FFF0002,
            DeviceFriendlyName = 0x7FFF0003,
            DeviceSystemName = 0x7FFF0004,
            SuppressT1IFSRequest = 0x7FFF0007
        }

        /// <summary>
        /// This enumeration determines how the status is dealt with when connecting to a smart card.
        /// </summary>
        public enum SCardAccessMode
        {
            /// <summary>
            /// 專用模式。 應用程式可獨佔存取智慧卡。
            /// </summary>
            Exclusive = 0x00000001,

            /// <summary>
            /// 共享模式。 應用程式及 PC/SC 均可使用讀卡機。
            /// </summary>
            Shared = 0x00000002,

            /// <summary>
            /// 只能使用 SCardControl()。
            /// </summary> 
            Direct = 0x00000003,
        }

        /// <summary>
        /// This enumeration determines what actions are performed on the smart card when disconnecting from the card.
        /// </summary>
        public enum SCardDisposition
        {
            /// <summary>
            /// The disposition value is cast to uint and passed unchanged to SCardDisconnect.
            /// </summary>
            LeaveCard = 0x00000000,//不做任何事情
            ResetCard = 0x00000001,//重置卡
            UnpowerCard = 0x00000002,//關閉卡片電源
            EjectCard = 0x00000003,//彈出卡片
            Confiscate = 0x00000004,//已棄用
        }

        /// <summary>
        /// Get groups
        /// </summary>
        /// <returns></returns>
        public string[] GetGroups()
        {
            IntPtr m_hContext = IntPtr.Zero;
            int retVal;
            // Starts as a single NUL string so it is not null when passed by ref and freed in
            // finally.
            string mszGroups = Convert.ToChar(0).ToString();
            char[] delimiter = new char[] { Convert.ToChar(0) };
            Int32 pcchGroups = 0;

            string[] retStr = null;
            try
            {
                // A context is opened just for this call and always released in finally, success
                // or not.
                retVal = SCardEstablishContext(SCARD_SCOPE_SYSTEM, IntPtr.Zero,
                                                   IntPtr.Zero, out m_hContext);

                if (retVal != 0)
                    throw new SystemException("Smart Card讀卡機連接失敗"); //連接一個新卡

                // -1 is SCARD_AUTOALLOCATE: the service allocates the group list itself rather
                // than filling a caller buffer.
                pcchGroups = -1;
                retVal = SCardListReaderGroups(m_hContext, ref mszGroups, ref pcchGroups);

                if (retVal != 0)
                    throw new SystemException("Smart Card讀卡機群組連接失敗");

                // The result is a NUL-separated multi-string ending in a double NUL, so splitting
                // on NUL leaves empty entries at the end.
                retStr = mszGroups.Split(delimiter);
            }
            catch (Exception Ex)
            {
                throw new SystemException(Ex.Message);
            }
            finally
            {
                // Runs even when the context failed to open, so the handle may still be
                // IntPtr.Zero here.
                retVal = SCardFreeMemory(m_hContext, mszGroups);
                retVal = SCardReleaseContext(m_hContext);
            }

            return retStr;
        }


        private IntPtr Library = IntPtr.Zero;
        public bool WriterLogFlag = false;
        public string LogFileName = null;

        private IntPtr SCARD_PCI_T0 = IntPtr.Zero;
        private IntPtr SCARD_PCI_T1 = IntPtr.Zero;

        private string CardInfoAnswerToReset = null;

        private uint scPrefProtocol = 0;

        public SmartCardAPI()
        {
        }

        /// <summary>
        /// Returns array of available readers.
        /// </summary>
        /// <returns></returns>
        public string[] GetGroupsReaders(string cGroups)
        {
            IntPtr phContext = IntPtr.Zero;
            int retVal = 0;
            string[] mszReaders = null;

            Int32 pcchReaders = 0;
            string mszReadersSt = System.Convert.ToChar(0).ToString();
            try
            {
                // Each listing opens and releases its own context, independent of the one Connect
                // keeps.
                retVal = SCardEstablishContext(SCARD_SCOPE_SYSTEM, IntPtr.Zero, 
				                                   IntPtr.Zero, out phContext);
                if (retVal != 0)
                    throw new SystemException("Smart Card讀卡機連接失敗"); //連接一個新卡

                pcchReaders = -1;
                // The first call passes no buffer and only reports the needed length, in
                // characters.
                retVal = SCardListReaders(phContext, null, null, ref pcchReaders);

                if (retVal != 0)
                    throw new SystemException("Smart Card讀卡機List連接失敗");

                // The second call fills a buffer of exactly that length. Readers can be attached
                // or removed between the two calls, which would make the second call fail.
                byte[] mszReadersT = new byte[pcchReaders];
                retVal = SCardListReaders(phContext, null, mszReadersT, ref pcchReaders);

                if (retVal != 0)
                    throw new SystemException("Smart Card讀卡機List連接失敗");

                // Decoded as ASCII, one byte per character; non-ASCII bytes in reader names become
                // '?'.
                mszReadersSt = System.Text.Encoding.ASCII.GetString(mszReadersT);

                // Splits on NUL and drops empty entries. For example, "A\0B\0\0" gives { "A", "B"
                // }, and an all-NUL buffer gives an empty array.
                mszReaders = mszReadersSt.Split("\0\0".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            }
            catch (Exception Ex)
            {
                throw new SystemException(Ex.Message);
            }
            finally
            {
                retVal = SCardFreeMemory(phContext, mszReadersSt);
                retVal = SCardReleaseContext(phContext);
            }

            return mszReaders;
        }

        /// <summary>
        /// 連接到讀卡機，會與作業系統互動
        /// </summary>
        /// <param name="Readers"></param>
        /// <param name="dwShareMode"></param>
        /// <param name="dwPrefProtocol"></param>
        /// <param name="ActiveProtocol"></param>
        public void Connect(string Readers, uint dwShareMode, 
                            uint dwPrefProtocol, ref uint ActiveProtocol)
        {
            int retVal = 0;
   
            try
            {
                // The context is kept in SC_hSC for the whole card session and released in
                // Disconnect, or below when the card connection fails.
                retVal = SCardEstablishContext(SCARD_SCOPE_SYSTEM, IntPtr.Zero,
                                                   IntPtr.Zero, out SC_hSC);
                if (retVal != 0)
                    throw new SystemException("Smart Card讀卡機服務連接失敗"); //連接一個新卡

                // Asks for T=0 or T=1 (1|2 = 3). The reader picks one and reports it in
                // ActiveProtocol.
                retVal = SCardConnect(SC_hSC, Readers, dwShareMode,
                                          (uint)(SCardProtocolIdentifiers.T0 | SCardProtocolIdentifiers.T1),
                                          out SC_hCardHandle, out ActiveProtocol);

                if (retVal != 0)
                {
                    SCardReleaseContext(SC_hSC);
                    throw new SystemException("Smart Card讀卡機Connect失敗");
                }

                // Stored so that every later transmit uses the protocol that was actually
                // negotiated.
                scPrefProtocol = ActiveProtocol;
            }
            catch (Exception Ex)
            {
                throw new SystemException(Ex.Message);
            }

        }

        /// <summary>
        /// 斷開卡機
        /// </summary>
        /// <param name="Disposition"></param>
        public void Disconnect(int Disposition)
        {
            int retVal = 0;

            try
            {
                // The card is disconnected only when a handle exists, so calling this twice does
                // no card disconnect the second time.
                if (SC_hCardHandle != IntPtr.Zero)
                    retVal = SCardDisconnect(SC_hCardHandle, (uint)Disposition);

                if (retVal != 0) throw new SystemException("Smart Card讀卡機Connect失敗");
            }
            catch (Exception Ex)
            {
                throw new SystemException(Ex.Message);
            }
            finally
            {
                retVal = SCardReleaseContext(SC_hCardHandle);
                retVal = SCardReleaseContext(SC_hSC);
                FreeLibrary(Library);
                // Both handles are cleared after release, so a later Connect starts from zero.
                SC_hCardHandle = IntPtr.Zero;
                SC_hSC = IntPtr.Zero;
            }
        }
    }
}
