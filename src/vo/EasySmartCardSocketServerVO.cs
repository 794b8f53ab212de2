/*
 * Data shapes exchanged by the socket server: the parsed HTTP request status and body, the JSON
 * request, and the JSON replies for the card read, the reader list and errors.
 */
using Newtonsoft.Json;

namespace EasySmartCardApp.vo
{
    public class CardUIDRespVO
    {
        [JsonProperty("rc")]
        public string RC { get; set; }
        [JsonProperty("rm")]
        public string RM { get; set; }
        [JsonProperty("cardUID")]
        public string CardUID { get; set; }
        /// <summary>
        /// Nullable so that Clear, together with ignoring nulls during serialization, removes these
        /// fields from the JSON.
        /// </summary>
        [JsonProperty("cardUIDLen")]
        public int? CardUIDLen { get; set; }
        [JsonProperty("purseVerNum")]
        public int? PurseVerNum { get; set; }
        [JsonProperty("purseID")]
        public string PurseID { get; set; }

        public void Clear()
        {
            RC = null;
            RM = null;
            CardUID = null;
            CardUIDLen = null;
            PurseVerNum = null;
            PurseID = null;
        }
    }

    public class ErrVO
    {
        [JsonProperty("rc")]
        public string RC { get; set; }
        [JsonProperty("rm")]
        public string RM { get; set; }
    }

    public class HttpVO
    {
        [JsonProperty("data")]
        public string Data { get; set; }
        [JsonProperty("status")]
        public string Status { get; set; } = "E";
    }

    public class ReaderRespVO
    {
        /// <summary>
        /// There are no JsonProperty attributes here; the lowercase property names are used
        /// directly as the JSON names.
        /// </summary>
        public string rc { get; set; }
        public string rm { get; set; }
        public string[] readerList { get; set; }
    }

    public class ReqVO
    {
        [JsonProperty("funcId")]
        public string FuncId { get; set; }
        [JsonProperty("readerName")]
        public string ReaderName { get; set; }
    }
}
