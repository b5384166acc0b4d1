/*
 * Connects controllers through SDL3 and keeps a table of open devices, keyed by SDL instance id,
 * in step with what SDL reports. Devices enter that table in two ways. PollForJoystickChanges
 * compares SDL's current id list with the table on a timer, and ProcessEvents reacts to SDL added
 * and removed events. ProcessEvents also drains SDL's event queue and sends axis, button and hat
 * changes to the matching device, with the raw gamepad button indices turned into label-based
 * ones. Subscribers to DeviceChangedEvent are told after table changes. Initialization, mapping
 * loading and teardown are hooks that the SDL base class calls.
 */
using System;
using System.Collections.Generic;
using Rewired.Platforms;
using Rewired.Utils;
using Rewired.Utils.Classes.Utility;
using Rewired.InputSources.SDL;
using Rewired.Utils.Classes.Data;

namespace Rewired.InputSources.SDL3 {
    
    /// <summary>
    /// Input source using the SDL3 gamepad and joystick APIs
    /// </summary>
    [CustomObfuscation(rename=false)]
    [CustomClassObfuscation(renamePrivateMembers=true, renamePubIntMembers=false)]
    internal sealed class SDL3InputSource : global::Rewired.InputSources.SDL.SDLInputSource {
        
        /// <summary>
        /// Caps the joystick count and also sets how many leading characters of a mapping string
        /// are read as a GUID.
        /// </summary>
        private const int MaxJoysticks = 32;
        private const float PollInterval = 1f;

        /// <summary>
        /// A single event struct, refilled from the native event buffer for each event that
        /// ProcessEvents pulls, and passed by ref into the handlers.
        /// </summary>
        private SdlNative.SdlEvent sdlEvent;
        /// <summary>
        /// Limits how often PollForJoystickChanges really queries SDL, unless it is forced.
        /// </summary>
        private readonly TimerAbs pollTimer;
        /// <summary>
        /// Scratch list that only the poll pass fills. It is kept apart from countInstanceIds so
        /// that a count query cannot overwrite ids during a poll.
        /// </summary>
        private readonly System.Collections.Generic.List<uint> polledInstanceIds;
        /// <summary>
        /// Scratch list that both count methods clear and refill on every call.
        /// </summary>
        private readonly System.Collections.Generic.List<uint> countInstanceIds;

        private event System.Action deviceChanged;
        /// <summary>
        /// Lock-free add and remove for subscribers. Each loop reads the delegate, builds the
        /// combined or reduced delegate, and swaps it in with CompareExchange only if the field has
        /// not changed since the read. If another thread changed it in between, the loop tries
        /// again with the new value, so no concurrent subscription is lost.
        /// </summary>
        private event System.Action DeviceChangedInternal {
            add {
                System.Action action = this.deviceChanged;
                System.Action action2;
                do {
                    action2 = action;
                    System.Action value2 = (System.Action)System.Delegate.Combine(action2, value);
                    action = System.Threading.Interlocked.CompareExchange<System.Action>(ref this.deviceChanged, value2, action2);
                } while (action != action2);
            }
            remove {
                System.Action action = this.deviceChanged;
                System.Action action2;
                do {
                    action2 = action;

                    System.Action value2 = (System.Action)System.Delegate.Remove(action2, value);
                    action = System.Threading.Interlocked.CompareExchange<System.Action>(ref this.deviceChanged, value2, action2);
                } while (action != action2);
            }
        }

        /// <summary>
        /// The public event just forwards to the interlocked accessors above, so every subscription
        /// goes through the compare-and-swap loop.
        /// </summary>
        public override event System.Action DeviceChangedEvent {
            add { this.DeviceChangedInternal += value; }
            remove { this.DeviceChangedInternal -= value; }
        }

        // Excluded devices
        private static readonly string[] excludedDeviceNames = new string[] {
        };

        /// <summary>
        /// Makes repeated Dispose calls do nothing after the first.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Assigns the timer and both id lists before PostConstructor runs.
        /// </summary>
        public SDL3InputSource(Config.UpdateLoopSetting updateLoop, bool autoPollForInput, bool disallowInactiveDeviceInput, bool joystickSupport, bool gamepadSupport) : base(updateLoop, autoPollForInput, disallowInactiveDeviceInput, joystickSupport, gamepadSupport) {
            this.pollTimer = new TimerAbs(1.0);
            this.polledInstanceIds = new System.Collections.Generic.List<uint>();
            this.countInstanceIds = new System.Collections.Generic.List<uint>();
            PostConstructor();
        }

        /// <summary>
        /// Chooses a different SDL init flag set when running in the editor on Windows than
        /// everywhere else. It returns false rather than throwing when initialization fails.
        /// </summary>
        protected override bool InitializeSDL() {
            uint initFlags;
            
            if (UnityTools.isEditor && UnityTools.editorPlatform == EditorPlatform.Windows) {
                initFlags = 0x6200; // joystick, gamepad, events
            } else {
                initFlags = 0x7200; // joystick, haptic, gamepad, events
            }
            
            // Both a false result from Init and any exception inside the call end up in the catch
            // and become a false return.
            try {
                if (!SdlNative.Init(initFlags)) {
                    throw new Exception("Failed initialize SDL3!");
                }
                return true;
            } catch {
                return false;
            }
        }

        protected override void DeinitializeSDL() {
            SdlNative.Quit();
        }

        protected override int GetEventBufferSize() {
            return SdlNative.SdlEvent.Size;
        }

        /// <summary>
        /// Returns 0 before initialization. Otherwise it fetches the current ids and caps the
        /// count, so 40 connected devices report 32.
        /// </summary>
        protected override int GetSDLJoystickCount() {
            if (!this.initialized) return 0;
            
            countInstanceIds.Clear();
            SdlNative.GetJoysticks(countInstanceIds);
            return Math.Min(countInstanceIds.Count, MaxJoysticks);
        }

        /// <summary>
        /// Counts only the ids that SDL classes as gamepads. Unlike the joystick count, this count
        /// is not capped at MaxJoysticks.
        /// </summary>
        protected override int GetGamepadCount() {
            if (!this.initialized) return 0;
            
            countInstanceIds.Clear();
            SdlNative.GetJoysticks(countInstanceIds);
            
            int gamepadCount = 0;
            for (int i = 0; i < countInstanceIds.Count; i++) {
                if (SdlNative.IsGamepad(countInstanceIds[i])) {
                    gamepadCount++;
                }
            }
            return gamepadCount;
        }

        /// <summary>
        /// Syncs the device table with SDL's id list in two passes. Removals run first, walking the
        /// table backwards so that deleting an entry does not skip the next one. Additions follow,
        /// and any id that has no entry in the table is opened. If neither joysticks nor gamepads
        /// are handled, nothing is done.
        /// </summary>
        protected override void PollForJoystickChanges(bool force) {
            if (!handleJoysticks && !handleGamepads) return;

            // An unforced call goes on only when the timer reports that its interval has passed. A
            // forced call skips the check.
            if (!force) {
                if (!this.pollTimer.Update()) {
                    return;
                }
            }

            this.polledInstanceIds.Clear();
            SdlNative.GetJoysticks(this.polledInstanceIds);
            int deviceCount = this.polledInstanceIds.Count;
            bool anyChanged = false;

            // Check if any existing joysticks were removed
            for (int i = this.joysticks.Count - 1; i >= 0; i--) { // iterate backwards since this list can be changed
                uint sdlInstanceId = (uint)this.joysticks[i].InstanceId;
                if (!this.polledInstanceIds.Contains(sdlInstanceId)) {
                    this.RemoveJoystick(sdlInstanceId);
                    anyChanged = true;
                }
            }
            
            // Check if any new joysticks were attached
            for (int i = 0; i < deviceCount; i++) {
                uint sdlInstanceId = this.polledInstanceIds[i];
                int joystickIndex = base.IndexOfJoystickWithInstanceId((int)sdlInstanceId);
                if (joystickIndex < 0) {
                    this.AddJoystick(sdlInstanceId);
                    anyChanged = true;
                }
            }

            // The timer restarts after every pass that runs, forced ones included, so the next
            // unforced poll waits a full interval from this point.
            this.pollTimer.Start();
            // Subscribers hear once per poll, however many devices were added or removed.
            if (anyChanged && this.deviceChanged != null) {
                this.deviceChanged();
            }
        }

        /// <summary>
        /// Resumes and disposes each open device, then empties the table, so no entries remain
        /// after teardown.
        /// </summary>
        protected override void CloseJoysticks() {
            if (!handleJoysticks && !handleGamepads) {
                return;
            }

            for (int i = 0; i < this.joysticks.Count; i++) {
                JoystickDevice joystickDevice = this.joysticks[i];
                joystickDevice.Resume();
                joystickDevice.Dispose();
            }
            this.joysticks.Clear();
        }

        /// <summary>
        /// Empties SDL's event queue on each call, looping until PollEvent reports no more events.
        /// Each event is decoded into sdlEvent and then dispatched by type. Event types without a
        /// case are ignored.
        /// </summary>
        protected override void ProcessEvents() {
            NativeBuffer nativeBuffer = this.eventBuffer;
            while (SdlNative.PollEvent(nativeBuffer)) {
                // The raw bytes are copied out of the shared native buffer before dispatch,
                // because the next PollEvent overwrites that buffer.
                this.sdlEvent.ReadFrom(nativeBuffer);
                SdlNative.EventType eventType = this.sdlEvent.type;
                switch (eventType) {
                    case SdlNative.EventType.SDL_EVENT_GAMEPAD_AXIS_MOTION:
                        // Input handlers are stamped with ReInput.realTime at processing time, not
                        // with a time carried in the SDL event.
                        this.OnGamepadAxis(ref this.sdlEvent.gaxis, ReInput.realTime);
                        break;
                    
                    case SdlNative.EventType.SDL_EVENT_GAMEPAD_BUTTON_DOWN:
                    case SdlNative.EventType.SDL_EVENT_GAMEPAD_BUTTON_UP:
                        this.OnGamepadButton(ref this.sdlEvent.gbutton, ReInput.realTime);
                        break;
                    
                    case SdlNative.EventType.SDL_EVENT_GAMEPAD_REMAPPED:
                        this.OnGamepadRemapped(ref this.sdlEvent.gdevice);
                        break;

                    case SdlNative.EventType.SDL_EVENT_JOYSTICK_AXIS_MOTION:
                        this.OnJoystickAxis(ref this.sdlEvent.jaxis, ReInput.realTime);
                        break;

                    case SdlNative.EventType.SDL_EVENT_JOYSTICK_BUTTON_DOWN:
                    case SdlNative.EventType.SDL_EVENT_JOYSTICK_BUTTON_UP:
                        this.OnJoystickButton(ref this.sdlEvent.jbutton, ReInput.realTime);
                        break;

                    case SdlNative.EventType.SDL_EVENT_JOYSTICK_HAT_MOTION:
                        this.OnJoystickHat(ref this.sdlEvent.jhat, ReInput.realTime);
                        break;
                    
                    case SdlNative.EventType.SDL_EVENT_JOYSTICK_BALL_MOTION:
                        this.OnJoystickBall(ref this.sdlEvent.jball, ReInput.realTime);
                        break;
                    
                    case SdlNative.EventType.SDL_EVENT_JOYSTICK_ADDED:
                        this.OnJoystickAdded(ref this.sdlEvent.jdevice);
                        break;
                    
                    case SdlNative.EventType.SDL_EVENT_JOYSTICK_REMOVED:
                        this.OnJoystickRemoved(ref this.sdlEvent.jdevice);
                        break;
                    
                    case SdlNative.EventType.SDL_EVENT_GAMEPAD_ADDED:
                        this.OnGamepadAdded(ref this.sdlEvent.gdevice);
                        break;
                        
                    case SdlNative.EventType.SDL_EVENT_GAMEPAD_REMOVED:
                        this.OnGamepadRemoved(ref this.sdlEvent.gdevice);
                        break;
                }
            }
        }
        
        /// <summary>
        /// Adds extra gamepad mappings from GamepadMappingDatabase. Entries that SDL already knows
        /// by GUID are left alone, and a null database adds nothing.
        /// </summary>
        protected override void LoadGamepadMappings() {
            string[] gamepadmappings = global::GamepadMappingDatabase.GetMappings();
            if (gamepadmappings == null)
            {
                return;
            }

            for (int i = 0; i < gamepadmappings.Length; i++)
            {
                // An entry is used only if it is longer than 32 characters and its first comma
                // falls at index 32 or later. For example, a 32-character GUID followed by a comma
                // at index 32 passes, and its first 32 characters are parsed as the Guid.
                if (!string.IsNullOrEmpty(gamepadmappings[i]) && gamepadmappings[i].Length > MaxJoysticks && gamepadmappings[i].IndexOf(',') >= MaxJoysticks)
                {
                    // Skip mappings SDL already has
                    var guidStr = gamepadmappings[i].Substring(0, MaxJoysticks);
                    var guid = new Guid(guidStr);
                    string name = SdlNative.GetGamepadMappingForGuid(guid);
                    // If the lookup gives back anything other than an empty string, SDL already
                    // has a mapping for this GUID and the entry is skipped.
                    if (name != string.Empty) continue;
                    
                    SdlNative.AddGamepadMapping(gamepadmappings[i]);
                }
            }
        }

        /// <summary>
        /// Rejects a device whose name matches an entry in excludedDeviceNames, ignoring case. With
        /// the list empty, every device passes.
        /// </summary>
        protected override bool IsAllowed(global::ISdlDevice device) {

            // explicit exclusion check
            for (int i = 0; i < SDL3InputSource.excludedDeviceNames.Length; i++) {
                if (string.Equals(device.Name, SDL3InputSource.excludedDeviceNames[i], StringComparison.OrdinalIgnoreCase)) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Axis and other non-button elements go to the base class unchanged. Buttons are handled
        /// here and do not reach the base implementation.
        /// </summary>
        protected override void SendGamepadElementChangedEvent(int instanceId, ElementType elementType, byte gamepadElement, short value, double timestamp) {
            if (elementType != ElementType.Button) {
                base.SendGamepadElementChangedEvent(instanceId, elementType, gamepadElement, value, timestamp);
                return;
            }

            // Remap the face buttons according to their labels
            JoystickDevice joystickByInstanceId = base.GetJoystickByInstanceId(instanceId);
            // A button event for an unknown instance id, or for a device that is not a gamepad, is
            // dropped.
            if (joystickByInstanceId == null || joystickByInstanceId.Kind != DeviceKind.Gamepad) {
                return;
            }
            SdlNative.GamepadButton gamepadButton = (SdlNative.GamepadButton)gamepadElement;
            SdlNative.GamepadButtonLabel buttonLabel;
            // Each face button keeps its raw index unless SDL reports a label that matches a
            // listed case. For example, SOUTH with label B or CIRCLE becomes element 1, and EAST
            // with label A or SQUARE becomes 0. NORTH with X or SQUARE becomes 2, and WEST with Y
            // or CIRCLE becomes 3. Other buttons pass through as they are.
            switch (gamepadButton) {
                case SdlNative.GamepadButton.SDL_GAMEPAD_BUTTON_SOUTH:
                    buttonLabel = SdlNative.GetGamepadButtonLabel((IntPtr)(IntPtrWrapper)joystickByInstanceId.Handle, gamepadButton);
                    if (buttonLabel == SdlNative.GamepadButtonLabel.SDL_GAMEPAD_BUTTON_LABEL_B || buttonLabel == SdlNative.GamepadButtonLabel.SDL_GAMEPAD_BUTTON_LABEL_CIRCLE) {
                        gamepadElement = 1;
                        break;
                    }

                    break;
                case SdlNative.GamepadButton.SDL_GAMEPAD_BUTTON_EAST:

                    buttonLabel = SdlNative.GetGamepadButtonLabel((IntPtr)(IntPtrWrapper)joystickByInstanceId.Handle, gamepadButton);
                    if (buttonLabel == SdlNative.GamepadButtonLabel.SDL_GAMEPAD_BUTTON_LABEL_A || buttonLabel == SdlNative.GamepadButtonLabel.SDL_GAMEPAD_BUTTON_LABEL_SQUARE) {
                        gamepadElement = 0;
                        break;
                    }

                    break;
                case SdlNative.GamepadButton.SDL_GAMEPAD_BUTTON_NORTH:
                    buttonLabel = SdlNative.GetGamepadButtonLabel((IntPtr)(IntPtrWrapper)joystickByInstanceId.Handle, gamepadButton);

                    if (buttonLabel == SdlNative.GamepadButtonLabel.SDL_GAMEPAD_BUTTON_LABEL_X || buttonLabel == SdlNative.GamepadButtonLabel.SDL_GAMEPAD_BUTTON_LABEL_SQUARE) {
                        gamepadElement = 2;
                        break;
                    }

                    break;
                case SdlNative.GamepadButton.SDL_GAMEPAD_BUTTON_WEST:
                    buttonLabel = SdlNative.GetGamepadButtonLabel((IntPtr)(IntPtrWrapper)joystickByInstanceId.Handle, gamepadButton);

                    if (buttonLabel == SdlNative.GamepadButtonLabel.SDL_GAMEPAD_BUTTON_LABEL_Y || buttonLabel == SdlNative.GamepadButtonLabel.SDL_GAMEPAD_BUTTON_LABEL_CIRCLE) {
                        gamepadElement = 3;
                        break;
                    }

                    break;
            }

            // The value is written straight onto the device using the possibly remapped element
            // index.
            joystickByInstanceId.SetElementValue(elementType, gamepadElement, value, timestamp);
        }

        /// <summary>
        /// Opens the device through the gamepad API only if gamepads are handled and SDL classes it
        /// as a gamepad. In every other case it uses the joystick API. It returns null if the open
        /// fails or the device info cannot be built.
        /// </summary>
        private JoystickEntry CreateJoystickEntry(uint sdlInstanceId) {
            IntPtr intPtr;
            
            // Check if this is a gamepad and use the appropriate API
            bool isGamepad = handleGamepads && SdlNative.IsGamepad(sdlInstanceId);
            if (isGamepad) {
                intPtr = SdlNative.OpenGamepad(sdlInstanceId);
            } else {
                intPtr = SdlNative.OpenJoystick(sdlInstanceId);
            }
            
            // A zero pointer means SDL could not open the device. Nothing was opened, so there is
            // nothing to close.
            if (intPtr == IntPtr.Zero) {
                return null;
            }
            
            if (isGamepad) {
                NativeDeviceHandle gamepadHandle = new NativeDeviceHandle(intPtr);
                DeviceInfo gamepadInfo;
                // If the info cannot be built, the gamepad that was just opened is closed before
                // returning null, so the handle is not left open.
                if (gamepadHandle == null || (gamepadInfo = this.CreateGamepadInfo(gamepadHandle)) == null) {
                    SdlNative.CloseGamepad(intPtr);
                    return null;
                }
                // The gamepad name replaces the joystick-level name that CreateJoystickInfo set.
                gamepadInfo.Name = SdlNative.GetGamepadName((IntPtr)(IntPtrWrapper)gamepadHandle);
                return new GamepadEntry(gamepadHandle, gamepadInfo);
            }
            
            DeviceHandle joystickHandle = new DeviceHandle(intPtr);
            DeviceInfo structure;
            if (joystickHandle == null || (structure = SDL3InputSource.CreateJoystickInfo(joystickHandle)) == null) {
                SdlNative.CloseJoystick(intPtr);
                return null;
            }
            return new JoystickEntry(joystickHandle, structure);
        }

        /// <summary>
        /// Fills a DeviceInfo from SDL joystick queries on a valid handle, and returns null for a
        /// null or invalid one.
        /// </summary>
        private static DeviceInfo CreateJoystickInfo(DeviceHandle joystickHandle) {
            if (joystickHandle == null || !joystickHandle.IsValid) {
                return null;
            }

            IntPtr joystickPtr = (IntPtr)(IntPtrWrapper)joystickHandle;
            uint sdlInstanceId = SdlNative.GetJoystickID(joystickPtr);
            DeviceInfo info = new DeviceInfo() {
                InstanceId = (int)sdlInstanceId,
                IsGamepad = SdlNative.IsGamepad(sdlInstanceId),
                JoystickName = SdlNative.GetJoystickName(joystickPtr)
            };
            // Name starts equal to JoystickName. For gamepads it is later replaced by the gamepad
            // name.
            info.Name = info.JoystickName;
            info.Path = SdlNative.GetJoystickPath(joystickPtr);
            info.Serial = SdlNative.GetJoystickSerial(joystickPtr);
            info.JoystickGuid = SdlNative.GetJoystickGUID(joystickPtr);
            info.JoystickType = SdlNative.GetJoystickType(joystickPtr);
            info.FirmwareVersion = SdlNative.GetJoystickFirmwareVersion(joystickPtr);
            // The product id is passed first and the vendor id second.
            info.PidVid = new PidVid(SdlNative.GetJoystickProduct(joystickPtr), SdlNative.GetJoystickVendor(joystickPtr));
            return info;
        }

        /// <summary>
        /// Gets the joystick that underlies the gamepad and reuses CreateJoystickInfo for it. It
        /// returns null if either handle is invalid.
        /// </summary>
        private DeviceInfo CreateGamepadInfo(NativeDeviceHandle gamepadHandle) {
            if (gamepadHandle == null || !gamepadHandle.IsValid) {
                return null;
            }

            // The joystick behind the gamepad holds the device details
            DeviceHandle joystickHandle = new DeviceHandle(SdlNative.GetGamepadJoystick((IntPtr)(IntPtrWrapper)gamepadHandle));
            if (!joystickHandle.IsValid) {
                return null;
            }
            return SDL3InputSource.CreateJoystickInfo(joystickHandle);
        }

        /// <summary>
        /// Returns false if the id is already in the table or the device cannot be opened.
        /// Otherwise it stores the entry under the instance id and only then calls Initialize on
        /// it.
        /// </summary>
        private bool AddJoystick(uint sdlInstanceId) {
            if (base.GetJoystickByInstanceId((int)sdlInstanceId) != null) {
                return false;
            }
            
            // Get gamepad instance from SDL3
            JoystickEntry joystickEntry = this.CreateJoystickEntry(sdlInstanceId);
            if (joystickEntry == null) {
                return false;
            }
            // Store the gamepad instance
            this.joysticks.Add((int)sdlInstanceId, (JoystickDevice)joystickEntry);
            (joystickEntry).Initialize();
            return true;
        }

        /// <summary>
        /// Does nothing for an id that is not in the table.
        /// </summary>
        private void RemoveJoystick(uint sdlInstanceId) {
            int num = (int)sdlInstanceId;
            if (!this.joysticks.ContainsKey(num)) {
                return;
            }
            
            JoystickDevice value = this.joysticks.GetValue(num);
            // The device is resumed before its entry is removed from the table.
            value.Resume();
            this.joysticks.Remove(num);
        }

        /// <summary>
        /// Sends the raw axis value unchanged. It is ignored when joysticks are not handled.
        /// </summary>
        private void OnJoystickAxis(ref SdlNative.JoyAxisEvent axisEvent, double timestamp) {
            if (!handleJoysticks) {
                return;
            }
            
            // Joystick axis event (not gamepad)
            SendJoystickElementChangedEvent((int)axisEvent.which, 
                                             ElementType.Axis, 
                                             axisEvent.axis, 
                                             axisEvent.value, 
                                             timestamp);
        }

        /// <summary>
        /// The down flag is turned into 1 for pressed and 0 for released.
        /// </summary>
        private void OnJoystickButton(ref SdlNative.JoyButtonEvent buttonEvent, double timestamp) {
            if (!handleJoysticks) {
                return;
            }
            
            // Joystick button event (not gamepad)
            SendJoystickElementChangedEvent((int)buttonEvent.which, 
                                             ElementType.Button, 
                                             buttonEvent.button, 
                                             (short)((buttonEvent.down) ? 1 : 0), 
                                             timestamp);
        }

        private void OnJoystickHat(ref SdlNative.JoyHatEvent hatEvent, double timestamp) {
            if (!handleJoysticks) {
                return;
            }
            
            // Joystick hat event (not gamepad)
            SendJoystickElementChangedEvent((int)hatEvent.which, 
                                             ElementType.Hat, 
                                             hatEvent.hat, 
                                             hatEvent.value, 
                                             timestamp);
        }

        /// <summary>
        /// Ball motion is accepted and then discarded.
        /// </summary>
        private void OnJoystickBall(ref SdlNative.JoyBallEvent ballEvent, double timestamp) {
            if (!handleJoysticks) {
                return;
            }
            
            // Joystick ball events are not supported
        }

        /// <summary>
        /// Subscribers are notified even when AddJoystick returned false, for instance because the
        /// id was already present.
        /// </summary>
        private void OnJoystickAdded(ref SdlNative.JoyDeviceEvent deviceEvent) {
            if (!handleJoysticks) {
                return;
            }
            this.AddJoystick(deviceEvent.which);
            if (this.deviceChanged != null) {
                this.deviceChanged();
            }
        }

        private void OnJoystickRemoved(ref SdlNative.JoyDeviceEvent deviceEvent) {
            if (!handleJoysticks) {
                return;
            }
            this.RemoveJoystick(deviceEvent.which);
            if (this.deviceChanged != null) {
                this.deviceChanged();
            }
        }

        /// <summary>
        /// Gamepad axis events are ignored when gamepads are not handled.
        /// </summary>
        private void OnGamepadAxis(ref SdlNative.GamepadAxisEvent axisEvent, double timestamp) {
            if (!handleGamepads) {
                return;
            }
            // Axis indices of 6 or higher, or equal to -1, are dropped before dispatch.
            if (axisEvent.axis >= 6) {
                // Unknown gamepad element
                return;
            }
            if (axisEvent.axis == -1) {
                // Unknown gamepad element
                return;
            }
            this.SendGamepadElementChangedEvent((int)axisEvent.which, 
                                                 ElementType.Axis, 
                                                 axisEvent.axis, 
                                                 axisEvent.value, 
                                                 timestamp);
        }

        /// <summary>
        /// Button indices of 26 or higher, or equal to -1, are dropped. Surviving presses become 1
        /// and releases become 0.
        /// </summary>
        private void OnGamepadButton(ref SdlNative.GamepadButtonEvent buttonEvent, double timestamp) {
            if (!handleGamepads) {
                return;
            }
            if (buttonEvent.button >= 26) {
                // Unknown gamepad element
                return;
            }
            if (buttonEvent.button == -1) {
                // Unknown gamepad element
                return;
            }
            
            this.SendGamepadElementChangedEvent((int)buttonEvent.which, 
                                                 ElementType.Button, 
                                                 buttonEvent.button, 
                                                 (short)((buttonEvent.down) ? 1 : 0), 
                                                 timestamp);
        }

        /// <summary>
        /// Same flow as the joystick add path, but gated on gamepad handling. Subscribers are
        /// notified whatever the add result.
        /// </summary>
        private void OnGamepadAdded(ref SdlNative.GamepadDeviceEvent deviceEvent) {
            if (!handleGamepads) {
                return;
            }
            this.AddJoystick(deviceEvent.which);
            if (this.deviceChanged != null) {
                this.deviceChanged();
            }
        }

        private void OnGamepadRemoved(ref SdlNative.GamepadDeviceEvent deviceEvent) {
            if (!handleGamepads) {
                return;
            }
            this.RemoveJoystick(deviceEvent.which);
            if (this.deviceChanged != null) {
                this.deviceChanged();
            }
        }

        /// <summary>
        /// Remap events are received and no further action is taken.
        /// </summary>
        private void OnGamepadRemapped(ref SdlNative.GamepadDeviceEvent deviceEvent) {
            if (!handleGamepads) {
                return;
            }
            // Nothing to do when a gamepad is remapped
        }

        /// <summary>
        /// Only the first call marks the object disposed and passes on to the base Dispose.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (this.disposed) {
                return;
            }
            this.disposed = true;
            base.Dispose(disposing);
        }
    }
}
