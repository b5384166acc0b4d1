/*
 * Shared base for SDL input sources. It owns the map of open devices keyed by instance id and the
 * native event buffer, and runs a fixed lifecycle that subclasses complete through abstract hooks.
 * Construction only records which device kinds to handle; PostConstructor must then be called to
 * start SDL, load gamepad mappings, run a forced first device poll and allocate the buffer. Each
 * UpdateDevices call processes pending events and then polls for connection changes. Element
 * changes are routed to devices by instance id and kind. Dispose, or the finalizer, closes devices
 * and shuts SDL down at most once.
 */
using System;
using System.Collections.Generic;
using Rewired.Config;
using Rewired.Data;
using Rewired.Interfaces;
using Rewired.Utils.Classes.Data;
using UnityEngine;

namespace Rewired.InputSources.SDL
{
    [CustomObfuscation(rename = false)]
    [CustomClassObfuscation(renamePrivateMembers = true, renamePubIntMembers = false)]
    internal abstract class SDLInputSource : Rewired.Interfaces.IInputSource, System.IDisposable
    {
        public abstract event Action DeviceChangedEvent;

        //--------------------------------------------------------------------------------------------------------------

        protected readonly bool handleJoysticks;
        protected readonly bool handleGamepads;
        /// <summary>
        /// True only between a successful PostConstructor and disposal; UpdateDevices does nothing
        /// and GetJoysticks returns null while it is false.
        /// </summary>
        private bool ready;
        private readonly IndexedDictionary<int, global::JoystickDevice> joystickMap; // All joystick devices must be added to this. The instanceId of the device must be used as the key. Gamepads will be added here too.
        protected IndexedDictionary<int, global::JoystickDevice> joysticks { get { return joystickMap; } }
        private NativeBuffer nativeEventBuffer;
        protected NativeBuffer eventBuffer { get { return nativeEventBuffer; } }

        public bool initialized { get { return ready; } }

        //--------------------------------------------------------------------------------------------------------------
        // Constructor
        //--------------------------------------------------------------------------------------------------------------

        public SDLInputSource(UpdateLoopSetting updateLoop, bool handleJoysticks, bool handleGamepads, bool isAndroid, bool isWebGL)
        {
            this.handleJoysticks = handleJoysticks;
            this.handleGamepads = handleGamepads;
            joystickMap = new IndexedDictionary<int, global::JoystickDevice>();
        }

        /// <summary>
        /// A failure at any step resets ready, disposes this source and rethrows; this includes the
        /// exception raised here when InitializeSDL returns false. Because the buffer is allocated
        /// last, an early failure leaves it null, and Dispose skips it.
        /// </summary>
        protected virtual void PostConstructor()
        {
            try
            {
                if(!InitializeSDL())
                {
                    throw new System.Exception("Failed to initialize SDL!");
                }
                this.ready = true;

                if(handleGamepads)
                {
                    // Loaded before the forced first poll, so mappings are already in place when
                    // PollForJoystickChanges(true) runs.
                    LoadGamepadMappings();
                }

                // Initial joystick poll
                PollForJoystickChanges(true);

                // Allocate initial event buffer
                int eventBufferSize = GetEventBufferSize();
                nativeEventBuffer = new NativeBuffer(eventBufferSize);
            }
            catch
            {
                ready = false;
                this.Dispose();
                throw;
            }
        }
        
        #region IInputSource

        /// <summary>
        /// Both notifications always throw NotSupportedException; connection changes are picked up
        /// instead by PollForJoystickChanges during UpdateDevices.
        /// </summary>
        public void SystemDeviceConnected()
        {
            throw new System.NotSupportedException();
        }

        public void SystemDeviceDisconnected()
        {
            throw new System.NotSupportedException();
        }

        public virtual void Update()
        {
        }

        public virtual void UpdateDevices(UpdateLoopType updateLoop)
        {
            if(!ready) return;
            // Pending events are applied before the non-forced poll for connection changes.
            ProcessEvents();
            PollForJoystickChanges(false);
        }

        public virtual void UpdateFinished()
        {
        }

        /// <summary>
        /// Get the connected joysticks.
        /// </summary>
        public System.Collections.Generic.IList<T> GetJoysticks<T>() where T : class
        {
            // Returns null, not an empty list, before start or after disposal; when neither kind
            // is handled, the list is empty. Devices are kept only if connected, allowed by
            // IsAllowed and castable to T.
            if(!ready) return null;
            var list = new System.Collections.Generic.List<T>();
            if(handleJoysticks || handleGamepads)
            {
                for(int i = 0; i < joysticks.Count; i++)
                {
                    var j = joysticks[i];
                    if(!j.IsConnected) continue;
                    if(!IsAllowed(j)) continue;
                    T joystick = j as T;
                    if(joystick == null) continue;
                    list.Add(joystick);
                }
            }
            return list;
        }

        #endregion
        #region Joystick Management

        protected global::JoystickDevice GetJoystickByInstanceId(int instanceId)
        {
            global::JoystickDevice j;
            if(!joysticks.TryGetValue(instanceId, out j))
            {
                return null;
            }
            return j;
        }

        /// <summary>
        /// Get index of joystick, or -1 if it doesn't exist.
        /// </summary>
        protected int IndexOfJoystickWithInstanceId(int instanceId)
        {
            // Scans by position and compares each device's own InstanceId, then returns the
            // position in the indexed order rather than the map key.
            int count = joysticks.Count;
            for(int i = 0; i < count; i++)
            {
                if(joysticks[i].InstanceId == instanceId)
                {
                    // Found
                    return i;
                }
            }

            // Not found
            return -1;
        }

        #endregion

        //--------------------------------------------------------------------------------------------------------------
        //--------------------------------------------------------------------------------------------------------------

        protected virtual void SendJoystickElementChangedEvent(int instanceId, global::ElementType elementType, byte elementIndex, short value, double timestamp)
        {
            var j = GetJoystickByInstanceId(instanceId);
            // Unknown ids and devices whose kind is not Joystick are dropped silently; the gamepad
            // path below applies the same rule for Gamepad.
            if(j == null || j.DeviceKind != global::DeviceKind.Joystick) return;
            j.SetElement(elementType, elementIndex, value, timestamp);
        }

        protected virtual void SendGamepadElementChangedEvent(int instanceId, global::ElementType elementType, byte gamepadElement, short value, double timestamp)
        {
            var j = GetJoystickByInstanceId(instanceId);
            if(j == null || j.DeviceKind != global::DeviceKind.Gamepad) return;
            j.SetElement(elementType, gamepadElement, value, timestamp);
        }

        //--------------------------------------------------------------------------------------------------------------
        // Disposal
        //--------------------------------------------------------------------------------------------------------------
        
        private bool disposed;

        public void Dispose()
        {
            Dispose(true);
            // Cleanup has already run, so the finalizer is not needed.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Finalizer
        /// </summary>
        ~SDLInputSource()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The disposed flag makes repeat calls no-ops. The buffer and open devices are
            // released only on the Dispose() path, while the finalizer path still calls
            // DeinitializeSDL.
            if(disposed) return;
            if(disposing)
            {
                // Dispose managed resources
                if(nativeEventBuffer != null) nativeEventBuffer.Dispose();
                this.CloseJoysticks();
            }
            DeinitializeSDL();
            ready = false;
            disposed = true;
        }
        
        // Other methods
        
		protected abstract int GetEventBufferSize();
		protected abstract bool InitializeSDL();
		protected abstract void DeinitializeSDL();
		protected abstract int GetSDLJoystickCount();
		protected abstract int GetGamepadCount();
		protected abstract void PollForJoystickChanges(bool force);
		protected abstract void CloseJoysticks();
		protected abstract void ProcessEvents();
		protected abstract void LoadGamepadMappings();
		protected abstract bool IsAllowed(global::ISdlDevice device);
    }
}
