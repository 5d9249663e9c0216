/*
 * Watches the default audio device on a background thread: every interval it reads the device
 * name, and when the name differs from the last one seen it stops the current engine and restarts
 * audio on the new device. A failing poll is reported and the watch goes on.
 */
using System;
using System.Threading;

namespace RenlaLio.Utils;

public sealed class AudioDeviceMonitor
{
    private readonly Func<string> _readDevice;
    private readonly Action _stop;
    private readonly Action<string> _restart;
    private readonly Action<Exception> _onError;
    private readonly int _intervalMs;
    private readonly ManualResetEventSlim _stopRequested = new(false);
    private readonly ManualResetEventSlim _stopped = new(true);
    private string _lastDevice;

    public AudioDeviceMonitor(Func<string> readDevice, Action stop, Action<string> restart, Action<Exception> onError, int intervalMs)
    {
        _readDevice = readDevice;
        _stop = stop;
        _restart = restart;
        _onError = onError;
        _intervalMs = intervalMs;
    }

    public void Start()
    {
        _lastDevice = _readDevice();
        _stopRequested.Reset();
        _stopped.Reset();
        new Thread(Watch) { IsBackground = true, Name = "AudioDeviceMonitor" }.Start();
    }

    public void RequestStop() => _stopRequested.Set();

    public bool WaitForStop(TimeSpan timeout) => _stopped.Wait(timeout);

    private void Watch()
    {
        try
        {
            while (!_stopRequested.Wait(_intervalMs))
            {
                try
                {
                    string device = _readDevice();
                    if (device == _lastDevice) continue;
                    _lastDevice = device;
                    _stop();
                    _restart(device);
                }
                catch (Exception e)
                {
                    _onError(e);
                }
            }
        }
        finally
        {
            _stopped.Set();
        }
    }
}
