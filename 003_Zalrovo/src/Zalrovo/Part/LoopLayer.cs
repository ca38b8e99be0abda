/*
 * Checks that up to three loops in a step script nest properly, and draws a depth marker for each
 * step. Each Add records a range from the current address to that address plus the loop's step
 * count. Run prints one '>' per range still covering the address and drops ranges that end there.
 * CheckEnd reports any range left open. The caller sets currAddr before each call.
 */
using System.Collections.Generic;
using LibZalrovo;
using Zalrovo.Workdata;

namespace Zalrovo.Part
{
    /// <summary>
    /// Action-track, 活动轨迹检查器;
    /// </summary>
    public class LoopLayer
    {
        public const int MaxLayer = 3;

        private readonly List<(int min, int max)> _dat = new List<(int min, int max)>();

        public int currAddr;

        public int Count => _dat.Count;

        public void Rest()
        {
            currAddr = 0;
            _dat.Clear();
        }

        // Up-check, 
        public string Add(NodeLoop loop)
        {
            if (loop.IsError) return "";

            if (Count >= MaxLayer)
            {
                return string.Format(
                    ML.GetText("Sct_CheckMaxLoop", "{0}-超出最大循环层!"), currAddr);
            }

            int min = currAddr;
            int max = currAddr + loop.NumStep;

            _dat.Add((min, max));

            // An inner range must not end after the range enclosing it: outer (2,7), then an inner
            // loop at 4 with 4 steps gives (4,8), and 8 > 7 is reported. The range stays recorded
            // even when the error is returned.
            if (Count == 3)
            {
                if (_dat[2].max > _dat[1].max)
                {
                    return string.Format(
                    ML.GetText("Sct_CheckLoopErr", "{0}-循环数据错误!"), currAddr);
                }
            }
            else if (Count == 2)
            {
                if (_dat[1].max > _dat[0].max)
                {
                    return string.Format(
                    ML.GetText("Sct_CheckLoopErr", "{0}-循环数据错误!"), currAddr);
                }
            }

            return "";
        }

        // Index-count, 操作动画;
        public string Run()
        {
            string sT = currAddr.ToString("D2") + " - ";

            if (Count <= 0) return sT;

            // Walks backwards so that RemoveAt does not shift the entries still to be visited.
            for (int i = Count - 1; i >= 0; i--)
            {
                if (_dat[i].max >= currAddr) { sT += ">"; }

                if (_dat[i].max == currAddr) _dat.RemoveAt(i);
            }

            return sT;
        }

        // Down-check;
        public string CheckEnd()
        {
            if (Count == 0) return "";

            return ML.GetText("Sct_CheckLoopEnd", "结束-循环数据错误!");
        }
    }
}
