/*
 * Contract for an input source: start and stop, per-loop updates, polling, pending-input checks,
 * report sending, rumble and disposal.
 */
using Rewired;
using System;

internal interface IAxisSource : IDisposable
{
    ControllerSource Handle { get; }
    bool IsEnabled { get; }
    int SourceCount { get; }

    void ProcessUpdate(UpdateLoopType p0);
    void Start();
    void Stop();
    void Poll();
    bool HasPendingInput();
    bool TrySendReport(ControllerDeviceInfo p0);
    void SetRumble(int p0, float p1, bool p2);
    void Refresh();
}
