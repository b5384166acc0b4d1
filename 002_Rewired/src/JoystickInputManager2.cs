/*
 * Runs a Linux joystick input source for the input system, keeping a list of JoystickHandle
 * wrappers and giving each a stable inputManagerId and rewiredId. With the pull model on,
 * Initialize takes the first scan, and each Update pumps the source, handles queued connection
 * changes, rescans when device change notices have set a flag, and polls every handle. A rescan
 * builds fresh handles, carries IDs over from the previous list or from the JoystickIdentityMap
 * history, hands out new IDs for the rest, and raises controller info, disconnect and connect
 * events before disposing the old handles. UpdateControllerData then copies each handle's polled
 * state into the caller's data updater by inputManagerId.
 */
using System;
using System.Collections.Generic;

using Rewired;
using Rewired.Interfaces;
using Rewired.Data;

internal partial class JoystickInputManager2 : PlatformInputManager
{
    private IInputSource _inputSource;
    private List<JoystickHandle> joysticks;
    /// <summary>
    /// Number of handles from the latest scan; the polling and data lookup loops stop here rather
    /// than at the list's count.
    /// </summary>
    private int deviceCount_Internal;
    private JoystickIdentityMap joystickFinder;
    /// <summary>
    /// Set by device change notices and cleared by PostRescanJoysticksPhase, so any number of
    /// notices between two Updates costs one rescan.
    /// </summary>
    private bool rescanContollers;
    private Action<int, ControllerDataUpdater> _updateInputDataDelegate;
    private PlatformInputManager _primaryPlatformInputManager;

    /// <summary>
    /// Filled by ReadyChanged handlers and drained only in Update, which keeps connection events in
    /// the update order.
    /// </summary>
    private readonly Queue<JoystickConnectionChange> joystickConnectedQueue = new Queue<JoystickConnectionChange>();
    private readonly bool initializePullModel;
    private readonly bool updateDevicesPullModel;

    private readonly bool useDebugInterface;

    private readonly Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getDefaultMapDelegate;
    private readonly Func<int> getFirstFreeRewiredIdDelegate;

    #region Constructors

    public JoystickInputManager2(ConfigVars configVars, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getDefaultMapDelegate, Func<int> getFirstFreeRewiredIdDelegate, bool initializePullModel, bool updateDevicesPullModel, bool useDebugInterface, bool debugLog)
    {
        try
        {
            this.getDefaultMapDelegate = getDefaultMapDelegate;
            this.getFirstFreeRewiredIdDelegate = getFirstFreeRewiredIdDelegate;
            this.initializePullModel = initializePullModel;
            this.updateDevicesPullModel = updateDevicesPullModel;
            this.useDebugInterface = useDebugInterface;

            this._primaryPlatformInputManager = this;

            this._inputSource = new JoystickSource(configVars, initializePullModel, updateDevicesPullModel, useDebugInterface, debugLog);
            this._updateInputDataDelegate = UpdateControllerData;
            this._inputSource.DeviceChangedEvent += OnDeviceChangedEvent;
        }
        catch (Exception)
        {
            OnDestroy();
            throw;
        }
    }

    #endregion

    #region PlatformInputManager Properties

    [CustomObfuscation(rename = false)]
    public override int deviceCount
    {
        get { return this.deviceCount_Internal; }
    }

    [CustomObfuscation(rename = false)]
    public override PlatformInputManager primaryInputManager
    {
        get
        {
            return _primaryPlatformInputManager;
        }
    }

    [CustomObfuscation(rename = false)]
    public override IInputSource inputSource
    {
        get
        {
            return this._inputSource;
        }
    }

    [CustomObfuscation(rename = false)]
    public override InputSource inputSourceType
    {
        get { return InputSource.Joystick_Linux; }
    }

    #endregion

    #region PlatformInputManager Methods

    [CustomObfuscation(rename = false)]
    public override void Initialize()
    {
        // Without the pull model no identity map is created and no scan is taken, and Update only
        // pumps the input source.
        if (this.initializePullModel)
        {
            joystickFinder = new JoystickIdentityMap();
            RefreshJoysticks();
        }
    }

    [CustomObfuscation(rename = false)]
    public override void Update(UpdateLoopType updateLoop)
    {
        if (this._inputSource != null)
        {
            this._inputSource.Update();
        }

        if (this.initializePullModel)
        {
            // Process queued connection changes
            while (this.joystickConnectedQueue.Count > 0)
            {
                JoystickConnectionChange change = this.joystickConnectedQueue.Dequeue();

                if (change.isAdd)
                {
                    // An add is ignored for a handle that a later scan has already dropped; a
                    // removal is forced so it fires whatever the handle's state.
                    if (this.joysticks.Contains(change.joystick))
                    {
                        HandleConnectionChange(change.joystick, true, false); // joystick must still exist in the joysticks list for it to be connected
                    }
                }
                else
                {
                    HandleConnectionChange(change.joystick, false, true);
                }
            }

            // The rescan runs before UpdateDevices and polling, so new handles are read in the
            // same frame.
            if (rescanContollers)
            {
                PostRescanJoysticksPhase();
            }

            if (this._inputSource != null)
            {
                this._inputSource.UpdateDevices(updateLoop);
            }

            // Poll input data
            PollJoysticks();

            if (this._inputSource != null)
            {
                this._inputSource.UpdateFinished();
            }
        }
    }

    [CustomObfuscation(rename = false)]
    public override void OnDestroy()
    {
        // Clean up all joysticks
        if (this.joysticks != null)
        {
            for (int i = 0, count = joysticks.Count; i < count; i++)
            {
                if (this.joysticks[i] == null) continue;

                IButtonSource source = this.joysticks[i].rawJoystick;
                if (source != null) source.Poll();

                this.joysticks[i].Dispose();
            }
        }

        if (this._inputSource != null)
        {
            ((IDisposable)this._inputSource).Dispose();
        }
    }

    [CustomObfuscation(rename = false)]
    public override Action<int, ControllerDataUpdater> GetInputDataUpdateDelegate()
    {
        return _updateInputDataDelegate;
    }

    [CustomObfuscation(rename = false)]
    public override void UpdateControllerData(int inputManagerId, ControllerDataUpdater data)
    {
        // Finds the handle by linear search over the scanned devices; an unknown inputManagerId
        // leaves the data unchanged.
        if (!this.initializePullModel) return;

        for (int i = 0; i < deviceCount_Internal; i++)
        {
            if (this.joysticks[i].inputManagerId == inputManagerId)
            {
                this.joysticks[i].FillData(data);
                return;
            }
        }
    }

    [CustomObfuscation(rename = false)]
    public override void SystemDeviceConnected()
    {
        if (this.initializePullModel) this.rescanContollers = true;

        // Fire event
        if (_SystemDeviceConnectedEvent != null)
        {
            _SystemDeviceConnectedEvent();
        }
    }

    [CustomObfuscation(rename = false)]
    public override void SystemDeviceDisconnected()
    {
        if (this.initializePullModel) this.rescanContollers = true;

        // Fire event
        if (_SystemDeviceDisconnectedEvent != null)
        {
            _SystemDeviceDisconnectedEvent();
        }
    }

    [CustomObfuscation(rename = false)]
    public override void SetUnityJoystickId(int joystickId, int unityJoystickId)
    {
        // Unity joystick ids are not used by this input manager.
    }

    [CustomObfuscation(rename = false)]
    public override IUnifiedMouseSource GetUnifiedMouseSource()
    {
        // This InputManager does not support mouse, so return null
        return null;
    }

    [CustomObfuscation(rename = false)]
    public override IUnifiedKeyboardSource GetUnifiedKeyboardSource()
    {
        // This InputManager does not support keyboard, so return null
        return null;
    }

    #endregion

    #region Private

    private void RefreshJoysticks()
    {
        OnGetJoysticks(PullJoysticks());
    }

    /// <summary>
    /// Builds a new handle for every non-null source instead of reusing old ones; the old list is
    /// kept until IDs and events are settled and is disposed at the end.
    /// </summary>
    private void OnGetJoysticks(IList<IButtonSource> foundJoysticks)
    {
        int newDeviceCount = 0;
        List<JoystickHandle> oldJoysticks = this.joysticks;
        int oldDeviceCount = this.deviceCount_Internal;

        this.joysticks = new List<JoystickHandle>();

        for (int i = 0, count = foundJoysticks.Count; i < count; i++)
        {
            if (foundJoysticks[i] == null) continue;

            IButtonSource source = foundJoysticks[i];

            JoystickHandle joystick = new JoystickHandle(source, this.getDefaultMapDelegate);
            joystick.instanceGuid_value = source.InstanceGuid;
            joystick.persistentGuid_value = source.PersistentGuid;
            joystick.instanceName = source.Name;
            joystick.productName = source.Name;
            joystick.systemDeviceName = source.SystemName;
            joystick.pidVid = source.PidVid;
            joystick.productId = source.ProductId;
            joystick.hardwareSlot = source.Slot;
            joystick.deviceKind = source.Handle;
            joystick.sortOrder = source.SortOrder;
            joystick.hardwareAxisCount = source.AxisCount;
            joystick.hardwareButtonCount = source.ButtonCount;
            joystick.hardwareHatCount = source.HatCount;
            joystick.isBluetooth = source.IsBluetooth;
            joystick.supportsVibration = source.IsEnabled;
            joystick.vibrationMotorCount = source.SourceCount;
            // The lambda captures this iteration's handle, so each handle queues changes only for
            // itself.
            joystick.ReadyChanged += (isReady) => QueueJoystickConnectionChange(joystick, isReady);

            // The source is stopped before InitializeHardware takes the first reading.
            source.Stop();
            joystick.InitializeHardware();

            joysticks.Add(joystick);
            newDeviceCount++;
        }

        this.deviceCount_Internal = newDeviceCount;

        // After this call the list is sorted by inputManagerId and every handle has IDs.
        OnAssignRewiredIds(oldDeviceCount, newDeviceCount, oldJoysticks, joysticks);

        // Send updated controller info events
        for (int i = 0; i < newDeviceCount; i++)
        {
            if (_UpdateControllerInfoEvent != null)
                _UpdateControllerInfoEvent(new UpdateControllerInfoEventArgs((IInputManagerJoystickPublic)joysticks[i]));
        }

        // Fire disconnection/connection events
        SendConnectionEvents(oldJoysticks, joysticks, false);
        SendConnectionEvents(joysticks, oldJoysticks, true);

        // Dispose old joysticks
        if (oldJoysticks != null)
        {
            for (int i = 0; i < oldJoysticks.Count; i++)
            {
                if (oldJoysticks[i] != null) oldJoysticks[i].Dispose();
            }
        }
    }

    private void PollJoysticks()
    {
        for (int i = 0; i < deviceCount_Internal; i++)
        {
            JoystickHandle joystick = joysticks[i];
            if (joystick == null) continue;

            joystick.Update();
        }
    }

    /// <summary>
    /// Any exception from the query counts as not open.
    /// </summary>
    private bool IsOpen(IAxisSource joystick)
    {
        try
        {
            return joystick.HasPendingInput();
        }
        catch
        {
            return false;
        }
    }

    private IList<IButtonSource> PullJoysticks()
    {
        return this._inputSource.GetJoysticks<IButtonSource>();
    }

    /// <summary>
    /// Handles are first sorted by sort order, so matching visits them in that order. IDs then come
    /// from, in order: an exact match among the old handles, an approximate one, an exact record in
    /// the identity map, an approximate record, and finally the lowest free inputManagerId with a
    /// new rewiredId. The list ends sorted by inputManagerId.
    /// </summary>
    private void OnAssignRewiredIds(int oldDeviceCount, int newDeviceCount, List<JoystickHandle> oldItems, List<JoystickHandle> items)
    {
        if (newDeviceCount > 0)
        {
            items.Sort(JoystickHandle.CompareBySortOrder);
        }

        // Assign IDs where a match is found among the previous joysticks
        if (oldDeviceCount > 0 && newDeviceCount > 0)
        {
            FindMatches(newDeviceCount, items, oldDeviceCount, oldItems, JoystickIdentityMap.MatchMode.Exact); // First look for exact matches
            FindMatches(newDeviceCount, items, oldDeviceCount, oldItems, JoystickIdentityMap.MatchMode.Approximate); // Next, look for approximate matches
        }

        // Reuse IDs of previously seen joysticks for unmatched items
        AssignUnusedIdsToUnmatchedNew(newDeviceCount, items, JoystickIdentityMap.MatchMode.Exact);
        AssignUnusedIdsToUnmatchedNew(newDeviceCount, items, JoystickIdentityMap.MatchMode.Approximate);

        // Assign IDs to new items that don't have them
        for (int i = 0; i < newDeviceCount; i++)
        {
            JoystickHandle j = items[i];
            if (j == null) continue;
            if (j.inputManagerId >= 0) continue; // already assigned an ID
            j.inputManagerId = GetFreeJoystickInputManagerId(items);
            j.rewiredId = this.getFirstFreeRewiredIdDelegate();
            joystickFinder.Register(j);
        }

        items.Sort(JoystickHandle.CompareByInputManagerId);
    }

    /// <summary>
    /// Sets inputManagerId to -1 on every other handle that holds the given one, so only the handle
    /// at index keeps it.
    /// </summary>
    private void FlagSDLIndexFromOtherRewired(List<JoystickHandle> items, int index, int inputManagerId)
    {
        for (int i = 0, count = items.Count; i < count; i++)
        {
            if (i == index) continue;
            if (items[i] == null) continue;
            if (items[i].inputManagerId != inputManagerId) continue; // not a match
            items[i].inputManagerId = -1; // flag this item for re-assignment
        }
    }

    /// <summary>
    /// True when no handle holds the given inputManagerId; index is compared with inputManagerId
    /// values, not list positions.
    /// </summary>
    private bool NoSDLDeviceIDsUseThis(List<JoystickHandle> items, int index)
    {
        for (int i = 0, count = items.Count; i < count; i++)
        {
            if (items[i] == null) continue;
            if (items[i].inputManagerId == index) return false;
        }
        return true;
    }

    /// <summary>
    /// Returns the smallest non-negative ID no handle holds: with IDs 0 and 2 in use it returns 1.
    /// The loop always ends because the list is finite.
    /// </summary>
    private int GetFreeJoystickInputManagerId(List<JoystickHandle> items)
    {
        for (int i = 0; ; i++)
        {
            bool found = false;
            for (int j = 0, count = items.Count; j < count; j++)
            {
                if (items[j] == null) continue;
                if (items[j].inputManagerId == i)
                {
                    found = true;
                    break;
                }
            }
            if (found) continue;
            return i; // didn't find a device with the requested index
        }
    }

    private bool JoystickIndexExists(List<JoystickHandle> items, int rewiredId)
    {
        if (items == null) return false;
        for (int i = 0; i < items.Count; i++)
        {
            if (items[i].rewiredId == rewiredId) return true;
        }
        return false;
    }

    private void FindMatches(int count, List<JoystickHandle> newList_joystickWrappers, int oldCount, List<JoystickHandle> oldList_joystickWrappers, JoystickIdentityMap.MatchMode matchMode)
    {
        // CompareWith scores 2 for exact and 1 for approximate, and the test is "at least", so the
        // approximate pass also accepts exact matches left over from the first pass.
        int assignMatchMode = matchMode == JoystickIdentityMap.MatchMode.Exact ? 2 : 1; // match score required in order to link old and new
        for (int i = 0; i < count; i++)
        {
            JoystickHandle j = newList_joystickWrappers[i];
            if (j == null) continue;
            if (j.inputManagerId >= 0) continue; // already assigned an ID
            for (int k = 0; k < oldCount; k++)
            {
                JoystickHandle j2 = oldList_joystickWrappers[k];
                if (j2 == null) continue;
                // An old handle whose rewiredId a new handle already holds is skipped, so one old
                // ID is never given to two new handles.
                if (JoystickIndexExists(newList_joystickWrappers, j2.rewiredId)) continue; // this ID is already in use
                if (j.CompareWith(j2) >= assignMatchMode)
                {
                    // The inner loop stops at the first match, so a later old entry that also
                    // matches cannot overwrite the IDs copied here.
                    j.CopyStateFrom(j2); // Give the new joystick the IDs and state of the old one
                    joystickFinder.Register(j);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Handles still without IDs take them from the first identity record that has a usable
    /// inputManagerId and a rewiredId no current handle holds. When the record's inputManagerId is
    /// already taken, a free one is picked and written back into the record.
    /// </summary>
    private void AssignUnusedIdsToUnmatchedNew(int count, List<JoystickHandle> items, JoystickIdentityMap.MatchMode matchMode)
    {
        for (int ii = 0; ii < count; ii++)
        {
            JoystickHandle j = items[ii];
            if (j == null) continue;
            if (j.inputManagerId >= 0) continue; // already has an ID

            JoystickIdentityMap.IdentityRecord match = null;
            foreach (JoystickIdentityMap.IdentityRecord m in joystickFinder.FindMatches(j, matchMode))
            {
                if (JoystickIndexExists(items, m.rewiredId)) continue; // Already in use
                if (m.inputManagerId < 0) continue;
                match = m;
                break;
            }
            if (match == null) continue;

            int inputManagerId = match.inputManagerId;
            if (!NoSDLDeviceIDsUseThis(items, inputManagerId)) // Is this index already in use?
            {
                inputManagerId = GetFreeJoystickInputManagerId(items); // get a free index
                match.inputManagerId = inputManagerId;
            }

            j.inputManagerId = inputManagerId;
            j.rewiredId = match.rewiredId;
            joystickFinder.Register(j);
        }
    }

    /// <summary>
    /// A rescan with the same set of devices changes nothing; the flag is cleared either way.
    /// </summary>
    private void PostRescanJoysticksPhase()
    {
        IList<IButtonSource> foundJoysticks = PullJoysticks();
        if (HaveJoysticksChanged(foundJoysticks))
        {
            OnGetJoysticks(foundJoysticks);
        }
        rescanContollers = false;
    }

    /// <summary>
    /// Compares by instance GUID in both directions, so only an added or removed device counts and
    /// a change of order alone does not.
    /// </summary>
    private bool HaveJoysticksChanged(IList<IButtonSource> foundJoysticks)
    {
        for (int i = 0, count = foundJoysticks.Count; i < count; i++)
        {
            if (foundJoysticks[i] != null && !ContainsJoystick(foundJoysticks[i].InstanceGuid)) return true;
        }
        for (int i = 0, count = joysticks.Count; i < count; i++)
        {
            if (joysticks[i] != null && !ContainsSource(foundJoysticks, joysticks[i].instanceGuid_value)) return true;
        }
        return false;
    }

    private bool ContainsJoystick(Guid instanceGuid)
    {
        for (int i = 0, count = joysticks.Count; i < count; i++)
        {
            if (joysticks[i] != null && joysticks[i].instanceGuid_value == instanceGuid) return true;
        }
        return false;
    }

    private bool ContainsSource(IList<IButtonSource> sources, Guid instanceGuid)
    {
        for (int i = 0, count = sources.Count; i < count; i++)
        {
            if (sources[i] != null && sources[i].InstanceGuid == instanceGuid) return true;
        }
        return false;
    }

    /// <summary>
    /// Reports each handle in list whose instance GUID is absent from otherList; a null otherList
    /// means every handle is reported.
    /// </summary>
    private void SendConnectionEvents(List<JoystickHandle> list, List<JoystickHandle> otherList, bool connected)
    {
        if (list == null) return;

        int count = list != null ? list.Count : 0;
        int otherCount = otherList != null ? otherList.Count : 0;
        for (int i = 0; i < count; i++)
        {
            JoystickHandle joystick = list[i];
            if (joystick == null) continue;
            bool found = false;
            if (otherList != null)
            {
                for (int j = 0; j < otherCount; j++)
                {
                    JoystickHandle j2 = otherList[j];
                    if (j2 == null) continue;
                    if (joystick.instanceGuid_value == j2.instanceGuid_value)
                    {
                        found = true;
                        break;
                    }
                }
            }
            if (found) continue;
            // Not present in the other list
            HandleConnectionChange(list[i], connected, false);
        }
    }

    /// <summary>
    /// Unless forced, nothing is sent while IsReady is true. Connection events go out only when a
    /// connected listener exists, and disconnections only when a disconnected listener exists.
    /// </summary>
    private void HandleConnectionChange(JoystickHandle joystick, bool connected, bool force)
    {
        if (!force && joystick.IsReady) return;

        if (connected)
        {
            if (_DeviceConnectedEvent != null)
            {
                _DeviceConnectedEvent(joystick.ToBridgedController());
                return;
            }
        }
        else if (_DeviceDisconnectedEvent != null)
        {
            _DeviceDisconnectedEvent(joystick.ToControllerDisconnectedEventArgs());
        }
    }

    /// <summary>
    /// Every device change goes through SystemDeviceConnected, so the connected event fires for
    /// removals as well.
    /// </summary>
    private void OnDeviceChangedEvent()
    {
        // An input device has been connected or disconnected. Must re-scan devices.
        if (this.initializePullModel) this.rescanContollers = true;
        SystemDeviceConnected();
    }

    /// <summary>
    /// isAdd is the negation of the new IsReady value: when the source finishes initializing,
    /// ReadyChanged passes false, an add is queued, and in the next Update HandleConnectionChange
    /// sees IsReady false and sends the connected event.
    /// </summary>
    private void QueueJoystickConnectionChange(JoystickHandle joystick, bool isReady)
    {
        this.joystickConnectedQueue.Enqueue(new JoystickConnectionChange(joystick, !isReady));
    }

    #endregion
}
