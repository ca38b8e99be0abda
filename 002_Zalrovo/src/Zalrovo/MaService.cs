using Zalrovo.LibZalrovo;
using Zalrovo.Workdata;
using System;
using System.Collections.Concurrent;
using System.ServiceProcess;

namespace Zalrovo
{
    /// <summary>
    /// 通信上位机对象
    /// </summary>
    internal class MaService
    {
        /// <summary>
        /// 向USB发送数据的回调
        /// </summary>
        public delegate void SendToUSBCallback(byte[] data);

        /// <summary>
        /// 关机通知回调
        /// </summary>
        /// <param name="comm">关机命令 236 237 238 239 240 241</param>
        /// <param name="value">停机的倒计时</param>
        public delegate void ShutdownCallback(byte comm, int value);
        /// <summary>
        /// 关机通知回调
        /// </summary>
        public event ShutdownCallback OnShutdown;


        /// <summary>
        /// 接收到usb上发的请求
        /// </summary>  
        public void RevUSB(byte[] dat) {
            if (dat == null || dat.Length < 3) {
                Log.Write("RevUSB接收到无效数据：数据为空或长度不足", System.Diagnostics.EventLogEntryType.Warning);
                return;
            }
            byte type = dat[1];
            if (type == Comm.MaStaticReport) {
                RevTimerData(dat);
            }
        }

        /// <summary>
        /// 接收到usb发送定时信息
        /// </summary> 
        public void RevTimerData(byte[] dat) {
            if (dat == null || dat.Length < 7) {
                return;
            }
            byte comm = dat[3];
            // Command PtsStart stores the timer and, only if the save succeeds, re-arms the countdown.
            // Any other command, including PtsStop after its record is deleted, goes straight to the
            // shutdown callback with value 0.
            if (comm == Comm.PtsStart) {
                if (Kyf.Save(dat)) {
                    ProcessTimeData();
                }
                return;
            }
            if (comm == Comm.PtsStop) {
                Kyf.Deleted();
            }
            SetShutdown(comm);

        }


        /// <summary>
        /// 计算现在的时间是多少秒
        /// </summary>
        /// <returns></returns>
        private int GetCurrTimeSecond() {
            // Seconds since local midnight, from 0 to 86399.
            DateTime now = DateTime.Now;
            TimeSpan timeOfDay = new TimeSpan(now.Hour, now.Minute, now.Second);
            return (int)timeOfDay.TotalSeconds;
        }

        /// <summary>
        /// // 启动-定时关机
        /// </summary>
        /// <param name="timeNum">定时时间</param>
        private void SetShutdown(int timeNum) {
            OnShutdown?.Invoke(Comm.PtsStart, timeNum);
        }

        /// <summary>
        /// 启动 关机 重启 注销
        /// </summary>
        private void SetShutdown(byte comm) {
            OnShutdown?.Invoke(comm, 0);
        }


        /// <summary>
        /// 处理定时数据
        /// </summary>
        public void ProcessTimeData() {
            try {
                int curTime = GetCurrTimeSecond();

                switch (TimerNode.type) {
                    case Comm.PmtDelayPCClose:// 倒计时关机 
                        // A saved point in the future, or a countdown that has already expired, is
                        // reset to 30 seconds so that the shutdown is never immediate.
                        if (curTime < TimerNode.timeSave
                        || curTime > TimerNode.timeSave + TimerNode.timeStart) {
                            TimerNode.timeStart = Kyf.MinShutdownTime;
                        }
                        else {
                            // The elapsed time is subtracted from the remaining time. Saved at 1000
                            // with 600 left and read at 1100, this leaves 500.
                            TimerNode.timeStart -= (curTime - TimerNode.timeSave);
                        }
                        SetShutdown(TimerNode.timeStart);
                        break;

                    case Comm.PmtTimePCClose:// 定时关机
                        // Seconds until the target time today. A target that has already passed
                        // gives a negative value.
                        SetShutdown(TimerNode.timeStart - curTime);

                        break;

                    case Comm.PmtTimePCUse:// 重启时间区间

                        int sendData;
                        if (curTime < TimerNode.timeStart
                            || curTime > TimerNode.timeEnd) {
                            sendData = Kyf.MinShutdownTime;
                        }
                        else {
                            // Inside the window the countdown runs to the end of the window, with
                            // at least 30 seconds; outside the window it is 30.
                            sendData = Math.Max(TimerNode.timeEnd - curTime, Kyf.MinShutdownTime);
                        }
                        SetShutdown(sendData);
                        break;

                    default:
                        break;
                }
            }
            catch (Exception ex) {
                Log.Write("定时数据处理消息异常: " + ex.Message, System.Diagnostics.EventLogEntryType.Error);
            }
        }
    }
}
