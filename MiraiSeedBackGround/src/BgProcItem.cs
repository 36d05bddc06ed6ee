/*
 * One step of a background processing list: its kind, its state and how often it has been retried.
 * It is Serializable because BgProcCtrl keeps these items in its list when the list is saved with
 * BinaryFormatter through AppCommon.SaveToBinaryFile.
 */
using System;

namespace MiraiSeedBackGround
{
    /// <summary>
    /// BG処理制御リストの1処理
    /// </summary>
    [Serializable]
    class BgProcItem
    {
        /// <summary>
        /// 処理種別
        /// </summary>
        public enum TYPE
        {
            /// <summary>
            /// The implicit values 0 to 5 are what a saved list stores, so inserting or reordering
            /// members changes how lists saved earlier are read back.
            /// </summary>
            SYSTEM_TIME,
            AUTH,
            FIRST_DOWNLOAD,
            UPLOAD,
            DOWNLOAD,
            END,
        }

        /// <summary>
        /// 処理状態
        /// </summary>
        public enum STATUS
        {
            /// <summary>
            /// Also stored by its number in saved lists, so the order must stay fixed.
            /// </summary>
            NONE,
            DOING,
            SUCCESS,
            RETRY,
            ERROR,
        }

        public TYPE type;
        public STATUS status;
        /// <summary>
        /// The count of retries made for this step, used together with the retry limits in the
        /// configuration.
        /// </summary>
        public int retry;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="type">処理種別</param>
        /// <param name="status">処理状態</param>
        /// <param name="retry">リトライ回数</param>
        public BgProcItem(TYPE type, STATUS status, int retry)
        {
            this.type = type;
            this.status = status;
            this.retry = retry;
        }
    }
}
