/*
 * Holds one shared table that maps five-digit response codes to Chinese result messages, covering
 * success, request errors, reader errors, card errors and a catch-all "other" error.
 */
using System.Collections.Generic;

namespace EasySmartCardApp.common
{
    /// <summary>
    /// 存放全域會使用到的靜態變數
    /// </summary>
    public class Constant
    {
        public Constant() { }

        #region 定義Response的錯誤
        /// <summary>
        /// Keys are five-digit strings, so numeric codes need formatting first; the indexer throws
        /// KeyNotFoundException for unlisted codes, and readonly still allows entries to be
        /// changed.
        /// </summary>
        public static readonly Dictionary<string, string> RTNDT = new Dictionary<string, string>()
        {
            {
                "00000" , "成功"
            },
            {
                "10000" , "不支援的 funcId 錯誤"
            },
            {
                "10001" , "Request Tag 資料格式錯誤"
            },
            {
                "20000" , "讀卡機連接失敗"
            },
            {
                "20001" , "獲取讀卡機列表失敗"
            },
            {
                "60000" , "卡片讀取失敗"
            },
            {
                "60001" , "卡片狀態有問題,請洽悠遊卡公司"
            },
            {
                "90000" , "其他錯誤"
            }
        };
        #endregion
    }
}
