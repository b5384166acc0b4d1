/*
 * Exposes joystick devices from a LinuxDeviceManager as an input source. When the manager raises
 * its change event, the cached joystick list is refreshed and then DeviceChangedEvent is raised.
 * Update drives the manager, while UpdateDevices and UpdateFinished pass each per-frame step to
 * every cached device.
 */
using System;
using System.Collections.Generic;
using Rewired;
using Rewired.Interfaces;

class JoystickSource : IInputSource, IDisposable {
	private LinuxDeviceManager deviceManager;
	private List<IButtonSource> joysticks;
	private bool disposed;

	public JoystickSource(global::Rewired.Data.ConfigVars config, bool option1, bool option2, bool option3, bool option4) {
		// If the manager cannot be built, Dispose runs with a null manager, so it only marks the
		// object disposed and suppresses finalization before the exception propagates.
		try {
			this.deviceManager = new LinuxDeviceManager(config, option4);
		} catch (Exception) {
			this.Dispose();
			throw;
		}
		this.deviceManager.DevicesChangedEvent += this.OnDevicesChanged;
		this.RefreshJoysticks();
	}

	private event Action deviceChanged;


	public event Action DeviceChangedEvent {
		add {
			this.deviceChanged += value;
		}
		remove {
			this.deviceChanged -= value;
		}
	}

	[CustomObfuscation(rename = false)]
	public void SystemDeviceConnected() {
		throw new NotSupportedException();
	}

	[CustomObfuscation(rename = false)]
	public void SystemDeviceDisconnected() {
		throw new NotSupportedException();
	}

	[CustomObfuscation(rename = false)]
	public void Update() {
		this.deviceManager.Update();
	}

	[CustomObfuscation(rename = false)]
	public void UpdateDevices(UpdateLoopType updateLoop) {
		for (int i = 0; i < this.joysticks.Count; i++) {
			this.joysticks[i].ProcessUpdate(updateLoop);
		}
	}

	[CustomObfuscation(rename = false)]
	public void UpdateFinished() {
		for (int i = 0; i < this.joysticks.Count; i++) {
			IButtonSource device = this.joysticks[i];
			if (device != null) {
				device.Start();
			}
		}
	}

	[CustomObfuscation(rename = false)]
	public IList<T> GetJoysticks<T>() where T : class {
		// Returns null unless the cached list implements IList<T>, which for a List<IButtonSource>
		// means T must be IButtonSource.
		return this.joysticks as IList<T>;
	}

	private void RefreshJoysticks() {
		this.joysticks = this.deviceManager.GetJoysticks();
	}

	private void OnDevicesChanged() {
		// The list is refreshed before handlers run, so they see the new devices.
		this.RefreshJoysticks();
		if (this.deviceChanged != null) {
			this.deviceChanged();
		}
	}

	public void Dispose() {
		this.ReleaseResources(true);
		GC.SuppressFinalize(this);
	}

	~JoystickSource() {
		this.ReleaseResources(false);
	}

	protected virtual void ReleaseResources(bool disposing) {
		if (this.disposed) {
			return;
		}
		// The manager is released only on an explicit Dispose, not from the finalizer, and the
		// disposed flag makes repeat calls do nothing.
		if (disposing && this.deviceManager != null) {
			this.deviceManager.Dispose();
		}
		this.disposed = true;
	}
}
