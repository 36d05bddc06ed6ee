using System;
using System.Collections.Generic;

namespace MiraiSeedBackGround
{
    /// <summary>
    /// アップロードリスト
    /// </summary>
    [Serializable]
    class UploadList
    {
        /// <summary>
        /// テーブルファイルのZIPリスト
        /// </summary>
        public List<RequestItem> tableZipList = new List<RequestItem>();

        /// <summary>
        /// 漢字画像のZIPリスト
        /// </summary>
        public List<RequestItem> kanjiImageZipList = new List<RequestItem>();
    }
}
