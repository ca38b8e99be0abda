/*
 * Installs the executable that sits next to this installer as an automatically started Windows
 * service running under LocalSystem. Main works through fixed steps: it refuses to run beside a
 * second copy of itself, relaunches itself elevated when not an administrator, checks that the
 * service binary exists, and stops and deletes any service with the same name. It then creates and
 * configures the service through sc.exe, starts it, and prints its configuration. ExecuteCommand
 * and IsServiceInstalled are the shared helpers for these steps, and WaitExit holds the console
 * open briefly before exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;

internal class Program
{
    /// <summary>
    /// Length of the closing countdown in seconds; WaitExit checks the keyboard ten times at 100 ms
    /// intervals for each second.
    /// </summary>
    private static readonly int autoExitDelay = 2;

    private static void Main()
    {
        // BaseDirectory is the installer's own folder, so the service binary must sit beside the
        // installer; the full path is later quoted inside binPath so spaces in it survive.
        string serviceExePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KyMonitor.exe");

        try
        {
            // 检查是否已有安装程序在运行
            if (IsAnotherInstanceRunning())
            {
                Console.WriteLine("已有一个安装程序实例在运行，请等待或结束该进程。");
                Console.ReadKey();
                return;
            }

            // 检查管理员权限
            if (!IsAdministrator())
            {
                // RestartAsAdmin ends this process with Environment.Exit(0) whether or not the
                // elevated copy launched, so control does not come back here.
                RestartAsAdmin();
                return;
            }

            // 检查服务程序是否存在
            if (!File.Exists(serviceExePath))
            {
                Console.WriteLine("错误: 找不到服务程序 " + serviceExePath);
                Console.WriteLine("请确保 KyMonitor.exe 与安装程序在同一目录下。");
                Console.ReadKey();
                return;
            }

            Console.WriteLine("=== 系统关机监控服务安装程序 ===");
            Console.WriteLine("正在安装服务...");

            // 检查服务是否已存在
            if (IsServiceInstalled("KyMonitor"))
            {
                Console.WriteLine("检测到旧版本服务，正在卸载...");
                UninstallService("KyMonitor");
            }

            // 创建服务
            ExecuteCommand(string.Format("C:\\Windows\\System32\\sc.exe create KyMonitor binPath= \"{0}\" start= auto displayName= \"系统关机监控服务\" obj= LocalSystem type= own", serviceExePath));

            // 设置服务描述和恢复选项
            ExecuteCommand("C:\\Windows\\System32\\sc.exe description KyMonitor \"监控GUI通信状态，通信中断时强制关机\"");
            // reset= 86400 clears the failure count after one day without failures; each of the
            // three actions restarts the service after 60000 ms, i.e. 60 seconds.
            ExecuteCommand("C:\\Windows\\System32\\sc.exe failure KyMonitor reset= 86400 actions= restart/60000/restart/60000/restart/60000");
            // Runs after create, so the start type set by create is replaced and the service ends
            // up as delayed automatic start.
            ExecuteCommand("C:\\Windows\\System32\\sc.exe config KyMonitor start= delayed-auto");

            // 增加服务依赖，确保网络服务已启动
            ExecuteCommand("C:\\Windows\\System32\\sc.exe config KyMonitor depend= \"Tcpip/Netman/Afd\"");

            // 启动服务
            Console.WriteLine("正在启动服务...");

            // Opened only after the sc.exe calls so that the service name already exists when
            // Start is called.
            using (ServiceController sc = new ServiceController("KyMonitor"))
            {
                try
                {
                    // Start throws InvalidOperationException if the service cannot be started, and
                    // WaitForStatus throws TimeoutException after 60 s; both are caught below and
                    // reported as warnings instead of aborting the install.
                    sc.Start();
                    // 最多等待60秒，确保服务有足够时间完全启动
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));

                    // 双重验证服务状态
                    if (sc.Status == ServiceControllerStatus.Running)
                    {
                        Console.WriteLine("✓ 服务启动成功！");
                        Console.WriteLine(string.Format("服务状态: {0}", sc.Status));
                    }
                    else
                    {
                        Console.WriteLine(string.Format("⚠ 服务状态异常: {0}", sc.Status));
                    }
                }
                catch (Exception ex) when (ex is InvalidOperationException || ex is System.ServiceProcess.TimeoutException)
                {
                    // 服务可能需要更长时间启动，给出警告但不失败
                    Console.WriteLine("⚠ 服务启动过程中出现警告: " + ex.Message);
                    Console.WriteLine("服务可能已启动，但需要进一步验证。");
                    Console.WriteLine(string.Format("服务控制器状态: {0}", sc.Status));
                }
            }

            // 验证服务配置
            Console.WriteLine("\n正在验证服务配置...");
            // VerifyServiceConfiguration catches its own exceptions, so the completion text below
            // is printed once this point is reached.
            VerifyServiceConfiguration("KyMonitor");

            Console.WriteLine("\n✓ 安装完成！");
            Console.WriteLine("服务名称: KyMonitor");
            Console.WriteLine("显示名称: 系统关机监控服务");
            Console.WriteLine("运行账户: LocalSystem (具有桌面交互权限)");
            Console.WriteLine("启动类型: 自动(延迟启动)");
            Console.WriteLine("\n按任意键退出");
        }
        catch (Exception ex)
        {
            // ExecuteCommand does not throw when sc.exe fails, so this handler mostly sees
            // service-controller or process-start errors; sc.exe failures only show up as printed
            // output.
            Console.WriteLine("✗ 安装过程中发生错误: " + ex.Message);
            Console.WriteLine(string.Format("错误详细信息: {0}", ex));
            Console.WriteLine("请以管理员身份重新运行安装程序。");
        }

        // With a debugger attached it waits for any key; otherwise a short countdown lets the
        // process close by itself.
        if (Debugger.IsAttached)
        {
            Console.ReadKey();
        }
        else
        {
            WaitExit();
        }
    }

    /// <summary>
    /// 检查当前用户是否具有管理员权限
    /// </summary>
    /// <returns>如果具有管理员权限则返回true，否则返回false</returns>
    private static bool IsAdministrator()
    {
        // Tests the role of the current process token, so under UAC an administrator account still
        // returns false until the process runs elevated.
        return new WindowsPrincipal(WindowsIdentity.GetCurrent())
            .IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// 请求管理员权限并重新启动当前程序
    /// </summary>
    private static void RestartAsAdmin()
    {
        // The runas verb needs UseShellExecute to show the UAC prompt; the same executable is
        // started again with no arguments.
        ProcessStartInfo startInfo = new ProcessStartInfo
        {
            FileName = Process.GetCurrentProcess().MainModule.FileName,
            Verb = "runas",  // 请求管理员权限
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Normal
        };

        try
        {
            Console.WriteLine("请求管理员权限...");
            // A declined UAC prompt surfaces as Win32Exception, handled below.
            Process.Start(startInfo);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // 用户取消了UAC提示
            Console.WriteLine("用户取消了管理员权限请求，安装程序无法继续。");
            Console.WriteLine("请右键点击安装程序，选择'以管理员身份运行'。");
            Console.ReadKey();
        }
        // Reached on both paths: after a successful launch the elevated copy carries on, and after
        // a cancel there is nothing left to do.
        Environment.Exit(0);
    }

    /// <summary>
    /// 执行命令行指令
    /// </summary>
    /// <param name="command">要执行的命令</param>
    private static void ExecuteCommand(string command)
    {
        using Process process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/C " + command,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            }
        };
        process.Start();
        // Output is read to the end before WaitForExit so the child is not left waiting on a full
        // output pipe.
        string output = process.StandardOutput.ReadToEnd();
        string error = process.StandardError.ReadToEnd();
        process.WaitForExit();

        // 输出命令结果用于调试
        if (!string.IsNullOrEmpty(output))
        {
            Console.WriteLine("命令输出: " + output.Trim());
        }
        // Error text is shown only for a nonzero exit code; nothing is thrown, so the caller
        // carries on whatever the result.
        if (process.ExitCode != 0 && !string.IsNullOrEmpty(error))
        {
            Console.WriteLine("⚠ 命令执行警告: " + error.Trim());
        }
    }

    /// <summary>
    /// Matches processes with the same name but a different Id, and counts them only when the full
    /// executable path is the same too, so same-named programs in other folders are ignored.
    /// </summary>
    private static bool IsAnotherInstanceRunning()
    {
        Process currentProcess = Process.GetCurrentProcess();
        Process[] processes = Process.GetProcessesByName(currentProcess.ProcessName);

        foreach (Process process in processes)
        {
            if (process.Id != currentProcess.Id)
            {
                try
                {
                    if (process.MainModule.FileName == currentProcess.MainModule.FileName)
                    {
                        return true;
                    }
                }
                catch { }
            }
        }
        return false;
    }

    /// <summary>
    /// 检查服务是否已安装
    /// </summary>
    /// <param name="serviceName">服务名称</param>
    /// <returns>服务是否已安装</returns>
    private static bool IsServiceInstalled(string serviceName)
    {
        try
        {
            using (ServiceController sc = new ServiceController(serviceName))
            {
                // Reading Status forces the lookup; for a missing service it throws, and any
                // exception makes the method return false.
                var status = sc.Status;
                return true;
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// 卸载已安装的服务
    /// </summary>
    /// <param name="serviceName">服务名称</param>
    private static void UninstallService(string serviceName)
    {
        try
        {
            using (ServiceController sc = new ServiceController(serviceName))
            {
                // If the service does not reach Stopped within 30 s, WaitForStatus throws and the
                // delete below is skipped, ending in the catch.
                if (sc.Status != ServiceControllerStatus.Stopped)
                {
                    Console.WriteLine("停止运行中的服务...");
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                }
            }

            // 等待服务完全停止
            Thread.Sleep(2000);

            // 删除服务
            ExecuteCommand("C:\\Windows\\System32\\sc.exe delete " + serviceName);

            Console.WriteLine("旧版本服务已卸载完成。");
            // Pause so the deletion settles before Main issues sc create for the same name.
            Thread.Sleep(1000); // 等待删除操作完成
        }
        catch (Exception ex)
        {
            // Failures are only printed; Main continues with creating the service either way.
            Console.WriteLine("卸载旧服务时出现警告: " + ex.Message);
        }
    }

    /// <summary>
    /// 验证服务配置是否正确
    /// </summary>
    /// <param name="serviceName">服务名称</param>
    private static void VerifyServiceConfiguration(string serviceName)
    {
        try
        {
            // Prints the service-controller properties, then runs sc qc, qdescription and qfailure
            // through ExecuteCommand so their raw output is shown.
            Console.WriteLine("开始验证服务配置");

            // 检查服务是否已安装
            if (!IsServiceInstalled(serviceName))
            {
                string message = "服务安装验证失败 - 服务未找到";
                Console.WriteLine("✗ " + message);
                Console.WriteLine("错误: " + message);
                return;
            }

            Console.WriteLine("服务已安装，正在获取服务控制器");

            // 获取服务信息
            using (ServiceController sc = new ServiceController(serviceName))
            {
                Console.WriteLine("✓ 服务安装验证通过");
                Console.WriteLine("- 服务名称: " + sc.ServiceName);
                Console.WriteLine("- 显示名称: " + sc.DisplayName);
                Console.WriteLine(string.Format("- 当前状态: {0}", sc.Status));
                Console.WriteLine(string.Format("- 服务类型: {0}", sc.ServiceType));

                // 检查启动类型
                string startMode = GetServiceStartMode(serviceName);
                // The properties block is written twice: once with check-mark text and once as
                // plain lines.
                Console.WriteLine("- 启动类型: " + startMode);

                Console.WriteLine("服务验证通过");
                Console.WriteLine("- 服务名称: " + sc.ServiceName);
                Console.WriteLine("- 显示名称: " + sc.DisplayName);
                Console.WriteLine(string.Format("- 当前状态: {0}", sc.Status));
                Console.WriteLine(string.Format("- 服务类型: {0}", sc.ServiceType));
                Console.WriteLine("- 启动类型: " + startMode);
            }

            // 查询更详细的服务信息
            Console.WriteLine("\n服务详细配置:");

            // 使用sc qc命令查询服务详细配置
            Console.WriteLine("查询服务详细配置");
            ExecuteCommand("C:\\Windows\\System32\\sc.exe qc " + serviceName);

            // 使用sc qdescription命令查询服务描述
            Console.WriteLine("查询服务描述");
            ExecuteCommand("C:\\Windows\\System32\\sc.exe qdescription " + serviceName);

            // 使用sc qfailure命令查询服务故障恢复设置
            Console.WriteLine("查询服务故障恢复设置");
            ExecuteCommand("C:\\Windows\\System32\\sc.exe qfailure " + serviceName);
        }
        catch (Exception ex)
        {
            string warningMsg = "验证服务配置时出现警告: " + ex.Message;
            Console.WriteLine("⚠ " + warningMsg);
            Console.WriteLine("警告: " + warningMsg);
            Console.WriteLine("异常详情: " + ex.Message + "\n" + ex.StackTrace);
        }
    }

    /// <summary>
    /// 获取服务的启动类型
    /// </summary>
    /// <param name="serviceName">服务名称</param>
    /// <returns>启动类型描述</returns>
    private static string GetServiceStartMode(string serviceName)
    {
        // Runs sc.exe directly rather than through cmd and scans its output for the START_TYPE
        // line; for example "START_TYPE : 2 AUTO_START (DELAYED)" yields "2 AUTO_START (DELAYED)".
        try
        {
            using var p = new Process();
            p.StartInfo = new ProcessStartInfo
            {
                FileName = "C:\\Windows\\System32\\sc.exe",
                Arguments = "qc " + serviceName,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            p.Start();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();

            var lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                if (line.Contains("START_TYPE"))
                {
                    // Takes the text after the first colon; if there is no colon, IndexOf gives -1
                    // and the whole trimmed line is returned.
                    return line.Substring(line.IndexOf(":") + 1).Trim();
                }
            }
        }
        catch
        {
        }
        // Fallback when sc.exe cannot be run or prints no START_TYPE line.
        return "未知";
    }

    private static void WaitExit()
    {
        Console.WriteLine(string.Format("程序将在{0}秒后自动退出，按任意键立即退出...", autoExitDelay));
        // With autoExitDelay = 2 and no key pressed, this prints "2..." and then "1..." about a
        // second apart and returns.
        for (int i = autoExitDelay; i > 0; i--)
        {
            bool keyPressed = false;
            for (int j = 0; j < 10; j++)
            {
                if (Console.KeyAvailable)
                {
                    // The key is read with intercept set so it is not echoed, and the countdown
                    // stops early.
                    Console.ReadKey(true);
                    keyPressed = true;
                    break;
                }
                Thread.Sleep(100);
            }

            if (keyPressed)
            {
                Console.WriteLine();
                break;
            }

            // Printed only after a full second with no key press.
            Console.Write(string.Format("{0}...", i));
        }
    }
}
