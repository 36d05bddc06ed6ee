/*
 * Creates the progress window, the tray icon and a retry timer, registers itself as
 * AppUtil.AppForm, and starts the background process unless requestType is REQUEST_MULTIPLE_START.
 * The background logic reports progress through the Progress object built here, so OnProgress runs
 * on the thread that created the form. StartRetryTimer schedules another run of the same process
 * with the retry argument set to true. OnQuit removes the tray icon.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MiraiSeedBackGround
{
    /// <summary>
    /// メインフォーム。タスクトレイアイコンとバルーン、進捗ウィンドウ(このフォーム)を表示し、BG処理を開始する。
    /// </summary>
    class MainForm : Form
    {
        private readonly NotifyIcon mNotifyIcon;
        private readonly ProgressBar mProgressBar;
        private readonly Progress<AppUtil.ProgressInfo> mProgress;
        private readonly Timer mRetryTimer;
        private readonly bool mIsFirst;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="requestType">リクエストタイプ</param>
        public MainForm(int requestType)
        {
            // Set first, so that anything reached from ExecBgProcess can already find this form
            // through AppUtil.AppForm.
            AppUtil.AppForm = this;
            // Kept for the whole lifetime of the form and passed again on every retry.
            mIsFirst = (requestType == AppUtil.REQUEST_FIRST_DL);

            Text = Application.ProductName;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(320, 40);

            mProgressBar = new ProgressBar();
            mProgressBar.SetBounds(10, 10, 300, 20);
            Controls.Add(mProgressBar);

            mNotifyIcon = new NotifyIcon();
            mNotifyIcon.Icon = SystemIcons.Application;
            mNotifyIcon.Text = Application.ProductName;
            // Made visible at once, so that balloons can be shown while no window is open.
            mNotifyIcon.Visible = true;

            mRetryTimer = new Timer();
            mRetryTimer.Tick += OnRetryTimer;

            // 進捗はUIスレッドで反映する
            mProgress = new Progress<AppUtil.ProgressInfo>(OnProgress);

            // For REQUEST_MULTIPLE_START no process is started from here.
            if (requestType != AppUtil.REQUEST_MULTIPLE_START)
            {
                // The second argument is false here and true in OnRetryTimer.
                AppUtil.Logic.ExecBgProcess(mIsFirst, false, mProgress);
            }
        }

        /// <summary>
        /// バルーンメッセージ表示
        /// </summary>
        public void ShowBalloonMessage(string message)
        {
            AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.INFO, string.Format("バルーン表示。[{0}]", message));
            mNotifyIcon.BalloonTipTitle = Application.ProductName;
            mNotifyIcon.BalloonTipText = message;
            // The timeout is 3000 ms, which Windows may override.
            mNotifyIcon.ShowBalloonTip(3000);
        }

        /// <summary>
        /// リトライタイマー開始。ランダムな待ち時間の後、かつ AvailableStartTime 以降にBG処理を再実行する。
        /// </summary>
        public void StartRetryTimer()
        {
            // The wait is the random 1000 to 3000 ms, or longer when AvailableStartTime is further
            // away. Example: with AvailableStartTime 5 s ahead and a random 2000, the wait is 5000
            // ms; once that time has passed, the negative difference loses to the random value.
            double wait = Math.Max(AppUtil.Common.GetRandowWaitMillSeconds(),
                                   (AppUtil.AvailableStartTime - DateTime.Now).TotalMilliseconds);
            AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.INFO, string.Format("リトライタイマー開始。[{0}ms]", (int)wait));
            // The cast truncates, and the value is always at least 1000, so Interval stays
            // positive.
            mRetryTimer.Interval = (int)wait;
            mRetryTimer.Start();
        }

        /// <summary>
        /// アプリケーション終了
        /// </summary>
        public void AppEnd()
        {
            Application.Exit();
        }

        /// <summary>
        /// 終了時処理(タスクトレイアイコンの破棄)
        /// </summary>
        public void OnQuit()
        {
            // The icon is hidden before Dispose so that it leaves the notification area at once.
            mNotifyIcon.Visible = false;
            mNotifyIcon.Dispose();
        }

        private void OnRetryTimer(object sender, EventArgs e)
        {
            // Stopping first makes each StartRetryTimer call cause exactly one run.
            mRetryTimer.Stop();
            AppUtil.Logic.ExecBgProcess(mIsFirst, true, mProgress);
        }

        /// <summary>
        /// 進捗表示。value が -1 の場合は進捗ウィンドウを閉じる。
        /// </summary>
        private void OnProgress(AppUtil.ProgressInfo info)
        {
            // Any negative value hides the window, not only -1.
            if (info.value < 0)
            {
                Hide();
                return;
            }

            // Maximum is set before Value, and Value is capped at it, so the ProgressBar never
            // gets a value out of range; negatives are already handled above.
            mProgressBar.Maximum = info.max;
            mProgressBar.Value = Math.Min(info.value, info.max);
            // Every report shows the window again, even after an earlier report hid it.
            Show();
        }
    }
}
