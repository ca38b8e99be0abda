/*
 * Runs an action once, a fixed number of seconds after the most recent call to Reset, on the
 * parent form's UI thread. Each Reset discards any pending countdown and starts a new WinForms
 * timer, and the tick handler stops that timer before doing anything else. For a 3-second delay
 * with Reset called at 0 s and 2 s, the action runs only at 5 s.
 */
using System;
using System.Windows.Forms;
using Zalrovo.Workdata;
using LibZalrovo;

namespace Zalrovo.LibSys;

public class DelayRunTask
{
    private Timer _timer;
    private readonly int _delaySeconds;
    private readonly Action _action;
    private readonly object _lockObj = new object();
    private readonly Form _parentForm; 

    public DelayRunTask(Form parentForm, int delaySeconds, Action action)
    {
        _parentForm = parentForm ?? throw new ArgumentNullException(nameof(parentForm));
        if (delaySeconds <= 0)
            throw new ArgumentOutOfRangeException(nameof(delaySeconds), ML.GetText("Drt_DelaySecondsMustGreaterThanZero", "延迟秒数必须大于0"));
        _action = action ?? throw new ArgumentNullException(nameof(action)); 
        _delaySeconds = delaySeconds;
    }

    public void Reset()
    {
        // Stopping first means repeated Reset calls restart the countdown rather than stacking up
        // several pending runs.
        Stop();
        lock (_lockObj)
        {
            _timer = new Timer();                                    //启动定时器 
            // The timer interval is in milliseconds, so a delay of 2 seconds becomes 2000.
            _timer.Interval = _delaySeconds * 1000;
            _timer.Tick += Timer_Tick;
            _timer.Start();
        }
    }

    public void Stop()
    {
        lock (_lockObj)
        {
            if (_timer == null) return;
            _timer.Stop();
            _timer.Tick -= Timer_Tick;
            _timer.Dispose();
            _timer = null;
        }
    }

    private void Timer_Tick(object sender, EventArgs e)
    {
        // Stopping at the first tick makes the action one-shot; it runs again only after another
        // Reset.
        Stop();
        // 检查 parentForm 是否已释放或不可用
        if (_parentForm == null || _parentForm.IsDisposed || !_parentForm.Visible) return;
        
        // Invoke runs the action on the form's thread and blocks until it finishes.
        if (_parentForm.InvokeRequired)
            _parentForm.Invoke(_action);
        else
            _action?.Invoke();
    }
}
