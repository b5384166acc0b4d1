/*
 * Driver lifecycle contract: initialize, activate or deactivate, pause or resume, per-loop
 * updates, a readiness check and disposal.
 */
using Rewired;
using System;

internal interface IDeviceDriver : IDisposable
{
    void Update(UpdateLoopType p0);
    void Initialize();
    void Activate();
    void Deactivate();
    bool IsReady();
    void SetRepeat(int p0, float p1, bool p2);
    void Pause();
    void Resume();
}
