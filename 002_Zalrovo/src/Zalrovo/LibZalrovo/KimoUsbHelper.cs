/*
 * Links the program to one USB HID device and moves framed bytes over it. Kyu opens the device
 * through KyUsb_HID and keeps a background loop that reopens it about every 1.5 s while the shared
 * connected flag is false. It frames outgoing data, splits frames over 64 bytes into packets sent
 * one after another, and hands received reports either to a SynchronizationContext or to a
 * dedicated queue thread. One of the Init overloads must run before sending, since Send returns
 * false until the loop has connected; Cleanup stops the receive thread, the loop and the device in
 * that order. Kyf stores a byte block with the time of day in Save/kytime.dat, and DebugCommPrint
 * turns bytes into hex lines for the trace log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Zalrovo.Workdata;

namespace Zalrovo.LibZalrovo
{
	#region 调试打印
	/// <summary>
	/// Formats byte arrays as hex text for the USB send and receive traces.
	/// </summary>
	static class DebugCommPrint
	{
		/// <summary>
		/// Prints at most len bytes from start, cut at the array end. Up to 16 bytes give one line
		/// in groups of four, for example 01 02 03 04 - 05 06; longer runs give rows of 16, each
		/// led by its offset in four hex digits (0000, 0010, ...). A non-empty result ends with a
		/// newline.
		/// </summary>
		static string Display(this byte[] rd, int start, int len)
		{
			if (rd == null || rd.Length == 0 || len <= 0)
				return string.Empty;
			int l = Math.Min(len, rd.Length - start);
			if (l <= 16)
			{
				StringBuilder sb = new StringBuilder();
				for (int i = 0; i < l; i++)
				{
					if (i > 0 && (i % 4) == 0)
					{
						sb.Append("- ");
					}
					sb.Append(rd[start++].ToString("X2"));
					if (i < l - 1)
						sb.Append(" ");
				}
				sb.Append(Environment.NewLine);
				return sb.ToString();
			}
			else
			{
				StringBuilder sb = new StringBuilder();
				for (int i = 0; i < l; i += 16)
				{
					// The row offset counts from start, not from the beginning of the array.
					sb.Append(i.ToString("X4") + "  ");
					int len2 = Math.Min(16, l - i);
					for (int j = 0; j < len2; j++)
					{
						if (j > 0 && (j % 4) == 0)
						{
							sb.Append("- ");
						}
						sb.Append(rd[start++].ToString("X2"));
						if (j < len2 - 1)
							sb.Append(" ");
					}
					sb.Append(Environment.NewLine);
				}
				return sb.ToString();
			}
		}

		static string Display(this byte[] rd)
		{
			return Display(rd, 0, rd.Length);
		}

		/// <summary>
		/// Takes the length from the byte at start, so it prints a frame whose first byte holds its
		/// own length, as the payloads built by the Send overloads do.
		/// </summary>
		public static string DisplayX(this byte[] dat, int start)
		{
			return Display(dat, start, dat[start]);
		}

		public static void DisplayRev(this byte[] dat)
		{
			// TrimEnd drops the trailing newline Display adds, since DebugLine writes a line of
			// its own.
			Log.DebugLine("[USB接收] " + dat.Display().TrimEnd());
		}
		public static void DisplaySend(this byte[] dat)
		{
			Log.DebugLine("[USB发送] " + dat.Display().TrimEnd());
		}
	}
	#endregion

	/// <summary>
	/// Persists a byte block together with the second of the day it was saved, and loads it back
	/// into TimerNode.
	/// </summary>
	public static class Kyf
	{
		public const int MinShutdownTime = 30;

		/// <summary>
		/// Seconds since local midnight, from 0 to 86399; 01:00:05 gives 3605.
		/// </summary>
		static int GetCurrTimeSecond()
		{
			DateTime DtN = System.DateTime.Now;
			return (int)(DtN - DtN.Date).TotalSeconds;
		}

		/// <summary>
		/// Creates the Save folder under the application base directory when it is missing, so
		/// opening the file for writing does not fail on an absent folder.
		/// </summary>
		static string GetFilePath()
		{
			string basedir = AppDomain.CurrentDomain.BaseDirectory;
			string dir = System.IO.Path.Combine(basedir, "Save");
			if (!System.IO.Directory.Exists(dir))
				System.IO.Directory.CreateDirectory(dir);
			return System.IO.Path.Combine(basedir, "Save", "kytime.dat");
		}

		public static bool Save(byte[] data)
		{
			string path = GetFilePath();
			if (string.IsNullOrEmpty(path))
				return false;
			try
			{
				// File layout, little-endian as BinaryWriter writes it: 4-byte seconds, 4-byte
				// length, then the bytes. FileMode.Create truncates any earlier file. TimerNode
				// receives the same values, and any exception, from the file or from
				// TimerNode.Set, gives false.
				using (System.IO.FileStream fs = new System.IO.FileStream(path, System.IO.FileMode.Create))
				{
					using (System.IO.BinaryWriter bw = new System.IO.BinaryWriter(fs))
					{
						int sec = GetCurrTimeSecond();
						TimerNode.timeSave = sec;
						bw.Write(sec);
						bw.Write(data.Length);
						bw.Write(data);
						TimerNode.Set(data);
					}
				}
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public static bool Read()
		{
			string path = GetFilePath();
			if (string.IsNullOrEmpty(path))
				return false;
			if (!System.IO.File.Exists(path))
				return false;
			try
			{
				using (System.IO.FileStream fs = new System.IO.FileStream(path, System.IO.FileMode.Open))
				{
					using (System.IO.BinaryReader br = new System.IO.BinaryReader(fs))
					{
						// Reads back the layout Save wrote, in the same order. A file too short
						// for the two integers throws and yields false, while ReadBytes returns
						// fewer than len bytes if the file ends early. The result is whatever
						// TimerNode.Set reports.
						TimerNode.timeSave = br.ReadInt32();
						int len = br.ReadInt32();
						return TimerNode.Set(br.ReadBytes(len));
					}
				}
			}
			catch (Exception)
			{
				return false;
			}
		}

		public static void Deleted()
		{
			try
			{
				// File.Delete does not treat a missing file as an error, and any other failure is
				// swallowed.
				System.IO.File.Delete(GetFilePath());
			}
			catch { }
		}
	}

	public static class Kyu
	{
		#region  回调函数声明
		public delegate void DelegateState(bool isControl);//连接状态改变返回
		public delegate void DelegateRev(byte[] buff);//接收数据
		#endregion

		#region  回调函数

		/// <summary>
		///连接状态改变返回  
		/// </summary>
		private static DelegateState _revState = null;
		/// <summary>
		/// Reports the current flag to RevState on the caller's thread, without going through the
		/// SynchronizationContext.
		/// </summary>
		public static void GetState()
		{
			_revState?.Invoke(bConnected);
		}
		public static DelegateState RevState
		{
			get { return _revState; }
			set { _revState = value; }
		}

		/// <summary>
		///接收数据
		/// </summary>
		private static DelegateRev _revData = null;
		public static DelegateRev RevData
		{
			get { return _revData; }
			set { _revData = value; }
		}

		#endregion

		#region 字段
		/// <summary>
		/// Guarded by _connectionLock. ConnectionLoop reconnects while it is false, and SendDirect
		/// and Send refuse to write while it is false.
		/// </summary>
		private static bool bConnected = false;//连接状态;
		/// <summary>
		/// strColor and strText are set only inside the posted state callback, so with a context
		/// they change on that context's thread.
		/// </summary>
		public static System.Drawing.Color strColor = System.Drawing.Color.Black;//连接状态颜色;
		public static string strText = string.Empty;//连接状态文字

		// 线程安全的连接状态访问
		private static readonly object _connectionLock = new object();
		// 用于线程同步的SynchronizationContext
		private static System.Threading.SynchronizationContext _syncContext;

		// 连接管理线程相关
		private static System.Threading.CancellationTokenSource _connectionCts;
		private static System.Threading.Tasks.Task _connectionTask;
		/// <summary>
		/// Created once in the static constructor and never replaced; Cleanup disposes it.
		/// </summary>
		private static readonly KyUsb_HID usbHid; // USB接口

		public struct HidDevice
		{
			public ushort vID;
			public ushort pID;
			public string serial;
		}
		/// <summary>
		/// Only vID and pID come from Init; AutoConnect clears serial to an empty string before
		/// each loop starts.
		/// </summary>
		private static HidDevice targetDevice;//设备信息

		// 接收数据队列 - 用于将数据从USB线程传递到UI线程
		private static System.Collections.Concurrent.BlockingCollection<byte[]> _revQueue = new System.Collections.Concurrent.BlockingCollection<byte[]>();
		/// <summary>
		/// _revQueue and this thread are used only when no SynchronizationContext was given.
		/// StopRevProcess completes the queue and replaces both.
		/// </summary>
		private static System.Threading.Thread _revProcessThread;
		private static readonly object _revThreadLock = new object();
		#endregion


		#region 发送队列管理


		//数据队列
		private static readonly Queue<byte[]> SendWait = new Queue<byte[]>();
		/// <summary>
		/// Guards SendWait and _isSending. Send holds it while StartQueueSend and
		/// SendDirectWithAutoNext take it again on the same thread, which Monitor allows.
		/// </summary>
		private static readonly object _sendLock = new object();
		/// <summary>
		/// True while a chain of timed packet sends is running; short frames queue behind it so
		/// that order is kept.
		/// </summary>
		private static bool _isSending = false;		// 防止重入的标志
		private const int MaxPacketSize = 64;
		private static int _sendDelayMs = 10;		// 发送间隔（可配置）
		
		// 发送队列属性
		public static int SendDelayMs
		{
			get { return _sendDelayMs; }
			// Zero or negative values become 20 ms, not the initial 10.
			set { _sendDelayMs = value > 0 ? value : 20; }
		}
		
		// 自动发送下一个包
		private static async void AutoSendNextPacket()
		{
			await System.Threading.Tasks.Task.Delay(_sendDelayMs);
			lock (_sendLock)
			{
				if (!_isSending) return;
				if (SendWait.Count > 0)
				{
					SendDirectWithAutoNext(SendWait.Dequeue());
				}
				else
				{
					_isSending = false;
				}
			}
		}
		
		// 启动队列发送
		private static void StartQueueSend()
		{
			lock (_sendLock)
			{
				if (SendWait.Count > 0)
				{
					_isSending = true;
					SendDirectWithAutoNext(SendWait.Dequeue());
				}
			}
		}
		
		// 切分长消息并入队（已在锁内调用）
		private static void SplitAndEnqueue(byte[] data)
		{
			// A 150-byte frame becomes packets of 64, 64 and 22 bytes; only the first carries the
			// frame's header bytes.
			if (data == null || data.Length == 0) return;
			
			for (int i = 0; i < data.Length; i += MaxPacketSize)
			{
				int chunkSize = Math.Min(MaxPacketSize, data.Length - i);
				byte[] packet = new byte[chunkSize];
				Array.Copy(data, i, packet, 0, chunkSize);
				
				SendWait.Enqueue(packet);
			}
		}
		
		// 清空发送队列
		public static void ClearSendQueue()
		{
			// A delay that is already waiting sees _isSending false afterwards and sends nothing
			// more.
			lock (_sendLock)
			{
				SendWait.Clear();
				_isSending = false;
			}
		}
		
		// 检查队列是否为空
		public static bool IsSendQueueEmpty
		{
			get
			{
				lock (_sendLock)
				{
					// Stays false while a chain is active even after its last packet is dequeued,
					// because _isSending is cleared only after the next delay.
					return SendWait.Count == 0 && !_isSending;
				}
			}
		}

		// 发送短消息（供队列内部调用）
		public static bool SendDirect(byte[] byData)
		{
			// Writes one report at once, bypassing the queue. A nonzero result from Write counts
			// as failure and marks the link down, which makes ConnectionLoop reopen the device.
			// False also comes back for null data, no connection or no device object.
			bool isConnected;
			lock (_connectionLock) { isConnected = bConnected; }
			if (byData != null && isConnected && usbHid != null)
			{
				if (usbHid.Write(new Report(0x00, byData)) != 0)
				{
					RaiseEventConnectedState(false);
					return false;
				}
				return true;
			}
			return false;
		}
		
		// 发送短消息并自动触发下一包
		private static bool SendDirectWithAutoNext(byte[] byData)
		{
			// On failure _isSending is cleared so the chain stops; packets left in SendWait stay
			// queued until a later long Send starts a new chain.
			bool result = SendDirect(byData);
			if (result)
			{
				AutoSendNextPacket();
			}
			else
			{
				// 发送失败，重置状态
				lock (_sendLock)
				{
					_isSending = false;
				}
			}
			return result;
		}
		#endregion

		#region 线程安全的事件触发方法
		/// <summary>
		/// 统一处理线程同步
		/// </summary>
		private static void PostToUIThread(System.Threading.SendOrPostCallback callback, object state)
		{
			// Post returns at once and the callback runs later on the context's thread; without a
			// context the callback runs synchronously on whatever thread raised the event.
			if (_syncContext != null)
			{
				_syncContext.Post(callback, state);
			}
			else
			{
				// 后台线程：直接执行
				callback(state);
			}
		}

		/// <summary>
		/// 线程安全地触发连接状态事件
		/// </summary>
		private static void RaiseEventConnectedState(bool isConnect)
		{
			// The flag is written before posting, so code that checks it sees the new state even
			// before RevState runs.
			lock (_connectionLock) { bConnected = isConnect; }

			PostToUIThread(state =>
			{
				if (bConnected)
				{
					strColor = System.Drawing.Color.Green;
					strText = "USB已连接!";
				}
				else
				{
					strColor = System.Drawing.Color.Black;
					strText = "USB已断开!";
				}
				_revState?.Invoke((bool)state);
			}, isConnect);
		}

		/// <summary>
		/// 线程安全地触发接收数据事件
		/// </summary>
		/// 接收数据 - 使用队列实现线程解耦
		private static void RaiseEventRevComm(byte[] data)
		{
			// With a context, each report is posted to it. Otherwise reports go through _revQueue,
			// so a slow RevData handler runs on its own thread instead of the thread that raised
			// DataReceived.
			if (_syncContext != null)
			{
				// WinForm 环境：直接使用 UI 上下文
				PostToUIThread(state => _revData?.Invoke((byte[])state), data);
			}
			else
			{
				// 后台线程：使用队列异步处理
				EnqueueRevData(data);
			}
		}

		/// 将接收数据放入队列
		private static void EnqueueRevData(byte[] data)
		{
			// 确保处理线程已经启动
			EnsureRevProcessThread();

			// 将数据加入队列
			try
			{
				// Add throws once CompleteAdding has been called, that is, between StopRevProcess
				// completing the old queue and replacing it; such a report is dropped.
				_revQueue.Add(data);
			}
			catch (Exception)
			{
				// 队列已被 CompleteAdding，忽略
			}
		}

		/// 确保接收数据处理线程已经启动
		private static void EnsureRevProcessThread()
		{
			// The first check avoids the lock when the thread is already running; the second,
			// inside the lock, keeps two receive events from starting two threads.
			if (_revProcessThread != null && _revProcessThread.IsAlive)
				return;

			lock (_revThreadLock)
			{
				if (_revProcessThread != null && _revProcessThread.IsAlive)
					return;

				_revProcessThread = new System.Threading.Thread(RevProcessLoop)
				{
					IsBackground = true,
					Name = "KyuRevProcess"
				};
				_revProcessThread.Start();
			}
		}

		/// 接收数据处理循环（在后台线程运行）
		private static void RevProcessLoop()
		{
			// 使用 foreach 遍历队列直到 CompleteAdding() 被调用
			foreach (var data in _revQueue.GetConsumingEnumerable())
			{
				// GetConsumingEnumerable blocks while the queue is empty and ends once the queue
				// is completed and drained. A handler exception is swallowed so one report cannot
				// end the loop and leave later reports unprocessed.
				try
				{
					// 调用回调函数（在此线程上下文中）
					_revData?.Invoke(data);
				}
				catch (Exception)
				{
					// 防止回调中的异常导致线程崩溃
				}
			}
		}

		/// 停止数据处理线程
		private static void StopRevProcess()
		{
			try
			{
				// 标记队列不再接受新数据
				_revQueue.CompleteAdding();

				// 等待处理线程完成当前队列中的所有数据（最多等待500ms）
				if (_revProcessThread != null)
				{
					// Waits at most 500 ms. Because the field is then set to null, the next report
					// starts a new thread on the fresh queue.
					_revProcessThread.Join(500);
				}
			}
			catch (Exception) { }

			// 重置队列
			_revQueue = new System.Collections.Concurrent.BlockingCollection<byte[]>();
			_revProcessThread = null;
		}
		#endregion

		/// <summary>
		/// Replaced by UTimerInit in the static constructor, which runs after this initializer.
		/// </summary>
		static System.Timers.Timer uTimer = new System.Timers.Timer();

		/// <summary>
		/// Runs once before Kyu is first used. It hooks the device's receive and removal events and
		/// prepares the timer; no connection is attempted until an Init overload runs.
		/// </summary>
		static Kyu()
		{
			usbHid = new KyUsb_HID();
			usbHid.DataReceived += HidDataReceived;
			usbHid.DeviceRemoved += HidDeviceRemoved;
			_connectionCts = new System.Threading.CancellationTokenSource();
			UTimerInit();
		}

		/// <summary>
		/// Stores the target IDs and passes usagePage and usage to KyUsb_HID, then restarts the
		/// reconnect loop through AutoConnect.
		/// </summary>
		public static void Init(ushort VID, ushort PID, ushort usagePage, ushort usage)
		{
			targetDevice.vID = VID;
			targetDevice.pID = PID;
			usbHid.SetTargetInterface(usagePage, usage);
			AutoConnect();
		}

		private static void GetInterfaceParams(UsbInterface interfaceNum,
 out ushort usagePage, out ushort usage)
		{
			// faceMain selects 0xFF00 and 0x0001; faceSub and any other value fall through to
			// 0xFF01 and 0x0002.
			switch (interfaceNum)
			{
				case UsbInterface.faceMain:
					usagePage = 0xFF00;
					usage = 0x0001;
					break;
				case UsbInterface.faceSub:
				default:
					usagePage = 0xFF01;
					usage = 0x0002;
					break;
			}
		}

		public static void Init(ushort VID, ushort PID, UsbInterface interfaceNum)
		{
			// 委托给上面的方法
			GetInterfaceParams(interfaceNum, out var usagePage, out var usage);
			Init(VID, PID, usagePage, usage);
		}

		public static void Init(System.Threading.SynchronizationContext context, UsbInterface face)
		{
			// Set before Init, so state and data events raised by the first connection are already
			// posted to the context.
			_syncContext = context;//保存UI上下文，用于线程同步
			Init(0x5131, 0x2007, face);
		}

		public static void HidDataReceived(byte[] e)
		{
			try
			{
				// Empty reports are dropped, and any exception is swallowed so it does not reach
				// KyUsb_HID's event caller.
				if (e == null || e.Length == 0)
					return;

				RaiseEventRevComm(e);
			}
			catch (Exception)
			{
			}
		}

		static void HidDeviceRemoved(object sender, EventArgs e)
		{
			// The flag drops first so SendDirect stops writing, and then the handle is closed;
			// ConnectionLoop reopens the device when it returns.
			RaiseEventConnectedState(false);
			usbHid?.CloseDevice();
		}

		/// <summary>
		/// A result of zero from OpenDevice means success. Each call raises a state event, so while
		/// the device is absent ConnectionLoop tells RevState false about every 1.5 s.
		/// </summary>
		public static bool Connect(HidDevice hidDevice)
		{
			if (usbHid == null)
				return false;
			String para = hidDevice.serial ?? "";
			if (usbHid.OpenDevice(hidDevice.vID, hidDevice.pID, para) == 0)
			{
				RaiseEventConnectedState(true);
				return true;
			}

			RaiseEventConnectedState(false);
			return false;
		}
		
		/// <summary>
		/// 启动自动连接管理线程
		/// 持续监控设备状态，设备断开时自动重连
		/// </summary>
		public static void AutoConnect()
		{
			// With serial cleared, Connect passes an empty string to OpenDevice. StopAutoConnect
			// may block up to 2 s while it waits for the previous loop.
			targetDevice.serial = "";
			// 如果已有连接线程在运行，先停止
			StopAutoConnect();

			//创建新的取消令牌源
			_connectionCts = new System.Threading.CancellationTokenSource();

			// 启动后台连接管理任务
			_connectionTask = System.Threading.Tasks.Task.Run(() =>
				ConnectionLoop(_connectionCts.Token),
				_connectionCts.Token);
		}
		
		/// <summary>
		/// 停止自动连接管理线程
		/// </summary>
		public static void StopAutoConnect()
		{
			try
			{
				if (_connectionCts != null)
				{
					// ConnectionLoop checks the token every 50 ms, so it normally ends well within
					// the 2 s wait below; Wait simply returns false if it does not.
					_connectionCts.Cancel();
					_connectionCts.Dispose();
					_connectionCts = null;
				}
				
				if (_connectionTask != null)
				{
					// 使用Wait等待任务完成
					try
					{
						_connectionTask.Wait(TimeSpan.FromSeconds(2));
					}
					catch (AggregateException) { }
					_connectionTask = null;
				}
			}
			catch (Exception) { }
		}

		/// <summary>
		/// 手动断开连接
		/// </summary>
		public static void DisConnect()
		{
			// The reconnect loop is stopped first, so it cannot reopen the device; Init starts it again.
			StopAutoConnect();
			// The flag is set directly instead of through RaiseEventConnectedState, so RevState is
			// not told and strText keeps its last value.
			lock (_connectionLock) { bConnected = false; } //设置状态;
			System.Threading.Thread.Sleep(200);
			usbHid?.CloseDevice();
		}
		
		/// <summary>
		/// 清理资源（程序退出时调用）
		/// </summary>
		public static void Cleanup()
		{
			// Stops the receive thread, the reconnect loop and the device, then detaches both
			// handlers before disposing KyUsb_HID and the timer. DisConnect's own StopAutoConnect
			// finds nothing left to stop. Any error along the way is swallowed.
			try
			{
				// 停止数据处理线程
				StopRevProcess();

				// 停止自动连接线程
				StopAutoConnect();

				// 断开连接
				DisConnect();

				// 清理USB资源
				if (usbHid != null)
				{
					usbHid.DataReceived -= HidDataReceived;
					usbHid.DeviceRemoved -= HidDeviceRemoved;
					usbHid.Dispose();
				}
				
				// 清理定时器
				uTimer?.Dispose();
			}
			catch (Exception) { }
		}
		
		/// <summary>
		/// 核心连接管理循环（后台线程）
		/// 每隔约1.5秒检查连接状态，断开时尝试重连
		/// </summary>
		private static void ConnectionLoop(System.Threading.CancellationToken cancellationToken)
		{
			// Each pass reads the flag and tries one Connect when it is false, then sleeps 30 × 50
			// ms = 1.5 s in steps so cancellation is noticed within about 50 ms. An exception
			// pauses the loop for 1 s instead of ending it.
			while (!cancellationToken.IsCancellationRequested)
			{
				try
				{
					// 检查是否需要重连
					bool needReconnect = false;
					// Reconnect is attempted only while the flag is false.
					lock (_connectionLock) { needReconnect = !bConnected; }

					if (needReconnect)
					{
						Connect(targetDevice);
					}
					
					// 等待约1.5秒或直到取消
					for (int i = 0; i < 30; i++)
					{
						if (cancellationToken.IsCancellationRequested)
							break;
						System.Threading.Thread.Sleep(50);
					}
				}
				catch (Exception)
				{
					System.Threading.Thread.Sleep(1000);
				}
			}
		}
		
		/// <summary>
		/// 发送数据到USB设备
		/// 线程安全：使用锁保护字节数组操作
		/// 支持自动切分长消息（超过64字节）
		/// </summary>
		/// <param name="data">要发送的数据</param>
		/// <returns>是否发送成功</returns>
		public static bool Send(byte[] data)
		{
			// Null returns false before anything is logged; non-null data is traced even when the
			// link is down and nothing is sent.
			if (data == null)
				return false;

			//输出要发送的数据到调试窗口
			data.DisplaySend();

			// Frame layout: a zero byte, the frame's total length, then the data, so {03 01 02}
			// becomes {00 05 03 01 02}. The cast keeps only the low 8 bits, so a 300-byte frame
			// records 0x2C (44).
			byte[] d = new byte[data.Length + 2];
			d[0] = 0;
			d[1] = (byte)d.Length;
			Array.Copy(data, 0, d, 2, data.Length);

			bool isConnected;
			lock (_connectionLock) { isConnected = bConnected; }

			if (!isConnected || usbHid == null)
				return false;

			// 检查是否需要切分
			if (d.Length > MaxPacketSize)
			{
				// 长消息：切分后加入队列
				lock (_sendLock)
				{
					// 切分并加入队列（已在锁内）
					SplitAndEnqueue(d);
					// 启动队列发送
					if (!_isSending)
					{
						StartQueueSend();
					}
					// True here means queued, not delivered; a failed write later only stops the
					// chain.
					return true;
				}
			}
			else
			{
				// 短消息：直接发送; while a long message is being sent it waits behind its packets
				lock (_sendLock)
				{
					// A frame sent while a chain is running is queued behind its packets and
					// returns true before it is written.
					if (_isSending)
					{
						SendWait.Enqueue(d);
						return true;
					}
					return SendDirect(d);
				}
			}
		}

		public static void Send(byte mc, byte sc)
		{
			// The payload's first byte is its own length, 3 here and 4 below, the same rule the
			// byte[] overload writes. The int overloads keep only the low byte of each value.
			Send(new byte[] { 0x03, mc, sc });
		}

		public static void Send(int mc, int sc, int para)
		{
			Send(new byte[] { 0x04, (byte)mc, (byte)sc, (byte)para });
		}

		public static void Send(int mc, int sc)
		{
			Send((byte)mc, (byte)sc);
		}

		public static void Send(byte mComm, byte sComm, byte[] para)
		{
			// byTemp[0] counts itself, the two command bytes and para; a null para throws.
			byte[] byTemp = new byte[para.Length + 3];
			byTemp[0] = (byte)byTemp.Length;
			byTemp[1] = mComm;
			byTemp[2] = sComm;
			Array.Copy(para, 0, byTemp, 3, para.Length);
			Send(byTemp);
		}

		public static void UTimerInit()
		{
			// AutoReset keeps its default of true, but TimeReportOut stops the timer, so each
			// UTimerReset yields a single tick 3 s later.
			uTimer = new System.Timers.Timer();
			uTimer.Elapsed += TimeReportOut;
			uTimer.Stop();
		}

		public static void UTimerReset()
		{
			if (uTimer != null)
			{
				uTimer.Stop();
				uTimer.Interval = 3000;
				uTimer.Start();
			}
		}
		public static void UTimerStop()
		{
			if (uTimer != null)
				uTimer.Stop();
		}

		static void TimeReportOut(object source, System.Timers.ElapsedEventArgs e)
		{
			UTimerStop();
		}
	}
}
