/*
 * Pairs an IProgress sink with a fixed start and max rate, so each progress report is wrapped with
 * that rate range.
 */
using System;

namespace MiraiSeedBackGround
{
    class MoveDirectryProgressInfo
    {
        public IProgress<AppUtil.ProgressInfo> progress;

        public float startRate;
        public float maxRate;
        public MoveDirectryProgressInfo(IProgress<AppUtil.ProgressInfo> progress, float startRate, float maxRate)
        {
            this.progress = progress;
            this.startRate = startRate;
            this.maxRate = maxRate;
        }
        /// <summary>
        /// A new ProgressInfo is built per call; a null progress throws here.
        /// </summary>
        public void Report(int max, int value)
        {
            progress.Report(new AppUtil.ProgressInfo(max, value, startRate, maxRate));
        }
    }
}
