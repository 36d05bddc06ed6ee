/*
 * Holds one file of an upload or download request together with its request state and retry count.
 * The class is Serializable, so it can be saved and loaded along with the lists that hold it, as
 * the tests do with a download list.
 */
using System;

namespace MiraiSeedBackGround
{
    /// <summary>
    /// アップロード・ダウンロード要求の1ファイル
    /// </summary>
    [Serializable]
    class RequestItem
    {
        /// <summary>
        /// 要求状態
        /// </summary>
        public enum STATUS
        {
            NONE,
            SUCCESS,
            RETRY,
            ERROR,
        }

        public bool isModule;
        public string name;
        public STATUS status;
        /// <summary>
        /// The caller supplies this count, and this class never changes it.
        /// </summary>
        public int retry;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="isModule">モジュールフラグ</param>
        /// <param name="name">ファイル名(アップロードはファイルパス、ダウンロードはテーブル名またはモジュールID)</param>
        /// <param name="status">要求状態</param>
        /// <param name="retry">リトライ回数</param>
        public RequestItem(bool isModule, string name, STATUS status, int retry)
        {
            this.isModule = isModule;
            this.name = name;
            this.status = status;
            this.retry = retry;
        }
    }
}
