using System;
using System.Collections.Generic;

namespace MiraiSeedBackGround
{
    /// <summary>
    /// ダウンロードリスト。処理が完了しなかった場合は BgDownloadList.dat に保存され、次回起動時に読み込まれる。
    /// </summary>
    [Serializable]
    class DownloadList
    {
        /// <summary>
        /// ダウンロード対象ファイルリスト
        /// </summary>
        public List<RequestItem> fileList = new List<RequestItem>();

        /// <summary>
        /// ダウンロードリストID
        /// </summary>
        public string dlListID = "";

        /// <summary>
        /// ダウンロードリスト作成日時(yyyyMMddHHmmss)
        /// </summary>
        public string lastDlDate = "";

        public string moduleVersion = "";
        public string kanjiVersion = "";

        /// <summary>
        /// ダウンロードリスト取得リトライ回数
        /// </summary>
        public int dlListRetryCount = 0;
    }
}
