/*
 * Wraps the SDL2 native library as a joystick and gamepad input source and keeps a table of open
 * devices keyed by SDL instance ID. Initialization starts the SDL subsystems, and ProcessEvents
 * drains SDL's event queue. Each event is either forwarded as an element change or used to add or
 * remove a device. Devices can also be found by periodic polling, which compares the connected
 * instance IDs against the table. Both paths open devices through TryAddJoystickForDeviceIndex,
 * which chooses between a game-controller wrapper and a plain joystick wrapper, and they raise
 * DeviceChangedEvent when the set of devices changes.
 */
using System;
using System.Collections.Generic;
using Rewired;
using Rewired.Config;
using Rewired.Utils.Classes.Data;
using Rewired.Utils.Classes.Utility;
using Rewired.Platforms;
using Rewired.Utils;
using Rewired.InputSources.SDL;

namespace Rewired.InputSources.SDL2 {
    /// <summary>
    /// SDL2-specific half of the SDL input source: the base class drives the lifecycle and holds
    /// the shared state (joysticks, eventBuffer, initialized, the handle flags), and this class
    /// fills in the native calls.
    /// </summary>
    [CustomObfuscation(rename=false)]
    [CustomClassObfuscation(renamePrivateMembers = true, renamePubIntMembers = false)]
    internal sealed class SDL2InputSource : SDLInputSource {

        /// <summary>
        /// Caps both the device count and the valid device-index range (0 to 31).
        /// LoadGamepadMappings also uses it as the length of the GUID prefix on a mapping line.
        /// </summary>
        private const int MaxJoysticks = 32;
        /// <summary>
        /// Interval passed to joystickTimer, which limits how often unforced polling rescans
        /// devices.
        /// </summary>
        private const float timerInterval = 1f;

        private const uint SDL_INIT_JOYSTICK = 0x00000200;
        private const uint SDL_INIT_HAPTIC = 0x00001000;
        private const uint SDL_INIT_GAMECONTROLLER = 0x00002000;
        private const uint SDL_INIT_EVENTS = 0x00004000;

        /// <summary>
        /// Gamepad axis and button indices at or above these limits, or equal to -1, are dropped
        /// before they are forwarded.
        /// </summary>
        private const int MaxGamepadAxes = 6;
        private const int MaxGamepadButtons = 21;
        private const int InvalidGamepadElement = -1;

        /// <summary>
        /// Device names compared case-insensitively in IsAllowed; with the array as declared, no
        /// name is ever rejected.
        /// </summary>
        private static readonly string[] deviceAttributesBlacklist = new string[0];

        // SDL Events

        private SdlNative.SdlEventReader m_event;

        // Timers

        private readonly TimerAbs joystickTimer;

        // Other

        private readonly List<int> instanceIdCache;

        // Property backers

        private bool _isDisposed;

        // Property accessors

        public override event Action DeviceChangedEvent { add { _DeviceChangedEvent += value; } remove { _DeviceChangedEvent -= value; } }

        // Constructors

        public SDL2InputSource(UpdateLoopSetting updateLoop, bool handleJoysticks, bool handleGamepads, bool pollForJoysticks, bool listenForJoysticks) : base(updateLoop, handleJoysticks, handleGamepads, pollForJoysticks, listenForJoysticks) {
            // Both fields are assigned before PostConstructor is called, because the polling code
            // in this class reads them.
            joystickTimer = new TimerAbs(timerInterval);
            instanceIdCache = new List<int>();

            PostConstructor();
        }

        // Initialization

        protected override bool InitializeSDL() {
            uint sdlInitFlags;
            // When running in the editor on macOS, the haptic subsystem is left out of the flags;
            // on every other platform all four subsystems are requested.
            if (UnityTools.isEditor && UnityTools.editorPlatform == EditorPlatform.OSX) {
                sdlInitFlags = SDL_INIT_JOYSTICK | SDL_INIT_GAMECONTROLLER | SDL_INIT_EVENTS;
            } else {
                sdlInitFlags = SDL_INIT_JOYSTICK | SDL_INIT_GAMECONTROLLER | SDL_INIT_EVENTS | SDL_INIT_HAPTIC;
            }
            // A negative return from SDL_Init means failure. It is turned into an exception so
            // that it shares the catch path with any exception thrown by the native call, and both
            // report false.
            try {
                if (SdlNative.SDL_Init(sdlInitFlags) < 0) throw new Exception("Failed initialize SDL2!");
                return true;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Shuts down every SDL subsystem started in InitializeSDL.
        /// </summary>
        protected override void DeinitializeSDL() {
            SdlNative.SDL_Quit();
        }

        /// <summary>
        /// Size the base class uses for eventBuffer, which SDL_PollEvent fills with one event at a
        /// time.
        /// </summary>
        protected override int GetEventBufferSize() {
            return 56;
        }

        // DeviceChangedEvent

        private event Action _DeviceChangedEvent;

        /// <summary>
        /// Returns 0 before initialization. Otherwise it clamps SDL's count, so 40 connected
        /// devices report as 32 and indices 32 and up are never visited.
        /// </summary>
        protected override int GetSDLJoystickCount() {
            if (!initialized) return 0;
            return Math.Min(SdlNative.SDL_NumJoysticks(), MaxJoysticks);
        }

        /// <summary>
        /// Counts the device indices in range that SDL recognizes as game controllers. Plain
        /// joysticks are counted only by GetSDLJoystickCount.
        /// </summary>
        protected override int GetGamepadCount() {
            if (!initialized) return 0;
            int joyCount = GetSDLJoystickCount();
            int count = 0;
            for (int i = 0; i < joyCount; i++) {
                if (SdlNative.SDL_IsGameController(i)) count++;
            }
            return count;
        }

        /// <summary>
        /// Reconciles the device table with SDL's current list. When neither joysticks nor gamepads
        /// are handled, it does nothing; unless force is set, it runs only when the timer's Update
        /// returns true.
        /// </summary>
        protected override void PollForJoystickChanges(bool force) {
            if (!handleJoysticks && !handleGamepads) return;

            if (!force && !joystickTimer.Update()) return;
            // Snapshots the instance ID of every device index so that the removal and addition
            // passes both work from the same list.
            instanceIdCache.Clear();
            int sdlJoyCount = GetSDLJoystickCount();
            for (int i = 0; i < sdlJoyCount; i++) {
                instanceIdCache.Add(SdlNative.SDL_JoystickGetDeviceInstanceID(i));
            }

            bool changed = false;
            // Walks from the end so that removing an entry does not shift the entries still to be
            // checked. Any device whose ID is no longer reported is removed.
            for (int i = joysticks.Count - 1; i >= 0; i--) {
                int id = joysticks[i].id;
                if (instanceIdCache.Contains(id)) continue;
                RemoveJoystick(id);
                changed = true;
            }

            // Here instanceIdCache[i] lines up with device index i because the cache was filled in
            // index order. Indices whose ID is not in the table are opened and added.
            for (int i = 0; i < sdlJoyCount; i++) {
                int instanceId = instanceIdCache[i];
                if (IndexOfJoystickWithInstanceId(instanceId) >= 0) continue;
                TryAddJoystickForDeviceIndex(i);
                changed = true;
            }

            // Restarts the timer after every completed scan, whether forced or not, so the next
            // unforced scan waits a full interval.
            joystickTimer.Start();

            // Listeners are notified once per scan, and only if at least one device was added or
            // removed.
            if (changed && _DeviceChangedEvent != null) _DeviceChangedEvent();
        }

        protected override void CloseJoysticks() {
            if (!handleJoysticks && !handleGamepads) return;
            // Each device is resumed and then disposed before the table is emptied.
            for (int i = 0; i < joysticks.Count; i++) {
                var joy = joysticks[i];
                joy.Resume();
                joy.Dispose();
            }
            joysticks.Clear();
        }

        protected override void ProcessEvents() {
            NativeBuffer buffer = eventBuffer;
            // SDL_PollEvent returns 0 once the queue is empty, so this loop handles every pending
            // event in a single call.
            while (SdlNative.SDL_PollEvent((IntPtr)buffer) != 0) {
                // Copies the raw event from the native buffer into m_event, whose union-style
                // fields (caxis, jbutton, and so on) are then read according to type.
                m_event.ReadFrom((IntPtr)buffer);
                SdlNative.SdlEventType type = m_event.type;

                // Samples the time for each event, so events handled in the same call can carry
                // different timestamps.
                double time = ReInput.realTime;

                // Update events
                switch (type) {
                    case SdlNative.SdlEventType.SDL_CONTROLLERAXISMOTION:
                        HandleControllerAxisEvent(ref m_event.caxis, time);
                        break;
                    case SdlNative.SdlEventType.SDL_CONTROLLERBUTTONDOWN:
                    case SdlNative.SdlEventType.SDL_CONTROLLERBUTTONUP:
                        HandleControllerButtonEvent(ref m_event.cbutton, time);
                        break;
                    case SdlNative.SdlEventType.SDL_CONTROLLERDEVICEREMAPPED:
                        HandleControllerDeviceRemappedEvent(ref m_event.cdevice);
                        break;
                    case SdlNative.SdlEventType.SDL_JOYAXISMOTION:
                        HandleJoystickAxisEvent(ref m_event.jaxis, time);
                        break;
                    case SdlNative.SdlEventType.SDL_JOYBUTTONDOWN:
                    case SdlNative.SdlEventType.SDL_JOYBUTTONUP:
                        HandleJoystickButtonEvent(ref m_event.jbutton, time);
                        break;
                    case SdlNative.SdlEventType.SDL_JOYHATMOTION:
                        HandleJoystickHatEvent(ref m_event.jhat, time);
                        break;
                    case SdlNative.SdlEventType.SDL_JOYBALLMOTION:
                        HandleJoystickBallEvent(ref m_event.jball, time);
                        break;
                    case SdlNative.SdlEventType.SDL_JOYDEVICEADDED:
                        HandleJoystickDeviceAddedEvent(ref m_event.jdevice);
                        break;
                    case SdlNative.SdlEventType.SDL_JOYDEVICEREMOVED:
                        HandleJoystickDeviceRemovedEvent(ref m_event.jdevice);
                        break;
                    case SdlNative.SdlEventType.SDL_CONTROLLERDEVICEADDED:
                        HandleControllerDeviceAddedEvent(ref m_event.cdevice);
                        break;
                    case SdlNative.SdlEventType.SDL_CONTROLLERDEVICEREMOVED:
                        HandleControllerDeviceRemovedEvent(ref m_event.cdevice);
                        break;
                    // Event types that are not listed here are consumed and ignored.
                    default:
                        break;
                }
            }
        }
        

        /// <summary>
        /// Adds each mapping line from the database to SDL unless SDL already has a mapping for
        /// that line's GUID.
        /// </summary>
        protected override void LoadGamepadMappings() {
            string[] joystickMappings = GamepadMappingDatabase.GetMappings();
            if (joystickMappings == null) return;

            for (int i = 0; i < joystickMappings.Length; i++) {
                if (string.IsNullOrEmpty(joystickMappings[i])) continue;
                // A usable line must be longer than 32 characters, and its first comma must sit at
                // index 32 or later. The first 32 characters are parsed as the GUID.
                if (joystickMappings[i].Length <= MaxJoysticks) continue; // line is too short to contain a guid and mapping string
                int commaIndex = joystickMappings[i].IndexOf(',');
                if (commaIndex < MaxJoysticks) continue; // guid is not present
                // Skips the line when the lookup returns anything other than an empty string, so
                // existing mappings are not replaced.
                if (SdlNative.SDL_GameControllerMappingForGUID(new Guid(joystickMappings[i].Substring(0, MaxJoysticks))) != string.Empty) continue;
                SdlNative.SDL_GameControllerAddMapping(joystickMappings[i]);
            }
        }

        protected override bool IsAllowed(global::ISdlDevice device) {
            for (int i = 0; i < deviceAttributesBlacklist.Length; i++) {
                if (string.Equals(device.name, deviceAttributesBlacklist[i], StringComparison.OrdinalIgnoreCase)) {
                    return false;
                }
            }
            return true;
        }
        

        // Device Management Functions

        private JoystickHaptics InitializeGamepad(int joystickId) {
            IntPtr controllerPtr;

            // A device is opened as a game controller only when gamepads are handled and SDL
            // recognizes it; otherwise it falls back to a plain joystick handle.
            bool isCtrl = handleGamepads && SdlNative.SDL_IsGameController(joystickId);

            if (isCtrl) {
                controllerPtr = SdlNative.SDL_GameControllerOpen(joystickId);
            } else {
                controllerPtr = SdlNative.SDL_JoystickOpen(joystickId);
            }
            // When SDL cannot open the device, nothing needs closing and the method returns null.
            if (controllerPtr == IntPtr.Zero) return null;

            if (isCtrl) {
                var gcPtr = new NativeDeviceHandle(controllerPtr);
                HapticsConfig joy;
                // If the device details cannot be read, the handle that was just opened is closed
                // so that a failed add does not keep the device open.
                if ((object)gcPtr == null || (joy = GetJoystickForDeviceIndex(joystickId, gcPtr)) == null) {
                    SdlNative.SDL_GameControllerClose(controllerPtr);
                    return null;
                }
                // For game controllers, the joystick name set in GetJoystickForDeviceIndex is
                // replaced with SDL's controller name.
                joy.name = SdlNative.SDL_GameControllerName((IntPtr)(IntPtrWrapper)gcPtr);
                return new GamepadDevice(gcPtr, joy);
            } else {
                var joyPtr = new DeviceHandle(controllerPtr);
                HapticsConfig joy;
                if ((object)joyPtr == null || (joy = GetJoystickForDeviceIndex(joystickId, joyPtr)) == null) {
                    SdlNative.SDL_JoystickClose(controllerPtr);
                    return null;
                }
                return new JoystickHaptics(joyPtr, joy);
            }
        }

        /// <summary>
        /// Builds a HapticsConfig by querying SDL for the opened joystick's identity (instance ID,
        /// GUID, type, vendor and product, path, serial) and its element counts. It returns null
        /// when SDL is not initialized, the index is outside 0 to 31, or the handle is invalid.
        /// </summary>
        private HapticsConfig GetJoystickForDeviceIndex(int deviceIndex, DeviceHandle ptr) {
            if (!initialized) return null;
            if (deviceIndex < 0 || deviceIndex >= MaxJoysticks) return null;
            if ((object)ptr == null || !ptr.IsValid) return null;
            var joy = new HapticsConfig() {
                Motors = deviceIndex,
                instanceId = SdlNative.SDL_JoystickInstanceID((IntPtr)(IntPtrWrapper)ptr),
                isGamepad = SdlNative.SDL_IsGameController(deviceIndex),
                joystickName = SdlNative.SDL_JoystickName((IntPtr)(IntPtrWrapper)ptr),
            };
            joy.name = joy.joystickName;
            joy.guid = SdlNative.SDL_JoystickGetGUID((IntPtr)(IntPtrWrapper)ptr);
            joy.joystickType = SdlNative.SDL_JoystickGetType((IntPtr)(IntPtrWrapper)ptr);
            joy.productVersion = SdlNative.SDL_JoystickGetProductVersion((IntPtr)(IntPtrWrapper)ptr);
            joy.path = SdlNative.SDL_JoystickPath((IntPtr)(IntPtrWrapper)ptr);
            joy.serial = SdlNative.SDL_JoystickGetSerial((IntPtr)(IntPtrWrapper)ptr);
            joy.pidVid = new PidVid(SdlNative.SDL_JoystickGetProduct((IntPtr)(IntPtrWrapper)ptr), SdlNative.SDL_JoystickGetVendor((IntPtr)(IntPtrWrapper)ptr));
            joy.buttonCount = SdlNative.SDL_JoystickNumButtons((IntPtr)(IntPtrWrapper)ptr);
            joy.axisCount = SdlNative.SDL_JoystickNumAxes((IntPtr)(IntPtrWrapper)ptr);
            joy.hatCount = SdlNative.SDL_JoystickNumHats((IntPtr)(IntPtrWrapper)ptr);
            joy.ballCount = SdlNative.SDL_JoystickNumBalls((IntPtr)(IntPtrWrapper)ptr);
            return joy;
        }

        /// <summary>
        /// Gets the joystick handle underlying a game controller and reuses the joystick overload,
        /// so both device kinds produce the same fields.
        /// </summary>
        private HapticsConfig GetJoystickForDeviceIndex(int deviceIndex, NativeDeviceHandle ptr) {
            if ((object)ptr == null || !ptr.IsValid) return null;
            var joyPtr = new DeviceHandle(SdlNative.SDL_GameControllerGetJoystick((IntPtr)(IntPtrWrapper)ptr));
            if (!joyPtr.IsValid) return null;
            return GetJoystickForDeviceIndex(deviceIndex, joyPtr);
        }

        /// <summary>
        /// Opens the device at an SDL device index and adds it to the table keyed by its instance
        /// ID. It returns false when the index is out of range, the ID is already present, or
        /// opening fails.
        /// </summary>
        private bool TryAddJoystickForDeviceIndex(int deviceIndex) {
            if (deviceIndex < 0 || deviceIndex >= MaxJoysticks) return false;

            int instanceId = SdlNative.SDL_JoystickGetDeviceInstanceID(deviceIndex);
            // verify that an existing joystick doesn't have this instance ID
            if (GetJoystickByInstanceId(instanceId) != null) return false;

            var newJoystick = InitializeGamepad(deviceIndex);
            if (newJoystick == null) return false;
            // The table key is taken from the opened device rather than from the earlier lookup.
            instanceId = newJoystick.instanceId;
            joysticks.Add(instanceId, (JoystickDevice)newJoystick);
            // Initialize runs only after the device is in the table.
            newJoystick.Initialize();
            return true;
        }

        /// <summary>
        /// Expects an instance ID, not a device index. Unknown IDs are ignored, and a known device
        /// is resumed before it is removed.
        /// </summary>
        private void RemoveJoystick(int instanceId) {
            if (!joysticks.ContainsKey(instanceId)) return;
            joysticks.GetValue(instanceId).Resume();
            joysticks.Remove(instanceId);
        }

        // Event Handlers

        private void HandleJoystickAxisEvent(ref SdlNative.SdlJoyAxisEvent evt, double time) {
            if (!handleJoysticks) return;

            // For joystick events, which is the SDL instance ID; the axis, button or hat index and
            // its raw value are forwarded unchanged.
            SendJoystickElementChangedEvent(evt.which, ElementType.Axis, evt.axis, evt.value, time);
        }

        private void HandleJoystickButtonEvent(ref SdlNative.SdlJoyButtonEvent evt, double time) {
            if (!handleJoysticks) return;

            SendJoystickElementChangedEvent(evt.which, ElementType.Button, evt.button, evt.state, time);
        }

        private void HandleJoystickHatEvent(ref SdlNative.SdlJoyHatEvent evt, double time) {
            if (!handleJoysticks) return;

            SendJoystickElementChangedEvent(evt.which, ElementType.Hat, evt.hat, evt.value, time);
        }

        private void HandleJoystickBallEvent(ref SdlNative.SdlJoyBallEvent evt, double time) {
            if (!handleJoysticks) return;
        }

        /// <summary>
        /// For SDL device-added events, which is a device index, which matches what
        /// TryAddJoystickForDeviceIndex expects. Listeners are notified even when the add fails or
        /// the device was already present.
        /// </summary>
        private void HandleJoystickDeviceAddedEvent(ref SdlNative.SdlJoyDeviceEvent evt) {
            if (!handleJoysticks) return;

            TryAddJoystickForDeviceIndex(evt.which);
            if (_DeviceChangedEvent != null) _DeviceChangedEvent();
        }

        /// <summary>
        /// For device-removed events, which is an instance ID, matching the key RemoveJoystick
        /// uses.
        /// </summary>
        private void HandleJoystickDeviceRemovedEvent(ref SdlNative.SdlJoyDeviceEvent evt) {
            if (!handleJoysticks) return;

            RemoveJoystick(evt.which);
            if (_DeviceChangedEvent != null) _DeviceChangedEvent();
        }

        private void HandleControllerAxisEvent(ref SdlNative.SdlControllerAxisEvent evt, double time) {
            if (!handleGamepads) return;

            // For example, axis 6 or button 21 is dropped, while axis 5 and button 20 are
            // forwarded.
            if (evt.axis >= MaxGamepadAxes) return;
            if (evt.axis == InvalidGamepadElement) return; // INVALID AXIS
            SendGamepadElementChangedEvent(evt.which, ElementType.Axis, evt.axis, evt.value, time);
        }

        private void HandleControllerButtonEvent(ref SdlNative.SdlControllerButtonEvent evt, double time) {
            if (!handleGamepads) return;

            if (evt.button >= MaxGamepadButtons) return;
            if (evt.button == InvalidGamepadElement) return; // INVALID BUTTON
            SendGamepadElementChangedEvent(evt.which, ElementType.Button, evt.button, evt.state, time);
        }

        /// <summary>
        /// Controller add and remove events use the same table and helpers as joystick events, but
        /// they are gated by handleGamepads instead of handleJoysticks.
        /// </summary>
        private void HandleControllerDeviceAddedEvent(ref SdlNative.SdlControllerDeviceEvent evt) {
            if (!handleGamepads) return;

            TryAddJoystickForDeviceIndex(evt.which);
            if (_DeviceChangedEvent != null) _DeviceChangedEvent();
        }

        private void HandleControllerDeviceRemovedEvent(ref SdlNative.SdlControllerDeviceEvent evt) {
            if (!handleGamepads) return;

            RemoveJoystick(evt.which);
            if (_DeviceChangedEvent != null) _DeviceChangedEvent();
        }

        private void HandleControllerDeviceRemappedEvent(ref SdlNative.SdlControllerDeviceEvent evt) {
            if (!handleGamepads) return;
        }

        // IDisposable Methods

        protected override void Dispose(bool disposing) {
            // The flag makes repeated Dispose calls return early, so base.Dispose runs at most
            // once.
            if (_isDisposed) return;
            _isDisposed = true;
            base.Dispose(disposing);
        }
    }
}
