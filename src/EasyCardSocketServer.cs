/*
 * Runs a blocking loop that accepts one local TCP connection at a time on port 28440, reads a raw
 * HTTP request and answers it with a JSON body. HttpIOUtil decides when the request is complete
 * and classifies it, and JSON POST bodies are routed by funcId to either a reader listing or a
 * card read. The card read opens one reader connection, then sends the UID, application select and
 * purse read commands in that order, and disconnects. Each step writes its result or error code
 * into one shared response object. Response messages come from Constant.RTNDT, keyed by the result
 * code.
 */
using EasySmartCardApp.common;
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using EasySmartCardApp.vo;
using EasySmartCardApp.smartCard;
using static EasySmartCardApp.smartCard.SmartCardAPI;
using EasySmartCardApp.util;
using Newtonsoft.Json;

namespace EasySmartCardApp
{
    /// <summary>
    /// 悠遊卡讀卡機Socket狀態
    /// </summary>
    public class EasyCardSocketServer
    {

        /// <summary>
        /// 啟動Socket
        /// </summary>
        public static void StartServer()
        {
            // establish the local endpoint for the socket.
            IPHostEntry ipHost = Dns.GetHostEntry("localhost");
            // The listener binds to the first address resolved for localhost, so that address's
            // family (IPv4 or IPv6) also decides the family of the socket created below.
            IPAddress ipAddr = ipHost.AddressList[0];
            IPEndPoint localEndPoint = new IPEndPoint(ipAddr, 28440);

            // creation TCP/IP Socket using Socket Class Constructor
            Socket listener = new Socket(ipAddr.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

            // using Bind() method we associate a network address to the Server Socket All client that will connect to this Server Socket must know this network Address
            listener.Bind(localEndPoint);

            // using Listen() method we create the Client list that will want to connect to Server
            listener.Listen(10);
            // Declared outside the loop so the finally block can close whichever connection was
            // accepted last.
            Socket handler = null;
            while (true)
            {
                // Each pass serves one request: it reads, replies, shuts the socket down and
                // closes it, so a client needs a new connection per call. Requests are handled one
                // after another on this thread.
                try
                {
                    Console.WriteLine("Waiting for a connection...");

                    // suspend while waiting for incoming connection Using Accept() method the server will accept connection of client
                    handler = listener.Accept();

                    // Starting from null is harmless because appending a string to null yields
                    // that string.
                    string data = null;
                    string endMsg = "";
                    byte[] bytes = null;

                    // Reads 1024-byte chunks until the peer closes (0 bytes) or Received sees
                    // complete headers plus a body at least Content-Length bytes long.
                    while (true)
                    {
                        bytes = new byte[1024];
                        int bytesRec = handler.Receive(bytes);
                        data += Encoding.UTF8.GetString(bytes, 0, bytesRec);
                        if (bytesRec == 0 || HttpIOUtil.Received(data))
                        {
                            break;
                        }
                    }
                    Console.WriteLine("==== Request =====\n{0}", data);

                    HttpVO httpVO = HttpIOUtil.Request(data);
                    // Status "C" is an OPTIONS preflight and gets an empty JSON response carrying
                    // the CORS headers. "S" is a JSON POST. Anything else gets error 10001.
                    if ("C".Equals(httpVO.Status))
                    {
                        byte[] response = HttpIOUtil.Response();
                        handler.Send(response);
                        handler.Shutdown(SocketShutdown.Both);
                    }
                    else if ("S".Equals(httpVO.Status))
                    {
                        // An exception from here on is caught below and logged, and the connection
                        // is then closed without a reply.
                        ReqVO reqVO = JsonConvert.DeserializeObject<ReqVO>(httpVO.Data);

                        endMsg = ToProc(reqVO);
                        byte[] response = HttpIOUtil.Response(endMsg);
                        handler.Send(response);
                        handler.Shutdown(SocketShutdown.Both);
                    }
                    else
                    {
                        // Reached for status "I" (a non-POST or non-JSON POST) and for the default
                        // "E" when the text does not look like HTTP at all.
                        ErrVO vo = new ErrVO();
                        var code = "10001";
                        vo.RC = code;
                        vo.RM = Constant.RTNDT[code];
                        endMsg = ToRespJsonStr(vo);
                        byte[] response = HttpIOUtil.Response(endMsg);
                        handler.Send(response);
                        handler.Shutdown(SocketShutdown.Both);
                    }
                }
                catch (Exception e)
                {
                    // Errors are only logged, so the accept loop keeps running for the next
                    // client.
                    Console.WriteLine("StartServer error : {0}", e);
                }
                finally
                {
                    if (handler != null)
                    {
                        handler.Close();
                    }
                }
            }
        }

        /// <summary>
        /// 轉向
        /// </summary>
        /// <param name="req"></param>
        /// <returns></returns>
        private static string ToProc(ReqVO req)
        {
            string respJsonStr;
            // Routing compares funcId case-sensitively. Any other value, including a missing one,
            // yields error 10000.
            if ("readerList".Equals(req.FuncId))
            {
                respJsonStr = ToReaderListProc();
            }
            else if ("cardUID".Equals(req.FuncId))
            {
                respJsonStr = ToCardUIDProc(req.ReaderName);
            }
            else
            {
                //查無此 api
                ErrVO vo = new ErrVO();
                var code = "10000";
                vo.RC = code;
                vo.RM = Constant.RTNDT[code];
                respJsonStr = ToRespJsonStr(vo);
            }
            return respJsonStr;
        }

        /// <summary>
        /// 讀卡機名稱清單
        /// </summary>
        /// <returns></returns>
        private static string ToReaderListProc()
        {
            SmartCardAPI api = new SmartCardAPI();
            ReaderRespVO vo = new ReaderRespVO();
            string rtnCode;
            try
            {
                // If the readers cannot be listed, the reply carries code 20000 and readerList
                // stays null, which ToRespJsonStr then leaves out of the JSON.
                string[] readerList = api.GetGroupsReaders(null);
                vo.readerList = readerList;
                rtnCode = "00000";
            }
            catch (Exception e)
            {
                Console.WriteLine("ToReaderListProc error : {0}", e);
                rtnCode = "20000";
            }
            vo.rc = rtnCode;
            vo.rm = Constant.RTNDT[rtnCode];
            return ToRespJsonStr(vo);
        }

        /// <summary>
        /// 卡號、錢包資訊
        /// </summary>
        /// <param name="readerName"></param>
        /// <returns></returns>
        private static string ToCardUIDProc(string readerName)
        {
            SmartCardAPI api = new SmartCardAPI();
            CardUIDRespVO vo = new CardUIDRespVO();
            string rtnCode;
            try
            {
                // Each step returns false after writing its own code into vo, so an early return
                // sends that code rather than the final one set below.
                if (!Connect(vo, api, readerName))
                {
                    return ToRespJsonStr(vo);
                }

                if (!GetCardUID(vo, api))
                {
                    // Once connected, every failure path still disconnects. If that disconnect
                    // itself fails, Disconnect clears vo and the reply becomes 20000 instead of
                    // the earlier step's code.
                    Disconnect(vo, api);
                    return ToRespJsonStr(vo);
                }

                // SelectAID also returns false for Mifare-type cards, after setting success code
                // 00000 and empty purse fields while keeping the UID, so those replies stop here
                // as successes.
                if (!SelectAID(vo, api))
                {
                    Disconnect(vo, api);
                    return ToRespJsonStr(vo);
                }

                if (!ReadPurse(vo, api))
                {
                    Disconnect(vo, api);
                    return ToRespJsonStr(vo);
                }

                if (!Disconnect(vo, api))
                {
                    return ToRespJsonStr(vo);
                }

                // Reached only when all five steps succeed; the success code overwrites whatever
                // vo held.
                rtnCode = "00000";
            }
            catch (Exception e)
            {
                Console.WriteLine("ToCardUIDProc error : {0}", e);
                // Exceptions escaping the step methods, which catch their own, land here with code
                // 90000.
                rtnCode = "90000";
            }
            vo.RC = rtnCode;
            vo.RM = Constant.RTNDT[rtnCode];
            return ToRespJsonStr(vo);
        }

        /// <summary>
        /// 將物件轉換成JSON字串
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        private static string ToRespJsonStr(object obj)
        {
            // Null properties are dropped, so after CardUIDRespVO.Clear only the fields set
            // afterwards appear in the JSON.
            var setting = new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore };
            return JsonConvert.SerializeObject(obj, setting);
        }

        /// <summary>
        /// 連線到讀卡機
        /// </summary>
        /// <param name="vo"></param>
        /// <param name="api"></param>
        /// <param name="readerName"></param>
        /// <returns></returns>
        private static bool Connect(CardUIDRespVO vo, SmartCardAPI api, string readerName)
        {
            try
            {
                uint activeProtocol = 0;
                // Opens the named reader in shared mode and requests protocol T1. The negotiated
                // protocol written back into activeProtocol is not used afterwards.
                api.Connect(readerName, (uint)SCardAccessMode.Shared, (uint)SCardProtocolIdentifiers.T1, ref activeProtocol);
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine("Connect error : {0}", e);
                var code = "20000";
                vo.RC = code;
                vo.RM = Constant.RTNDT[code];
                return false;
            }
        }

        /// <summary>
        /// 與讀卡機關閉連線
        /// </summary>
        /// <param name="vo"></param>
        /// <param name="api"></param>
        /// <returns></returns>
        private static bool Disconnect(CardUIDRespVO vo, SmartCardAPI api)
        {
            try
            {
                // The card is left in place (LeaveCard) when the reader is released.
                api.Disconnect((int)SCardDisposition.LeaveCard);
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine("Disconnect error : {0}", e);
                var code = "20000";
                // Clear wipes any UID or purse data gathered earlier, so a failed disconnect
                // reports only rc and rm.
                vo.Clear();
                vo.RC = code;
                vo.RM = Constant.RTNDT[code];
                return false;
            }
        }

        /// <summary>
        /// 讀取 UID
        /// </summary>
        /// <param name="vo"></param>
        /// <param name="api"></param>
        /// <returns></returns>
        private static bool GetCardUID(CardUIDRespVO vo, SmartCardAPI api)
        {
            try
            {
                // Bytes not set stay zero. The later commands pass the same eight-byte header
                // layout to GM_SAM_ADPU2.
                byte[] sCommand = new byte[8];
                sCommand[0] = 0xFF;
                sCommand[1] = 0xCA;
                sCommand[2] = 0x00;
                sCommand[3] = 0x00;
                sCommand[6] = 0x00;
                byte[] pbRecv = new byte[256];
                int Len = 0;
                string Message = null;
                string sMessage = null;
                int last = api.GM_SAM_ADPU2(sCommand, null, pbRecv, ref Len, ref Message, ref sMessage);
                // 0x9000 is the ISO 7816 success status word; any other status is reported as
                // 60000.
                if (last != 0x9000)
                {
                    var code = "60000";
                    vo.RC = code;
                    vo.RM = Constant.RTNDT[code];
                    return false;
                }

                // The reply bytes are reversed before conversion; e.g. Len 4 with pbRecv 01 02 03
                // 04 gives uid 04 03 02 01.
                byte[] uid = new byte[Len];

                for (int i = Len; i > 0; i--)
                {
                    uid[Len - i] = pbRecv[i - 1];
                }
                // The reversed bytes become a hex string and then a decimal string: "04030201"
                // parses to 67305985. A reply over 8 bytes cannot fit in Int64 and throws into the
                // catch, giving code 90000.
                vo.CardUID = Convert.ToInt64(StringUtil.ByteArrayToString(uid),16).ToString(); 
                vo.CardUIDLen = Len;
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine("GetCardUID error : {0}", e);
                var code = "90000";
                vo.RC = code;
                vo.RM = Constant.RTNDT[code];
                return false;
            }
        }

        /// <summary>
        /// 卡面選擇
        /// </summary>
        /// <param name="vo"></param>
        /// <param name="api"></param>
        /// <returns></returns>
        private static bool SelectAID(CardUIDRespVO vo, SmartCardAPI api)
        {
            try
            {
                byte[] sCommand = new byte[8];
                sCommand[0] = 0x00;
                sCommand[1] = 0xA4;
                sCommand[2] = 0x04;
                sCommand[3] = 0x00;
                sCommand[4] = 0x08;
                sCommand[6] = 0x00;
                byte[] sAID = { 0xA0, 0x00, 0x00, 0x03, 0x22, 0x10, 0x07, 0x01 };
                byte[] pbRecv = new byte[256];
                int Len = 0;
                string Message = null;
                string sMessage = null;
                int last = api.GM_SAM_ADPU2(sCommand, sAID, pbRecv, ref Len, ref Message, ref sMessage);
                // A result of 0x0005 is treated as a plain Mifare card. The reply still counts as
                // success 00000, with a message suffix, purse version 0 and an empty purse ID, and
                // returning false skips the remaining steps.
                if (last == 0x0005)
                {
                    var code = "00000";
                    vo.RC = code;
                    vo.RM = Constant.RTNDT[code] + " [Mifare Card]";
                    vo.PurseVerNum = 0;
                    vo.PurseID = "";
                    return false;
                }

                // Any other non-success status is reported the same way, but labelled as a
                // co-branded Mifare card.
                if (last != 0x9000)
                {
                    var code = "00000";
                    vo.RC = code;
                    vo.RM = Constant.RTNDT[code] + " [Mifare Card(聯名卡)]";
                    vo.PurseVerNum = 0;
                    vo.PurseID = "";
                    return false;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("SelectAID error : {0}", e);
                var code = "90000";
                // Unlike the branches above, the exception path also clears the UID read earlier.
                vo.Clear();
                vo.RC = code;
                vo.RM = Constant.RTNDT[code];
                vo.PurseVerNum = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// 讀取 卡片物理運作編號、悠遊卡系統號碼
        /// </summary>
        /// <param name="vo"></param>
        /// <param name="api"></param>
        /// <returns></returns>
        private static bool ReadPurse(CardUIDRespVO vo, SmartCardAPI api)
        {
            try
            {
                byte[] sCommand = new byte[8];
                sCommand[0] = 0x80;
                sCommand[1] = 0x30;
                sCommand[2] = 0x00;
                sCommand[3] = 0x00;
                sCommand[4] = 0x08;
                sCommand[6] = 0x00;
                // The eight data bytes sent with the command are all zero.
                byte[] SendData = new byte[8];
                byte[] pbRecv = new byte[256];
                int Len = 0;
                string Message = null;
                string sMessage = null;
                int last = api.GM_SAM_ADPU2(sCommand, SendData, pbRecv, ref Len, ref Message, ref sMessage);
                // 0x0005 gives code 60000 and any other non-0x9000 status gives 60001; both paths
                // clear the UID read earlier.
                if (last == 0x0005)
                {
                    var code = "60000";
                    vo.Clear();
                    vo.RC = code;
                    vo.RM = Constant.RTNDT[code];
                    return false;
                }

                if (last != 0x9000)
                {
                    var code = "60001";
                    vo.Clear();
                    vo.RC = code;
                    vo.RM = Constant.RTNDT[code];
                    vo.PurseVerNum = 0;
                    vo.PurseID = "";
                    return false;
                }
                
                //版本
                vo.PurseVerNum = pbRecv[0];
                //系統序號
                byte[] bytes = new byte[8];
                Array.Copy(pbRecv, 1, bytes, 0, 8);
                vo.PurseID = StringUtil.ByteArrayToString(bytes);

                // For version 2 purses whose system number starts with "2", the reported card UID
                // is replaced by the decimal value of those eight BCD bytes and its length is set
                // to 7; e.g. bytes 20 12 34 ... read as 201234....
                if (vo.PurseVerNum == 2 && vo.PurseID.StartsWith("2"))
                {
	                vo.CardUID = FromBCDToExtUInt64(bytes, (uint)bytes.Length, 0).ToString();
                    vo.CardUIDLen = 7;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("ReadPurse error : {0}", e);
                var code = "90000";
                vo.Clear();
                vo.RC = code;
                vo.RM = Constant.RTNDT[code];
                return false;
            }
            return true;
        }

        /// <summary>
        /// BCD 編碼轉成數值
        /// </summary>
        /// <param name="bcds"></param>
        /// <param name="nBytes"></param>
        /// <param name="startOf"></param>
        /// <returns></returns>
        private static ulong FromBCDToExtUInt64(byte[] bcds, uint nBytes, uint startOf)
        {
            // Each byte holds two decimal digits, high nibble first. For example, 0x12 0x34 gives
            // 0*100+10+2 = 12, then 12*100+30+4 = 1234. Eight bytes give at most 16 digits, which
            // fits in a ulong.
            ulong result = 0;
            for (uint i = 0; i < nBytes; i++)
            {
                result *= 100;
                result += (ulong)(10 * (bcds[startOf + i] >> 4));
                result += (ulong)(bcds[startOf + i] & 0x0F);
            }
            return result;
        }
    }
}
