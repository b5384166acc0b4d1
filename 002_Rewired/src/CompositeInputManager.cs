/*
 * Combines several platform input managers behind one PlatformInputManager: a native joystick
 * manager when the Linux primary source is Native, and a Unity Input System manager limited to XR
 * devices when that is supported and enabled. Each child is stored under its input source number;
 * Initialize, Update and OnDestroy fan out to every child. Child connect, disconnect and info
 * events pass through handlers that record joysticks in a JoystickRegistry before raising them
 * again. The registry gives each joystick a slot id, and JoystickWrapper reports that slot id as
 * inputManagerId. UpdateControllerData maps the slot id back to the child's own id and hands the
 * data to the child named by data.source.
 */
using System;

internal class CompositeInputManager : Rewired.PlatformInputManager
{
    /// <summary>
    /// Children keyed by their InputSource cast to int; read by key through GetValue and by
    /// position through the indexer in every fan-out loop.
    /// </summary>
    private Rewired.Utils.Classes.Data.IndexedDictionary<int, Rewired.PlatformInputManager> managerList;
    /// <summary>
    /// Created only in Initialize, so deviceCount and the event handlers depend on Initialize
    /// having run first.
    /// </summary>
    private JoystickRegistry controllerSpecialCases;
    /// <summary>
    /// Bound once to UpdateControllerData at the end of the constructor, so
    /// GetInputDataUpdateDelegate hands back the same delegate instance on each call.
    /// </summary>
    private System.Action<int, Rewired.ControllerDataUpdater> getNativeControllerDataDelegate;
    private Rewired.Platforms.LinuxStandalonePrimaryInputSource primaryInputSource;

    /// <summary>
    /// Stays null when the primary source is not Native, in which case inputSourceType reports
    /// InputSource.None.
    /// </summary>
    private Rewired.PlatformInputManager primaryManager;

    /// <summary>
    /// Stored for the XR manager; the native manager is given the static ReInput callbacks instead.
    /// </summary>
    private System.Func<Rewired.BridgedControllerHWInfo, Rewired.HardwareJoystickMap_InputManager> getHardwareJoystickMapCallback;
    private System.Func<int> getNewJoystickIdCallback;

    public CompositeInputManager(
        Rewired.Data.ConfigVars config,
        System.Func<Rewired.BridgedControllerHWInfo, Rewired.HardwareJoystickMap_InputManager> getHardwareJoystickMapCallback,
        System.Func<int> getNewJoystickIdCallback
    ) {
        this.primaryInputSource = config.linux_primaryInputSource;
        this.getHardwareJoystickMapCallback = getHardwareJoystickMapCallback;
        this.getNewJoystickIdCallback = getNewJoystickIdCallback;
        this.managerList = new Rewired.Utils.Classes.Data.IndexedDictionary<int, Rewired.PlatformInputManager>();
        // Any failure below destroys the children added so far, logs the message and rethrows, so
        // a half-built composite does not keep live managers.
        try
        {
            // Must use whatever the primary input source is as the primary
            if (this.primaryInputSource == Rewired.Platforms.LinuxStandalonePrimaryInputSource.Native) {
                // Add native
                try {
                    // The three feature flags come from the platform variables in config, and the
                    // fourth argument is passed as true.
                    this.primaryManager = new JoystickInputManager2(
                                                    config,
                                                    Rewired.ReInput.GetHardwareJoystickMap_InputManager,
                                                    Rewired.ReInput.GetNewJoystickId,
                                                    true,
                                                    config.GetPlatformVar_useNativeMouse(),
                                                    config.GetPlatformVar_useNativeKeyboard(),
                                                    config.GetPlatformVar_useEnhancedDeviceSupport());
                    // Keyed by its own inputSourceType so UpdateControllerData can find it later
                    // from data.source.
                    this.managerList.Add((int)this.primaryManager.inputSourceType, this.primaryManager);
                } catch (Exception ex) {
                    // Adds context to the inner error; the outer catch then tears down and
                    // rethrows it.
                    throw new Exception("Could not initialize primary input manager.\n" + ex);
                }
            }
            
            // Add other input managers to the lists
            
            // Add Unity XR device manager
            if (Rewired.Utils.UnityTools.supportsUnityInputSystem && config.GetPlatformVar_supportXRControllers()) {
                // InitializeXRInputManager checks further conditions and reports failure by
                // returning false rather than throwing, so a missing XR manager never aborts
                // construction.
                Rewired.PlatformInputManager inputManager;
                this.InitializeXRInputManager(config, out inputManager);
            }
            
            // Register input managers
            int __inputManagerCount = this.managerList.Count;
            // Event subscription happens after every child has been added, so the XR manager is
            // hooked up along with the native one.
            for(int i = 0; i < __inputManagerCount; i++) {
                Rewired.PlatformInputManager inputManager = this.managerList[i];
                inputManager.DeviceConnectedEvent += InputManager_DeviceConnectedEvent;
                inputManager.DeviceDisconnectedEvent += InputManager_DeviceDisconnectedEvent;
                inputManager.UpdateControllerInfoEvent += InputManager_UpdateControllerInfoEvent;
            }
        } catch(Exception ex) {
            // OnDestroy walks managerList in reverse and clears it, releasing whatever was added
            // before the failure.
            OnDestroy();
            Rewired.Logger.LogWarning("Unable to initialize input source!\n" + ex.Message);
            throw;
        }

        // Reached only when construction succeeds; after a failure the constructor has already
        // rethrown.
        getNativeControllerDataDelegate = UpdateControllerData;
    }

    /// <summary>
    /// Counts connected registry entries, not devices reported by the children; joysticks moved to
    /// the disconnected list are excluded.
    /// </summary>
    [Rewired.CustomObfuscation(rename=false)]
    public override int deviceCount { get { return this.controllerSpecialCases.DeviceCount; } }

    [Rewired.CustomObfuscation(rename=false)]
    public override Rewired.PlatformInputManager primaryInputManager { get { return this.primaryManager; } }

    [Rewired.CustomObfuscation(rename=false)]
    public override Rewired.Interfaces.IInputSource inputSource { get { return this.primaryManager.inputSource; } }

    /// <summary>
    /// Reports the primary manager's source, falling back to None when no native manager was
    /// created.
    /// </summary>
    [Rewired.CustomObfuscation(rename=false)]
    public override Rewired.InputSource inputSourceType { get { return this.primaryManager == null ? Rewired.InputSource.None : this.primaryManager.inputSourceType; } }

    [Rewired.CustomObfuscation(rename=false)]
    public override void Initialize()
    {
        // A fresh registry discards every slot assignment, so calling Initialize again restarts
        // slot ids from 0.
        this.controllerSpecialCases = new JoystickRegistry();
        
        // Initialize input managers
        int __inputManagerCount = this.managerList.Count;
        for(int i = 0; i < __inputManagerCount; i++) {
            this.managerList[i].Initialize();
        }
    }

    [Rewired.CustomObfuscation(rename=false)]
    public override void Update(Rewired.UpdateLoopType currentUpdateLoop)
    {
        // Update input managers
        int __inputManagerCount = this.managerList.Count;
        for(int i = 0; i < __inputManagerCount; i++) {
            // Children are updated in list order with the same update loop value.
            this.managerList[i].Update(currentUpdateLoop);
        }
    }

    [Rewired.CustomObfuscation(rename=false)]
    public override void OnDestroy()
    {
        // Destroy input managers in reverse order
        int __inputManagerCount = this.managerList.Count;
        // Teardown runs in the reverse of insertion order; the Clear afterwards makes a repeated
        // call a no-op.
        for(int i = __inputManagerCount - 1; i >= 0 ; i--) {
            this.managerList[i].OnDestroy();
        }
        this.managerList.Clear();
    }

    [Rewired.CustomObfuscation(rename=false)]
    public override System.Action<int, Rewired.ControllerDataUpdater> GetInputDataUpdateDelegate()
    {
        return this.getNativeControllerDataDelegate;
    }
    
    [Rewired.CustomObfuscation(rename=false)]
    public override void UpdateControllerData(int controllerId, Rewired.ControllerDataUpdater data)
    {
        // Example: data.source is UnityXRPlugin and controllerId is slot 1; the registry finds the
        // connected entry with SlotId 1 and that source, returns its InputManagerId, say 7, and 7
        // goes to the child keyed UnityXRPlugin. With no matching entry, -1 is passed on.
        this.managerList.GetValue((int)data.source).UpdateControllerData(
            this.controllerSpecialCases.GetJoystickManagerId(controllerId, data.source, JoystickRegistry.JoystickState.Connected),
            data
        );
    }

    /// <summary>
    /// These system notifications are accepted but neither handled here nor forwarded to the
    /// children.
    /// </summary>
    [Rewired.CustomObfuscation(rename=false)]
    public override void SystemDeviceConnected() { }

    [Rewired.CustomObfuscation(rename=false)]
    public override void SystemDeviceDisconnected() { }

    [Rewired.CustomObfuscation(rename=false)]
    public override void SetUnityJoystickId(int joystickId, int unityJoystickId) { }

    [Rewired.CustomObfuscation(rename=false)]
    public override Rewired.Interfaces.IUnifiedMouseSource GetUnifiedMouseSource()
    {
        int __inputManagerCount = this.managerList.Count;
        // The first child to return a non-null source wins; when a native manager exists it was
        // added first and is asked first.
        for(int i = 0; i < __inputManagerCount; i++) {
            var inputManager = this.managerList[i];
            var ums = inputManager.GetUnifiedMouseSource();
            if (ums != null) return ums;
        }
        return null;
    }

    [Rewired.CustomObfuscation(rename=false)]
    public override Rewired.Interfaces.IUnifiedKeyboardSource GetUnifiedKeyboardSource()
    {
        int __inputManagerCount = this.managerList.Count;
        // Same first-non-null search as for the mouse source, in the same child order.
        for(int i = 0; i < __inputManagerCount; i++) {
            var inputManager = this.managerList[i];
            var uks = inputManager.GetUnifiedKeyboardSource();
            if (uks != null) return uks;
        }
        return null;
    }

    private void InputManager_DeviceConnectedEvent(Rewired.BridgedController controller)
    {
        if (controller == null) return;

        // Update the id mapping first
        this.controllerSpecialCases.AddJoystick(controller);
        
        // AddJoystick has already replaced controller.sourceJoystick with a JoystickWrapper, so
        // subscribers see the slot id as inputManagerId rather than the child's id.
        if (this._DeviceConnectedEvent != null) this._DeviceConnectedEvent.Invoke(controller);
    }

    private void InputManager_DeviceDisconnectedEvent(Rewired.ControllerDisconnectedEventArgs args)
    {
        if (args == null) return;
        // The entry moves to the disconnected list, keeping its slot id so a reconnect can try to
        // reclaim it.
        this.controllerSpecialCases.RemoveJoystick(args);
        
        // Invoke disconnected callback
        if (this._DeviceDisconnectedEvent != null) this._DeviceDisconnectedEvent.Invoke(args);
    }

    private void InputManager_UpdateControllerInfoEvent(Rewired.UpdateControllerInfoEventArgs args)
    {
        if (args == null || args.sourceJoystick == null) return;

        // Record the input manager id for this joystick in the registry
        this.controllerSpecialCases.UpdateJoystickInputId(args.sourceJoystick.rewiredId, args.sourceJoystick.inputManagerId);

        // Find controller in the registry
        JoystickRegistry.JoystickState result = JoystickRegistry.JoystickState.Connected;
        // Info updates can arrive for joysticks that are currently disconnected, so the connected
        // list is searched first and the disconnected list second.
        int index = this.controllerSpecialCases.IndexOfJoystick(args.sourceJoystick.rewiredId, result);
        if(index < 0) {
            result = JoystickRegistry.JoystickState.Disconnected;
            index = this.controllerSpecialCases.IndexOfJoystick(args.sourceJoystick.rewiredId, result);
        }
        // A joystick unknown to the registry is not raised onward.
        if(index < 0) return;
        
        JoystickRegistry.JoystickInfo info = this.controllerSpecialCases.GetJoystickInfo(index, result);

        // Invoke info update callback
        if (this._UpdateControllerInfoEvent != null) {
            // New arguments wrap the source joystick with its slot id, so listeners see the same
            // inputManagerId they saw on connect.
            this._UpdateControllerInfoEvent.Invoke(
                new Rewired.UpdateControllerInfoEventArgs(new JoystickWrapper(args.sourceJoystick, info.SlotId)));
        }
    }

    /// <summary>
    /// Returns false with inputManager null if any precondition fails or creation throws; on
    /// success the manager is added to managerList under UnityXRPlugin.
    /// </summary>
    private bool InitializeXRInputManager(Rewired.Data.ConfigVars config, out Rewired.PlatformInputManager inputManager) {
        // Check to ensure we can load the Unity XR Device input manager without errors.

        if(!Rewired.Utils.UnityTools.supportsUnityInputSystem || // Unity Input System must be supported
            !config.IsSupportXRControllersAllowed(Rewired.Platforms.Platform.Generic) || // XR support must be allowed in Rewired Input Manager
            !config.GetPlatformVar_supportXRControllers() || // XR support can be enabled in platform settings
            !Rewired.Utils.UnityTools.externalTools.isUnityInputSystemEnabled // Unity Input System must be enabled in player settings
            )
        {
            inputManager = null;
            return false;
        }
        try {

            // xrDevicesOnlyMode restricts this manager to XR devices.
            inputManager = Rewired.Platforms.UnityInputSystem.UnityInputSystemInputManager.Create(
                new Rewired.Platforms.UnityInputSystem.UnityInputSystemInputSourceInitOptions() { xrDevicesOnlyMode = true },
                this.getHardwareJoystickMapCallback,
                this.getNewJoystickIdCallback);
            // A null result is routed into the catch below so it yields false like any other
            // failure.
            if(inputManager == null) throw new Exception();

            // Add the manager to the list
            this.managerList.Add((int)Rewired.InputSource.UnityXRPlugin, inputManager);
            return true;
        } catch (Exception) {
            inputManager = null;
            return false;
        }
    }

    /// <summary>
    /// Tracks joysticks in two lists, connected and disconnected; entries move between them on
    /// connect and disconnect and keep their slot id, RewiredId and source.
    /// </summary>
    private class JoystickRegistry
    {
        private System.Collections.Generic.List<JoystickEntry> connectedControllerList;
        private System.Collections.Generic.List<JoystickEntry> disconnectedControllerList;

        
        public int DeviceCount { get { return this.connectedControllerList.Count; } }

        public JoystickRegistry() {
            this.connectedControllerList = new System.Collections.Generic.List<JoystickEntry>();
            this.disconnectedControllerList = new System.Collections.Generic.List<JoystickEntry>();
        }

        /// <summary>
        /// Three cases: already connected (refresh only), previously disconnected (revive and try
        /// to keep the old slot), or new (take the lowest free slot). Each case rewraps
        /// controller.sourceJoystick.
        /// </summary>
        public void AddJoystick(Rewired.BridgedController controller) {
            if(controller == null || controller.sourceJoystick == null) return;

            Rewired.Interfaces.IInputManagerJoystickPublic sourceJoystick = controller.sourceJoystick;

            JoystickEntry info;
            // A repeated connect for a joystick that is already connected adds no second entry; it
            // only refreshes the child id and rewraps.
            int index = IndexOfJoystick(sourceJoystick.rewiredId, JoystickState.Connected);
            if(index >= 0) {
                info = this.connectedControllerList[index];
                // Update the input manager id of the connected controller
                info.SetInputManagerId(sourceJoystick.inputManagerId);
                controller.sourceJoystick = new JoystickWrapper(sourceJoystick, info.SlotId);
                return;
            }

            index = IndexOfJoystick(sourceJoystick.rewiredId, JoystickState.Disconnected);
            if(index >= 0) {
                info = this.disconnectedControllerList[index];
                info.SetInputManagerId(sourceJoystick.inputManagerId);
                // Retain the previous slot id if it is still available
                this.disconnectedControllerList.RemoveAt(index);
                // Example: the old slot was 2; if a connected entry now holds 2, the lowest free
                // slot is taken instead, otherwise 2 is kept.
                int newUniqueId = GetFirstAvailableUniqueId(info.SlotId);
                info.SlotId = newUniqueId;
            } else {
                // Create new entry
                info = new JoystickEntry(GetNewUniqueId(), sourceJoystick.inputManagerId, sourceJoystick.rewiredId, ((Rewired.BridgedControllerHWInfo)controller).inputManagerSource);
            }
            controller.sourceJoystick = new JoystickWrapper(sourceJoystick, info.SlotId);
            // Appending and then sorting keeps connectedControllerList ordered by slot id.
            this.connectedControllerList.Add(info);

            // Keep list sorted by slot id
            this.connectedControllerList.Sort(JoystickEntry.CompareBySlotId);
        }

        /// <summary>
        /// Looks up by RewiredId; a disconnect for a joystick not in the connected list is logged
        /// as an error and changes nothing.
        /// </summary>
        public void RemoveJoystick(Rewired.ControllerDisconnectedEventArgs args) {
            if(args == null) return;
            int index = IndexOfJoystick(args.rewiredId, JoystickState.Connected);
            if(index < 0) {
                Rewired.Logger.LogError("Device was not in connected list! Cannot remove!");
                return;
            }

            JoystickEntry info = this.connectedControllerList[index];

            this.connectedControllerList.RemoveAt(index);
            this.disconnectedControllerList.Add(info);
        }

        // Associates an input manager id to the rewiredId
        public void UpdateJoystickInputId(int rewiredId, int inputManagerId) {
            // Look first in the connected list
            int index = IndexOfJoystick(rewiredId, JoystickState.Connected);
            // Connected entries are updated first; if the id is in neither list the call is
            // silently ignored.
            if(index >= 0) {
                this.connectedControllerList[index].SetInputManagerId(inputManagerId);
                return;
            }

            // Check the disconnected list
            index = IndexOfJoystick(rewiredId, JoystickState.Disconnected);
            if(index >= 0) {
                this.disconnectedControllerList[index].SetInputManagerId(inputManagerId);
                return;
            }
        }

        public bool ContainsJoystick(int id, JoystickState search) {
            return IndexOfJoystick(id, search) >= 0;
        }

        /// <summary>
        /// Linear search by RewiredId in the list chosen by search; returns -1 when the id is not
        /// found.
        /// </summary>
        public int IndexOfJoystick(int id, JoystickState search) {
            if(search == JoystickState.Connected) {
                int count = this.connectedControllerList.Count;
                for(int i = 0; i < count; i++) {
                    if(this.connectedControllerList[i].RewiredId == id) return i;
                }
            }
            else if(search == JoystickState.Disconnected) {
                int count = this.disconnectedControllerList.Count;
                for(int i = 0; i < count; i++) {
                    if(this.disconnectedControllerList[i].RewiredId == id) return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// The id here is a slot id, not a RewiredId; returns the child's own InputManagerId, or -1
        /// when no entry matches both slot and source.
        /// </summary>
        public int GetJoystickManagerId(int id, Rewired.InputSource source, JoystickState search) {
            int index = IndexOfJoystickBySource(id, source, search);
            if(index < 0) return -1;
            if(search == JoystickState.Connected) {
                return this.connectedControllerList[index].InputManagerId;
            }
            else if(search == JoystickState.Disconnected) {
                return this.disconnectedControllerList[index].InputManagerId;
            }
            return -1;
        }

        public int IndexOfJoystickBySource(int id, Rewired.InputSource source, JoystickState search) {
            if(search == JoystickState.Connected) {
                int count = this.connectedControllerList.Count;
                for(int i = 0; i < count; i++) {
                    // An entry matches only when both its slot id and its source match.
                    if(this.connectedControllerList[i].SlotId == id && this.connectedControllerList[i].Source == source) return i;
                }
            }
            else if(search == JoystickState.Disconnected) {
                int count = this.disconnectedControllerList.Count;
                for(int i = 0; i < count; i++) {
                    if(this.disconnectedControllerList[i].SlotId == id && this.disconnectedControllerList[i].Source == source) return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Any state other than Connected reads the disconnected list; an index outside that list
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        public JoystickInfo GetJoystickInfo(int index, JoystickState search) {
            if(search == JoystickState.Connected) {
                if(index < 0 || index >= this.connectedControllerList.Count) throw new System.ArgumentOutOfRangeException();
                return this.connectedControllerList[index].ToInfo();
            } else {
                if(index < 0 || index >= this.disconnectedControllerList.Count) throw new System.ArgumentOutOfRangeException();
                return this.disconnectedControllerList[index].ToInfo();
            }
        }

        /// <summary>
        /// Only connected entries are checked, so a slot held by another disconnected entry can
        /// still be handed back.
        /// </summary>
        private int GetFirstAvailableUniqueId(int preferredId) {
            int count = this.connectedControllerList.Count;
            for(int i = 0; i < count; i++) {
                if(this.connectedControllerList[i].SlotId == preferredId) return GetNewUniqueId();
            }
            return preferredId;
        }

        /// <summary>
        /// Returns the smallest non-negative slot not held by a connected entry. Example: held
        /// slots 0, 1 and 3 give 2; an empty list gives 0.
        /// </summary>
        private int GetNewUniqueId() {
            int count = this.connectedControllerList.Count;
            int uniqueId = 0;
            while(true) {
                bool match = false;
                for(int i = 0; i < count; i++) {
                    if(this.connectedControllerList[i].SlotId != uniqueId) continue;
                    match = true;
                    break;
                }
                if(!match) return uniqueId; // no match found
                uniqueId++;
            }
        }

        // Slot Id: an id that is unique only within this input manager.
        // Rewired Id: an id that is unique among all input sources.

        private class JoystickEntry {
            /// <summary>
            /// The child manager's own id for the joystick; it is overwritten on reconnect and on
            /// info updates.
            /// </summary>
            public int InputManagerId;
            public int RewiredId;
            public Rewired.InputSource Source;
            /// <summary>
            /// Lowest free number at assignment time, unique among connected entries across all
            /// sources.
            /// </summary>
            public int SlotId;

            public JoystickEntry(int slotId, int inputManagerId, int rewiredId, Rewired.InputSource source) {
                this.SlotId = slotId;
                this.InputManagerId = inputManagerId;
                this.RewiredId = rewiredId;
                this.Source = source;
            }

            public void SetInputManagerId(int id) {
                this.InputManagerId = id;
            }

            public JoystickInfo ToInfo() {
                return new JoystickInfo(this.SlotId, this.InputManagerId, this.Source);
            }

            /// <summary>
            /// Orders entries by ascending slot id for List.Sort; entries with equal slot ids
            /// compare as 0.
            /// </summary>
            public static int CompareBySlotId(JoystickEntry x, JoystickEntry y) {
                if(x.SlotId < y.SlotId) return -1;
                if(x.SlotId > y.SlotId) return 1;
                return 0;
            }
        }

        /// <summary>
        /// A value copy of an entry, so a caller that changes it does not change the registry.
        /// </summary>
        public struct JoystickInfo {
            public int SlotId;
            public int InputManagerId;
            public Rewired.InputSource Source;

            public JoystickInfo(int slotId, int inputManagerId, Rewired.InputSource source) {
                this.SlotId = slotId;
                this.InputManagerId = inputManagerId;
                this.Source = source;
            }
        }

        public enum JoystickState
        {
            Connected,
            Disconnected
        }
    }

    // Wraps the source joystick and reports the slot id as its input manager id
    private class JoystickWrapper : Rewired.Interfaces.IInputManagerJoystickPublic, Rewired.Utils.Interfaces.IGetValues<Rewired.Controller.Extension> {
        private Rewired.Interfaces.IInputManagerJoystickPublic joystick;
        /// <summary>
        /// The slot id from the registry, returned as inputManagerId in place of the wrapped
        /// joystick's own id.
        /// </summary>
        private int uniqueId;

        public JoystickWrapper(Rewired.Interfaces.IInputManagerJoystickPublic joystick, int uniqueId) {
            this.joystick = joystick;
            this.uniqueId = uniqueId;
        }

        public int rewiredId { get { return joystick.rewiredId; } }

        public int inputManagerId { get { return uniqueId; } }

        public string name { get { return joystick.name; } }

        public System.Nullable<long> systemId { get { return joystick.systemId; } }

        public int unityId { get { return joystick.unityId; } }

        public System.Guid instanceGuid { get { return joystick.instanceGuid; } }

        public System.Guid persistentGuid { get { return joystick.persistentGuid; } }

        public Rewired.Controller.Extension extension { get { return joystick.extension; } }

        public void SetVibration(float amount, int motorIndex) { joystick.SetVibration(amount, motorIndex); }

        public void StopVibration() { joystick.StopVibration(); }

        int Rewired.Utils.Interfaces.IGetValues<Rewired.Controller.Extension>.GetValues(System.Collections.Generic.IList<Rewired.Controller.Extension> results) {
            // Prefers the wrapped joystick's own extension list; otherwise adds its single
            // extension if it has one. Returns the number of values added, 0 when it has none.
            Rewired.Utils.Interfaces.IGetValues<Rewired.Controller.Extension> extensionContainer = joystick as Rewired.Utils.Interfaces.IGetValues<Rewired.Controller.Extension>;
            if(extensionContainer != null) return extensionContainer.GetValues(results);
            if(joystick.extension != null) {
                results.Add(joystick.extension);
                return 1;
            }
            return 0;
        }
    }
}
