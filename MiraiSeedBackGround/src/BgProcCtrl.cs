using System;
using System.Collections.Generic;

namespace MiraiSeedBackGround
{
    /// <summary>
    /// BG処理制御リスト。処理が完了しなかった場合は BgProcCtrlList.dat に保存され、次回起動時に読み込まれる。
    /// </summary>
    [Serializable]
    class BgProcCtrl
    {
        /// <summary>
        /// 処理リスト種別
        /// </summary>
        public enum TYPE
        {
            NONE,
            FIRST,
            SYNC,
        }

        /// <summary>
        /// 処理リスト種別
        /// </summary>
        public TYPE type = TYPE.NONE;

        /// <summary>
        /// 処理リスト
        /// </summary>
        public List<BgProcItem> procList = new List<BgProcItem>();

        /// <summary>
        /// 認証要求で取得したトークン
        /// </summary>
        public string token = "";

        /// <summary>
        /// エラー内容(RETRY の場合は要求URL)
        /// </summary>
        public string error = "";
    }
}
