/*
 * Sends log text to the Windows Application event log under the source KyService and mirrors each
 * entry to Trace with its type and a timestamp. Every public writer funnels into WriteEntry, which
 * registers the source on first use and falls back to Trace output alone when the event log cannot
 * be written.
 */
using System;
using System.Diagnostics;

namespace Zalrovo.LibZalrovo
{
	/// <summary>
	/// Windows事件日志写入工具类 (KyService)
	/// 写入到Windows事件日志的Application日志中
	/// </summary>
	public static class Log
	{
		// 事件源名称
		private const string LogSource = "KyService";
		private const string LogName = "Application";
		
		// 缓存日志源是否已初始化
		private static bool _sourceChecked = false;
		
		// 最大日志大小：10MB (使用循环覆盖策略)
		private const long MaxLogSizeKB = 10 * 1024; // 10MB = 10240KB
		
		// 当达到最大大小时自动覆盖最旧的日志
		// MaximumRetentionDays = 0 表示不按天数删除，只按大小循环覆盖

		/// <summary>
		/// 写入事件日志
		/// </summary>
		/// <param name="message">日志内容</param>
		/// <param name="entryType">日志类型（Information/Warning/Error）</param>
		public static void Write(string message, EventLogEntryType entryType = EventLogEntryType.Information)
		{
			WriteEntry(message, entryType);
		}

		public static void W(string message)
		{
			WriteEntry(message, EventLogEntryType.Information);
		}	
		public static void W(string message, bool sta)
		{
			WriteEntry($"{message} [{sta}]", EventLogEntryType.Information);
		}
		public static void W(string message, byte[] dat)
		{
			// Appends the text StrComm gives for dat on a line of its own.
			WriteEntry(message + Environment.NewLine + global::LibZalrovo.Ksb.StrComm(dat), EventLogEntryType.Information);
		}
		/// <summary>
		/// 写入警告日志
		/// </summary>
		public static void WriteWarning(string message)
		{
			WriteEntry(message, EventLogEntryType.Warning);
		}

		/// <summary>
		/// 写入错误日志
		/// </summary>
		public static void WriteError(string message)
		{
			WriteEntry(message, EventLogEntryType.Error);
		}

		/// <summary>
		/// 写入错误日志（带异常信息）
		/// </summary>
		public static void WriteError(string message, Exception ex)
		{
			WriteEntry($"{message}: {ex}", EventLogEntryType.Error);
		}

		/// <summary>
		/// 写入错误日志（仅异常）
		/// </summary>
		public static void WriteError(Exception ex)
		{
			WriteError("发生异常", ex);
		}

		/// <summary>
		/// 内部写入日志方法
		/// </summary>
		private static void WriteEntry(string message, EventLogEntryType entryType)
		{
			// Failures are caught here so they do not reach the caller; the Trace lines then
			// report the error and the original message.
			try
			{
				// 确保事件源已创建（只检查一次）
				EnsureLogSourceExists();

				// 写入事件日志
				EventLog.WriteEntry(LogSource, message, entryType);
				
				// 输出到调试窗口
				DebugLine($"[{entryType}] {DateTime.Now:yyyy-MM-dd HH:mm:ss}: {message}");
			}
			catch (Exception ex)
			{
				// 如果事件日志写入失败，输出到调试窗口
				DebugLine($"[事件日志写入失败] {ex.Message}");
				DebugLine($"[原始消息 - {entryType}] {message}");
			}
		}

		/// <summary>
		/// 确保事件源已创建（添加循环覆盖策略）
		/// </summary>
		private static void EnsureLogSourceExists()
		{
			// The flag is set only after the check succeeds, so a failed registration is retried
			// on every later write.
			if (_sourceChecked) return;

			try
			{
				// Size and overflow policy are applied only when this call creates the source; an
				// existing source leaves the log's settings as they are.
				if (!EventLog.SourceExists(LogSource))
				{
					// 创建事件源 - 默认行为是循环覆盖最旧的日志
					EventLog.CreateEventSource(LogSource, LogName);

					// 配置日志策略：当达到最大大小时自动覆盖旧日志
					ConfigureLogOverwritePolicy();
				}
				_sourceChecked = true;
			}
			catch (Exception ex)
			{
				DebugLine($"[无法创建事件源] {ex.Message}");
			}
		}
		
		/// <summary>
		/// 配置日志覆盖策略（当达到最大大小时自动覆盖旧日志）
		/// </summary>
		private static void ConfigureLogOverwritePolicy()
		{
			try
			{
				// These limits belong to the whole Application log, not only to entries from
				// KyService.
				using (EventLog eventLog = new EventLog(LogName, ".", LogSource))
				{
					// 设置最大日志大小为 10MB
					eventLog.MaximumKilobytes = MaxLogSizeKB;
					
					// 设置覆盖策略为循环覆盖（AutoBackup = 假，Overwrite = 真）
					// 这样当日志达到最大大小时会自动覆盖最旧的记录
					eventLog.ModifyOverflowPolicy(OverflowAction.OverwriteAsNeeded, 0);
					
					DebugLine($"[日志配置] 最大大小: {MaxLogSizeKB}KB, 循环覆盖已启用");
				}
			}
			catch (Exception ex)
			{
				DebugLine($"[配置日志策略失败] {ex.Message}");
			}
		}

		/// <summary>
		/// 输出到调试窗口
		/// </summary>
		public static void DebugLine(string message)
		{
			// Trace output reaches whatever listeners are configured, such as the debugger's
			// output window.
			Trace.WriteLine(message);
		}
		public static void DebugLine(string message, byte[] dat)
		{
			Trace.WriteLine(message + Environment.NewLine + global::LibZalrovo.Ksb.StrComm(dat));
		}
	}
}
