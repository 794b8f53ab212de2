/*
 * Parses and produces raw HTTP text for the socket server. Received decides when a request has
 * fully arrived, Request classifies it and extracts a JSON body, and Response builds a complete
 * reply with CORS headers.
 */
using EasySmartCardApp.vo;
using System;
using System.Text;

namespace EasySmartCardApp.util
{
    class HttpIOUtil
    {
        private static readonly string LINE = "\r\n";

        /// <summary>
        /// 取用請求訊息
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static HttpVO Request(string data)
        {
            HttpVO vo = new HttpVO();
            // Status codes: "C" for an OPTIONS preflight, "S" for a POST with a JSON content type
            // (body in Data), "I" for other HTTP requests, and the default "E" when no "HTTP/1."
            // appears.
            if (data.IndexOf("OPTIONS /") > -1 && data.IndexOf("HTTP/1.") > -1)
            {
                vo.Status = "C";
            }
            else if (data.IndexOf("HTTP/1.") > -1)
            {
                if (data.IndexOf("POST ") > -1)
                {
                    // The body is everything after the first blank line. Removing the body and the
                    // request line leaves only the header lines; e.g. "POST /
                    // HTTP/1.1\r\nContent-Type: application/json\r\n\r\n{...}" yields
                    // "Content-Type: application/json".
                    string reqStr = data.Substring(data.IndexOf("POST "));
                    string body = reqStr.Substring(reqStr.IndexOf(LINE + LINE) + 4);
                    reqStr = reqStr.Replace(LINE + LINE + body, "");
                    reqStr = reqStr.Substring(reqStr.IndexOf(LINE) + 2);

                    var header = StringUtil.HeaderStr2DT(reqStr);
                    string contentType = header != null && header.ContainsKey("content-type") ? header["content-type"].ToLower().Trim() : "";
                    // Matching by prefix also accepts values with parameters, such as
                    // "application/json; charset=utf-8".
                    if (contentType.StartsWith("application/json"))
                    {
                        vo.Data = body;
                        vo.Status = "S";
                    }
                    else
                    {
                        vo.Status = "I";
                    }
                }
                else
                {
                    vo.Status = "I";
                }
            }
            return vo;
        }

        /// <summary>
        /// 請求是否收齊：標頭已結束，且本文已達 Content-Length
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static bool Received(string data)
        {
            // A missing or unparseable Content-Length counts as 0, so a request without a body is
            // complete as soon as the blank line arrives. Otherwise reading continues; e.g. with
            // Content-Length 35 and only 20 body bytes so far, the request is not yet complete.
            int headEnd = data.IndexOf(LINE + LINE);
            if (headEnd < 0)
                return false;
            var header = StringUtil.HeaderStr2DT(data.Substring(0, headEnd));
            int length = 0;
            if (header != null && header.ContainsKey("content-length"))
                int.TryParse(header["content-length"], out length);
            // Compares the UTF-8 byte count rather than characters, because Content-Length counts
            // bytes.
            return Encoding.UTF8.GetByteCount(data.Substring(headEnd + 4)) >= length;
        }

        public static byte[] Response()
        {
            return Response("", "application/json");
        }

        public static byte[] Response(string data)
        {
            return Response(data, "application/json");
        }

        public static byte[] Response(string data, string contentType)
        {
            if (data == null)
                data = "";

            StringBuilder sb = new StringBuilder();
            sb.Append("HTTP/1.1 200 OK").Append(LINE);
            sb.Append("Connection: keep-alive").Append(LINE);
            sb.Append("Access-Control-Allow-Origin: *").Append(LINE);
            sb.Append("Access-Control-Allow-Methods: GET, POST, DELETE, PUT").Append(LINE);
            sb.Append("Access-Control-Allow-Headers: X-Requested-With, Content-Type, X-Codingpedia").Append(LINE);
            sb.Append("Content-Type: ").Append(contentType).Append(LINE);
            // Content-Length is the UTF-8 byte length of the body; e.g. "{}" gives 2. The Date
            // header uses the RFC 1123 format.
            sb.Append("Content-Length: ").Append(Encoding.UTF8.GetBytes(data).Length).Append(LINE);
            sb.Append("Date: ").Append(DateTime.UtcNow.ToString("r")).Append(LINE);
            sb.Append(LINE);
            sb.Append(data);
            return Encoding.UTF8.GetBytes(sb.ToString());
        }
    }
}
