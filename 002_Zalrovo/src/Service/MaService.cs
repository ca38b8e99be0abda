/*
 * Routes byte packets between a USB side and a GUI side, and turns timer commands into shutdown
 * requests raised through OnShutdown. RevUSB and RevGUI read the first two bytes of each packet.
 * Packets addressed to Comm.MaService are handled here, and all others are relayed to the other
 * side. Timer reports go to RevTimerData, which saves a start request through Kyf and lets
 * ProcessTimeData work out the seconds left from TimerNode, or passes the command straight on. The
 * pipe connection flag is the only state kept, and it is reported on request.
 */
using Solvodex;
using Zalrovo.LibZalrovo;
using Zalrovo.Workdata;
using System;
using System.Diagnostics;

namespace Service
{
    internal class MaService
    {
        public delegate void SendToGUICallback(byte[] data);
        public delegate void SendToUSBCallback(byte[] data);
        public delegate void ShutdownCallback(byte comm, int value);

        public event SendToGUICallback OnSendGUI;
        public event SendToUSBCallback OnSendUSB;
        public event ShutdownCallback OnShutdown;

        private bool pipeClientSta;

        public void RevUSB(byte[] dat)
        {
            if (dat == null)
            {
                return;
            }

            // Only packets whose first byte is below 254 and whose second byte is Comm.MaService
            // are consumed here, and none of them reach the GUI.
            if (dat[0] < 254 && dat[1] == Comm.MaService)
            {
                int comm = dat.CommS();

                if (comm == 0xF2)
                {
                    SendUSBClientSta();
                    return;
                }

                if (comm == Comm.MaStaticReport)
                {
                    byte[] newDat = dat.Copy(1);

                    // The report is rebuilt so its first byte holds the count of bytes after it,
                    // the same leading-length layout SendUSBClientSta uses, before RevTimerData
                    // reads the command at index 3.
                    newDat[0] = (byte)(newDat.Length - 1);

                    RevTimerData(newDat);
                }

                return;
            }

            OnSendGUI?.Invoke(dat);
        }

        public void RevGUI(byte[] dat)
        {
            if (dat == null || dat[0] >= 254 || dat[1] != Comm.MaService)
            {
                OnSendUSB(dat);
                return;
            }

            if (dat[2] == 0xF4)
            {
                ProgramRun.StartNum(10, "提示!");
            }
        }

        public void RevTimerData(byte[] dat)
        {
            // Packets of six bytes or fewer are ignored.
            if (dat == null || dat.Length <= 6)
            {
                return;
            }

            byte comm = dat[3];

            if (comm == Comm.PtsStart)
            {
                // If saving fails, no shutdown is scheduled for this start request.
                if (!Kyf.Save(dat))
                {
                    return;
                }

                ProcessTimeData();
                return;
            }

            // PtsStop removes the saved timer and is then forwarded like any other command.
            if (comm == Comm.PtsStop)
            {
                Kyf.Deleted();
            }

            // Because comm is a byte, this binds to the overload that sends the command with a
            // value of 0, not to the seconds overload.
            SetShutdown(comm);
        }

        /// <summary>
        ///  通信管道连接状态
        /// </summary>
        /// <param name="sta"> 连接状态 </param>
        public void PipeClientSta(bool sta)
        {
            pipeClientSta = sta;
            SendUSBClientSta();
        }

        /// <summary>
        ///  发送通信管道连接状态
        /// </summary>
        public void SendUSBClientSta()
        {
            byte sta = (byte)(pipeClientSta ? 1 : 0);
            byte[] dat = { 3, Comm.MaService, 0xF2, sta };
            OnSendUSB?.Invoke(dat);
        }

        /// <summary>
        /// 获取当前时间戳
        /// </summary>
        private int GetCurrTimeSecond()
        {
            // Gives seconds since local midnight, from 0 to 86399, so 13:05:10 gives 47110. The
            // date is dropped, so the count restarts at midnight.
            DateTime currTime = DateTime.Now;
            TimeSpan t = new TimeSpan(currTime.Hour, currTime.Minute, currTime.Second);
            return (int)t.TotalSeconds;
        }

        private void SetShutdown(int timeNum)
        {
            OnShutdown?.Invoke(Comm.PtsStart, timeNum);
        }

        private void SetShutdown(byte comm)
        {
            OnShutdown?.Invoke(comm, 0);
        }

        public void ProcessTimeData()
        {
            try
            {
                int nowTime = GetCurrTimeSecond();
                switch (TimerNode.type)
                {
                    case Comm.PmtDelayPCClose:
                        // timeSave is when the delay was stored and timeStart is its length. For
                        // example, timeSave 36000, timeStart 600 and nowTime 36120 leave 480. A
                        // time before timeSave, such as after midnight, or after the delay has run
                        // out falls back to Kyf.MinShutdownTime.
                        if (nowTime < TimerNode.timeSave || nowTime > TimerNode.timeSave + TimerNode.timeStart)
                        {
                            TimerNode.timeStart = Kyf.MinShutdownTime;
                        }
                        else
                        {
                            TimerNode.timeStart -= nowTime - TimerNode.timeSave;
                        }
                        SetShutdown(TimerNode.timeStart);
                        break;
                    case Comm.PmtTimePCClose:
                        // Here timeStart is a clock time in seconds since midnight, so the
                        // difference is the number of seconds until then.
                        SetShutdown(TimerNode.timeStart - nowTime);
                        break;
                    case Comm.PmtTimePCUse:
                        int sec;
                        // Inside the timeStart to timeEnd window the remaining time is used, but
                        // never less than Kyf.MinShutdownTime. Outside the window, shutdown is
                        // requested after the minimum.
                        if (nowTime < TimerNode.timeStart || nowTime > TimerNode.timeEnd)
                        {
                            sec = Kyf.MinShutdownTime;
                        }
                        else
                        {
                            sec = Math.Max(TimerNode.timeEnd - nowTime, Kyf.MinShutdownTime);
                        }
                        SetShutdown(sec);
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown, including any thrown by OnShutdown
                // handlers.
                Log.Write("定时数据处理消息异常: " + ex.Message, EventLogEntryType.Error);
            }
        }
    }
}
