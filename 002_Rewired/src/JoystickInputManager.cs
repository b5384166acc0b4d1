/// <summary>
/// Tracks the joysticks an input source reports, keeps their ids across rescans and reconnects, and
/// copies their mapped axis and button values into controller data on request. The constructor
/// creates the source through the abstract factory and subscribes to its device-change event; when
/// joystick ids are enabled, Initialize creates the id cache and does the first device scan. A
/// device change only sets a refresh flag. The next Update rescans, matches new devices against the
/// previous list and then the cache, gives fresh ids to the rest, and raises disconnect and then
/// connect events. Each Update then has the source update its devices, reads each device's values
/// through its hardware map, and finishes the source update; UpdateControllerData later copies
/// those values out by input manager id.
/// </summary>
internal abstract class JoystickInputManager : Rewired.PlatformInputManager
{
	internal const bool DefaultEnabled = true;
	private Rewired.Interfaces.IInputSource _source;
	/// <summary>
	/// Current device wrappers, sorted by inputManagerId after each rescan; null until the first
	/// scan.
	/// </summary>
	private global::System.Collections.Generic.List<global::JoystickInputManager.JoystickDevice> _joysticks;
	/// <summary>
	/// Number of wrappers built in the last scan; the loops use it as their bound instead of
	/// _joysticks.Count.
	/// </summary>
	private int _deviceCount;
	/// <summary>
	/// Remembers ids of devices seen before so a reconnected device can get its old ids back. Only
	/// created when joystick ids are enabled.
	/// </summary>
	private global::JoystickInputManager.JoystickRecordCache _joystickIdCache;
	/// <summary>
	/// Set by device-change notifications and cleared by Refresh, so many notifications within one
	/// frame cause a single rescan in the next Update.
	/// </summary>
	private bool _joystickCheckMustBeRefreshed;
	/// <summary>
	/// Created once in the constructor, so GetInputDataUpdateDelegate hands out the same delegate
	/// instance on every call.
	/// </summary>
	private global::System.Action<int, Rewired.ControllerDataUpdater> updateControllerData_del;
	private Rewired.PlatformInputManager _primaryInputManager;
	private readonly bool useJoystickIds;
	private readonly bool useControllerLayouts;
	private readonly bool produceJoystickSnapshotEvents;
	private readonly global::System.Func<Rewired.BridgedControllerHWInfo, Rewired.HardwareJoystickMap_InputManager> GetDefaultHardwareJoystickMap;
	private readonly global::System.Func<int> GetUnusedRewiredSystemId;

	protected abstract global::Rewired.Interfaces.IInputSource CreateInputSource(global::Rewired.Config.UpdateLoopSetting updateLoopSetting, bool handleJoysticks, bool handleGamepads, bool pollForJoysticks, bool listenForJoysticks);

	public JoystickInputManager(global::Rewired.Data.ConfigVars configVars, global::System.Func<global::Rewired.BridgedControllerHWInfo, global::Rewired.HardwareJoystickMap_InputManager> GetDefaultHardwareJoystickMap, global::System.Func<int> GetUnusedRewiredSystemId, bool useJoystickIds, bool useControllerLayouts, bool produceJoystickSnapshotEvents)
	{
		// If any step fails, OnDestroy releases whatever was already set up and the exception is
		// rethrown. OnDestroy checks _joysticks and _source for null, so it can run on a
		// half-built object.
		try
		{
			this.GetDefaultHardwareJoystickMap = GetDefaultHardwareJoystickMap;
			this.GetUnusedRewiredSystemId = GetUnusedRewiredSystemId;
			this.useJoystickIds = useJoystickIds;
			this.useControllerLayouts = useControllerLayouts;
			this.produceJoystickSnapshotEvents = produceJoystickSnapshotEvents;
			// This manager serves as its own primary input manager.
			this._primaryInputManager = this;
			this._source = CreateInputSource(configVars.updateLoop, useJoystickIds, useJoystickIds, useControllerLayouts, produceJoystickSnapshotEvents);
			this.updateControllerData_del = UpdateControllerData;
			// Subscribed last, so a change notification can only arrive once the source and the
			// delegate exist.
			this._source.DeviceChangedEvent += OnSourceDeviceChanged;
		}
		catch (global::System.Exception)
		{
			OnDestroy();
			throw;
		}
	}

	public override int deviceCount
	{
		get
		{
			return _deviceCount;
		}
	}

	public override global::Rewired.PlatformInputManager primaryInputManager
	{
		get
		{
			return _primaryInputManager;
		}
	}

	public override global::Rewired.Interfaces.IInputSource inputSource
	{
		get
		{
			return _source;
		}
	}

	[global::Rewired.CustomObfuscation(rename = false)]
	public override void Initialize()
	{
		// The cache has to exist before the first scan, because id assignment reads and writes it.
		// Without joystick ids no scan happens and the device list stays empty.
		if (useJoystickIds)
		{
			_joystickIdCache = new global::JoystickInputManager.JoystickRecordCache();
			Refresh_Hardware();
		}
	}

	[global::Rewired.CustomObfuscation(rename = false)]
	public override void Update(global::Rewired.UpdateLoopType updateLoop)
	{
		// The source updates every frame, even when joystick ids are off and the rest of this
		// method is skipped.
		if (_source != null)
		{
			_source.Update();
		}
		if (!useJoystickIds)
		{
			return;
		}
		// A pending rescan runs before any device is read, so this frame's values come from the
		// current device list.
		if (_joystickCheckMustBeRefreshed)
		{
			Refresh();
		}
		if (_source != null)
		{
			// Each device gets the current update loop before the source updates its devices.
			for (int i = 0; i < _deviceCount; i++)
			{
				global::JoystickInputManager.JoystickDevice joystick = _joysticks[i];
				if (joystick != null)
				{
					joystick.platformDevice.SetScratchpad(updateLoop);
				}
			}
			_source.UpdateDevices(updateLoop);
		}
		// Copies each device's raw state into its mapped axis and button arrays. It runs after the
		// source updates and before UpdateFinished.
		UpdateJoysticks();
		if (_source != null)
		{
			_source.UpdateFinished();
			// After the source finishes its update, each platform device has Initialize called on
			// it.
			for (int j = 0; j < _deviceCount; j++)
			{
				global::JoystickInputManager.JoystickDevice joystick2 = _joysticks[j];
				if (joystick2 != null)
				{
					joystick2.platformDevice.Initialize();
				}
			}
		}
		_ = useControllerLayouts;
	}

	[global::Rewired.CustomObfuscation(rename = false)]
	public override void OnDestroy()
	{
		// Deactivates every platform device still held, then disposes the source. Both steps are
		// skipped when their field is null.
		if (_joysticks != null)
		{
			int count = _joysticks.Count;
			for (int i = 0; i < count; i++)
			{
				if (_joysticks[i] != null)
				{
					global::JoystickDevice device = _joysticks[i].platformDevice;
					if (device != null)
					{
						device.Deactivate();
					}
				}
			}
		}
		if (_source != null)
		{
			((global::System.IDisposable)_source).Dispose();
		}
	}

	[global::Rewired.CustomObfuscation(rename = false)]
	public override global::System.Action<int, Rewired.ControllerDataUpdater> GetInputDataUpdateDelegate()
	{
		return updateControllerData_del;
	}

	[global::Rewired.CustomObfuscation(rename = false)]
	public override void UpdateControllerData(int inputManagerId, Rewired.ControllerDataUpdater data)
	{
		if (!useJoystickIds)
		{
			return;
		}
		for (int i = 0; i < _deviceCount; i++)
		{
			if (_joysticks[i].inputManagerId == inputManagerId)
			{
				_joysticks[i].FillData(data);
				break;
			}
		}
	}

	[global::Rewired.CustomObfuscation(rename = false)]
	public override void SystemDeviceConnected()
	{
		// Only marks a rescan for the next Update; the device list is not changed here.
		if (useJoystickIds)
		{
			_joystickCheckMustBeRefreshed = true;
		}
		if (_SystemDeviceConnectedEvent != null)
		{
			_SystemDeviceConnectedEvent();
		}
	}

	[global::Rewired.CustomObfuscation(rename = false)]
	public override void SystemDeviceDisconnected()
	{
		// A disconnect also just flags a rescan; the removed device is found by comparing the old
		// and new lists during Refresh.
		if (useJoystickIds)
		{
			_joystickCheckMustBeRefreshed = true;
		}
		if (_SystemDeviceDisconnectedEvent != null)
		{
			_SystemDeviceDisconnectedEvent();
		}
	}

	[global::Rewired.CustomObfuscation(rename = false)]
	public override void SetUnityJoystickId(int joystickId, int unityJoystickId)
	{
		_ = useJoystickIds;
	}

	[global::Rewired.CustomObfuscation(rename = false)]
	public override Rewired.Interfaces.IUnifiedMouseSource GetUnifiedMouseSource()
	{
		return null;
	}

	[global::Rewired.CustomObfuscation(rename = false)]
	public override Rewired.Interfaces.IUnifiedKeyboardSource GetUnifiedKeyboardSource()
	{
		return null;
	}

	private void Refresh_Hardware()
	{
		// The initial scan takes every joystick the source currently reports.
		Refresh_Joysticks(RetrieveAllHardwareJoysticks());
	}

	private void Refresh_Joysticks(global::System.Collections.Generic.IList<global::JoystickDevice> platformJoysticks)
	{
		// Builds a fresh list of wrappers and keeps the old list and count so ids can be carried
		// over and connect and disconnect events worked out. Null entries from the source are
		// skipped, so num can be lower than platformJoysticks.Count.
		int num = 0;
		global::System.Collections.Generic.List<global::JoystickInputManager.JoystickDevice> joysticks = _joysticks;
		int deviceCount = _deviceCount;
		_joysticks = new global::System.Collections.Generic.List<global::JoystickInputManager.JoystickDevice>();
		int count = platformJoysticks.Count;
		for (int i = 0; i < count; i++)
		{
			if (platformJoysticks[i] != null)
			{
				global::JoystickDevice device = platformJoysticks[i];
				global::JoystickInputManager.JoystickDevice joystick = new global::JoystickInputManager.JoystickDevice(inputSourceType, device, GetDefaultHardwareJoystickMap);
				// The device is activated before InitializeDevice, and InitializeDevice reads its
				// state once. InitializeDevice also allocates the value arrays that CopyStateFrom
				// later needs during id matching.
				device.Activate();
				joystick.InitializeDevice();
				_joysticks.Add(joystick);
				num++;
			}
		}
		_deviceCount = num;
		// Matching and id assignment run before any event, so every event below carries the
		// device's final ids.
		AssignJoystickIds(deviceCount, num, joysticks, _joysticks);
		for (int j = 0; j < num; j++)
		{
			if (_UpdateControllerInfoEvent != null)
			{
				_UpdateControllerInfoEvent(new Rewired.UpdateControllerInfoEventArgs((Rewired.Interfaces.IInputManagerJoystickPublic)_joysticks[j]));
			}
		}
		// Disconnect events go out first, for old devices whose DeviceInstanceGuid is absent from
		// the new list, and connect events follow. On the first scan the old list is null: the
		// disconnect pass returns at once and every new device raises a connect event.
		CheckAndProduceDeviceEvents(joysticks, _joysticks, false);
		CheckAndProduceDeviceEvents(_joysticks, joysticks, true);
	}

	private void UpdateJoysticks()
	{
		for (int i = 0; i < _deviceCount; i++)
		{
			global::JoystickInputManager.JoystickDevice joystick = _joysticks[i];
			if (joystick != null)
			{
				joystick.Update();
			}
		}
	}

	private global::System.Collections.Generic.IList<global::JoystickDevice> RetrieveAllHardwareJoysticks()
	{
		// Returns whatever list the source gives; entries may be null, and Refresh_Joysticks skips
		// those.
		return _source.GetJoysticks<global::JoystickDevice>();
	}

	private void AssignJoystickIds(int oldDeviceCount, int newDeviceCount, global::System.Collections.Generic.List<global::JoystickInputManager.JoystickDevice> oldJoysticks, global::System.Collections.Generic.List<global::JoystickInputManager.JoystickDevice> newJoysticks)
	{
		// Sorting by SortKey first decides which device wins when several could claim the same old
		// id, and in which order fresh ids are handed out.
		if (newDeviceCount > 0)
		{
			newJoysticks.Sort(new global::System.Comparison<global::JoystickInputManager.JoystickDevice>(global::JoystickInputManager.JoystickDevice.CompareBySortKey));
		}
		// Ids are looked up in this order: previous list by exact key, previous list by
		// approximate key, cache by exact key, cache by approximate key. Each pass only looks at
		// devices still at -1, so an exact match always beats an approximate one.
		if (oldDeviceCount > 0 && newDeviceCount > 0)
		{
			FindJoystickIdMatches(newDeviceCount, newJoysticks, oldDeviceCount, oldJoysticks, global::JoystickInputManager.JoystickRecordCache.MatchMode.Exact);
			FindJoystickIdMatches(newDeviceCount, newJoysticks, oldDeviceCount, oldJoysticks, global::JoystickInputManager.JoystickRecordCache.MatchMode.Approximate);
		}
		SearchJoystickIdCache(newDeviceCount, newJoysticks, global::JoystickInputManager.JoystickRecordCache.MatchMode.Exact);
		SearchJoystickIdCache(newDeviceCount, newJoysticks, global::JoystickInputManager.JoystickRecordCache.MatchMode.Approximate);
		for (int i = 0; i < newDeviceCount; i++)
		{
			global::JoystickInputManager.JoystickDevice joystick = newJoysticks[i];
			if (joystick == null || joystick.inputManagerId >= 0)
			{
				continue;
			}
			// Devices nothing matched get the lowest free input manager id and a new system id,
			// and are recorded in the cache.
			joystick.inputManagerId = GetUnusedInputManagerId(newJoysticks);
			joystick.rewiredId = GetUnusedRewiredSystemId();
			_joystickIdCache.AddOrUpdateRecord(joystick);
		}
		// Leaves the list in inputManagerId order, so index order follows id order. List.Sort is
		// not stable, but two assigned devices never share an inputManagerId.
		newJoysticks.Sort(new global::System.Comparison<global::JoystickInputManager.JoystickDevice>(global::JoystickInputManager.JoystickDevice.CompareByInputManagerId));
	}

	/// <summary>
	/// Linear scan over the list, skipping null entries. Returns true when no entry holds the id.
	/// </summary>
	private bool IsInputManagerIdFree(global::System.Collections.Generic.List<global::JoystickInputManager.JoystickDevice> joysticks, int inputManagerId)
	{
		int count = joysticks.Count;
		for (int i = 0; i < count; i++)
		{
			if (joysticks[i] != null && joysticks[i].inputManagerId == inputManagerId)
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Returns the smallest id that is zero or more and held by no entry. Example: ids {0, 1, 3,
	/// -1} give 2. The scan repeats for each candidate, so the cost grows with the square of the
	/// list length.
	/// </summary>
	private int GetUnusedInputManagerId(global::System.Collections.Generic.List<global::JoystickInputManager.JoystickDevice> joysticks)
	{
		int num = 0;
		while (true)
		{
			bool flag = false;
			int count = joysticks.Count;
			for (int i = 0; i < count; i++)
			{
				if (joysticks[i] != null && joysticks[i].inputManagerId == num)
				{
					flag = true;
					break;
				}
			}
			if (!flag)
			{
				break;
			}
			num++;
		}
		return num;
	}

	/// <summary>
	/// Tells whether some entry of the new list already holds this system id. This keeps one old id
	/// from going to two new devices. Devices not yet assigned hold -1.
	/// </summary>
	private bool IsJoystickAlreadyMatched(global::System.Collections.Generic.List<global::JoystickInputManager.JoystickDevice> joysticks, int rewiredId)
	{
		if (joysticks == null)
		{
			return false;
		}
		for (int i = 0; i < joysticks.Count; i++)
		{
			if (joysticks[i].rewiredId == rewiredId)
			{
				return true;
			}
		}
		return false;
	}

	private void FindJoystickIdMatches(int newJoystickCount, global::System.Collections.Generic.List<global::JoystickInputManager.JoystickDevice> newJoysticks, int oldJoystickCount, global::System.Collections.Generic.List<global::JoystickInputManager.JoystickDevice> oldJoysticks, global::JoystickInputManager.JoystickRecordCache.MatchMode matchMode)
	{
		// The required score is 2 in exact mode and 1 in approximate mode. A score of 2 needs the
		// same system id, or equal element counts and the same DeviceInstanceGuid; a score of 1
		// accepts equal counts and the same DeviceHashGuid.
		int num = ((matchMode == global::JoystickInputManager.JoystickRecordCache.MatchMode.Exact) ? 2 : 1);
		for (int i = 0; i < newJoystickCount; i++)
		{
			global::JoystickInputManager.JoystickDevice joystick = newJoysticks[i];
			if (joystick == null || joystick.inputManagerId >= 0)
			{
				continue;
			}
			for (int j = 0; j < oldJoystickCount; j++)
			{
				global::JoystickInputManager.JoystickDevice joystick2 = oldJoysticks[j];
				// The first old device that is free and scores high enough wins. Because the new
				// list was sorted by SortKey, lower keys pick first.
				if (joystick2 != null && !IsJoystickAlreadyMatched(newJoysticks, joystick2.rewiredId) && joystick.ComputeMatchScore(joystick2) >= num)
				{
					// Takes over both ids and the last values of the old device, then writes the
					// cache entry for the new device.
					joystick.CopyStateFrom(joystick2);
					_joystickIdCache.AddOrUpdateRecord(joystick);
					break;
				}
			}
		}
	}

	private void SearchJoystickIdCache(int newJoystickCount, global::System.Collections.Generic.List<global::JoystickInputManager.JoystickDevice> newJoysticks, global::JoystickInputManager.JoystickRecordCache.MatchMode matchMode)
	{
		for (int i = 0; i < newJoystickCount; i++)
		{
			global::JoystickInputManager.JoystickDevice joystick = newJoysticks[i];
			if (joystick == null || joystick.inputManagerId >= 0)
			{
				continue;
			}
			global::JoystickInputManager.JoystickRecordCache.JoystickRecord record = null;
			int inputManagerId;
			// FindMatchingRecords yields lazily. The loop is left before the cache is written, so
			// the record list never changes while it is being walked.
			foreach (global::JoystickInputManager.JoystickRecordCache.JoystickRecord item in _joystickIdCache.FindMatchingRecords(joystick, matchMode))
			{
				// Skips records whose system id another new device already took, and records that
				// hold no input manager id.
				if (!IsJoystickAlreadyMatched(newJoysticks, item.RewiredId) && item.InputManagerId >= 0)
				{
					record = item;
					break;
				}
			}
			if (record != null)
			{
				inputManagerId = record.InputManagerId;
				// A cached input manager id can already be held by a device matched earlier in
				// this scan. Example: the record holds 0, but a device from the previous list kept
				// 0, so this device gets the lowest free id and the record is updated to match.
				if (!IsInputManagerIdFree(newJoysticks, inputManagerId))
				{
					inputManagerId = GetUnusedInputManagerId(newJoysticks);
					record.InputManagerId = inputManagerId;
				}
				joystick.inputManagerId = inputManagerId;
				joystick.rewiredId = record.RewiredId;
				_joystickIdCache.AddOrUpdateRecord(joystick);
			}
		}
	}

	private void Refresh()
	{
		// Device-change path: rescans, then clears the flag so the next Update does not rescan
		// again.
		global::System.Collections.Generic.IList<global::JoystickDevice> platformJoysticks = RetrieveAllHardwareJoysticks();
		Refresh_Joysticks(platformJoysticks);
		_joystickCheckMustBeRefreshed = false;
	}

	private void CheckAndProduceDeviceEvents(global::System.Collections.Generic.List<global::JoystickInputManager.JoystickDevice> deviceList, global::System.Collections.Generic.List<global::JoystickInputManager.JoystickDevice> otherDeviceList, bool connected)
	{
		// Reports every non-null entry of deviceList whose DeviceInstanceGuid appears nowhere in
		// otherDeviceList. With connected set to false the caller passes the old list first, so
		// only removed devices are reported.
		if (deviceList == null)
		{
			return;
		}
		// deviceList is non-null past the early return, so num is simply its count.
		// otherDeviceList may be null, and then every entry is reported.
		int num = ((deviceList != null) ? deviceList.Count : 0);
		int num2 = ((otherDeviceList != null) ? otherDeviceList.Count : 0);
		for (int i = 0; i < num; i++)
		{
			global::JoystickInputManager.JoystickDevice val = deviceList[i];
			if (val == null)
			{
				continue;
			}
			bool flag = false;
			if (otherDeviceList != null)
			{
				for (int j = 0; j < num2; j++)
				{
					global::JoystickInputManager.JoystickDevice val2 = otherDeviceList[j];
					if (val2 != null && val.DeviceInstanceGuid == val2.DeviceInstanceGuid)
					{
						flag = true;
						break;
					}
				}
			}
			if (!flag)
			{
				DoDeviceEvent(deviceList[i], connected);
			}
		}
	}

	private void DoDeviceEvent(global::JoystickInputManager.JoystickDevice joystick, bool connected)
	{
		// A connect sends a full bridged description of the controller. A disconnect sends only
		// its system id.
		if (connected)
		{
			if (_DeviceConnectedEvent != null)
			{
				_DeviceConnectedEvent(joystick.ToBridgedController());
			}
		}
		else if (_DeviceDisconnectedEvent != null)
		{
			_DeviceDisconnectedEvent(joystick.ToControllerDisconnectedEventArgs());
		}
	}

	private void OnSourceDeviceChanged()
	{
		if (useJoystickIds)
		{
			// Flags a rescan and then raises the system-connected path for every source change,
			// whether a device came or went.
			_joystickCheckMustBeRefreshed = true;
		}
		SystemDeviceConnected();
	}

	/// <summary>
	/// Wraps one platform device: it copies the device's identity and element counts at
	/// construction, resolves a hardware map in InitializeDevice, and each Update turns raw state
	/// into mapped axis and button values. Both ids start at -1, meaning unassigned, until id
	/// matching sets them.
	/// </summary>
	private class JoystickDevice : Rewired.Interfaces.IInputManagerJoystick, Rewired.Interfaces.IInputManagerJoystickPublic
	{
		public readonly Rewired.InputSource InputSourceType;

		private int _rewiredId;

		private int _inputManagerId;

		private global::System.Guid _hardwareGuid;

		private string _controllerName;

		public readonly global::JoystickDevice platformDevice;

		public readonly Rewired.InputSources.SDL.SDLDeviceType SdlDeviceKind;

		public readonly string ProductName;

		public readonly string CustomName;

		public readonly int ProductId;

		public readonly int ProductRevision;

		public readonly global::System.Guid DeviceInstanceGuid;

		public readonly global::System.Guid PersistentDeviceGuid;

		public readonly Rewired.PidVid PidVid;

		/// <summary>
		/// SHA-1 based GUID built from the product name and product GUID. It is the approximate
		/// matching key, so two devices with the same name and product share it.
		/// </summary>
		private global::System.Guid _deviceHashGuid;

		public readonly int SortKey;

		/// <summary>
		/// Mapped axis count. InitializeDevice sets it and then replaces it with the map's count
		/// when a map is found. It sizes _axisValues and must equal the data object's count in
		/// FillData.
		/// </summary>
		private int _axisCount;

		/// <summary>
		/// Mapped button count. At first it is the device's buttons plus eight per hat, and it is
		/// replaced by the map's count when a map is found.
		/// </summary>
		private int _buttonCount;

		public readonly int AxisCount;

		public readonly int ButtonCount;

		public readonly int HatCount;

		public readonly int HardwareAxisCount;

		public readonly int HardwareButtonCount;

		public readonly int HardwareHatCount;

		public readonly bool IsBluetooth;

		public readonly bool SupportsVibration;

		public readonly int LocalVibrationMotorCount;

		private float[] _axisValues;

		private bool[] _buttonValues;

		private Rewired.HardwareJoystickMap_InputManager _hardwareMap;

		private global::System.Func<Rewired.BridgedControllerHWInfo, Rewired.HardwareJoystickMap_InputManager> _getDefaultHardwareMap;

		/// <summary>
		/// Set when the resolved map has an empty GUID. The bridged controller then gets generic
		/// hat button slots.
		/// </summary>
		private bool _useUnknownControllerHats;

		/// <summary>
		/// Latches true the first time the platform device reports input, and rescans carry it over
		/// through CopyStateFrom.
		/// </summary>
		private bool _hasReceivedInput;

		private Rewired.Controller.Extension _extension;

		public global::System.Guid HardwareGuid => _hardwareGuid;

		public string ControllerName => _controllerName;

		public global::System.Guid DeviceHashGuid => _deviceHashGuid;

		public int rewiredId
		{
			get
			{
				return _rewiredId;
			}
			set
			{
				_rewiredId = value;
			}
		}

		public int inputManagerId
		{
			get
			{
				return _inputManagerId;
			}
			set
			{
				_inputManagerId = value;
			}
		}

		public string name
		{
			get
			{
				return _controllerName;
			}
		}

		/// <summary>
		/// Null while no input manager id is assigned (-1); otherwise the input manager id widened
		/// to long.
		/// </summary>
		public global::System.Nullable<long> systemId
		{
			get
			{
				if (_inputManagerId < 0)
				{
					return default(global::System.Nullable<long>);
				}
				return _inputManagerId;
			}
		}

		public int unityId
		{
			get
			{
				return 0;
			}
		}

		public global::System.Guid instanceGuid
		{
			get
			{
				return DeviceInstanceGuid;
			}
		}

		public global::System.Guid persistentGuid
		{
			get
			{
				return PersistentDeviceGuid;
			}
		}

		public global::Rewired.Controller.Extension extension
		{
			get
			{
				return _extension;
			}
			set
			{
				_extension = value;
			}
		}

		[global::Rewired.CustomObfuscation(rename = false)]
		public void SetVibration(float amount, int motorIndex)
		{
			// Forwards the motor index and amount to the platform device.
			platformDevice.SetRepeat(motorIndex, amount, false);
		}

		[global::Rewired.CustomObfuscation(rename = false)]
		public void StopVibration()
		{
			platformDevice.Pause();
		}

		public JoystickDevice(Rewired.InputSource inputSourceType, global::JoystickDevice device, global::System.Func<Rewired.BridgedControllerHWInfo, Rewired.HardwareJoystickMap_InputManager> GetDefaultHardwareJoystickMap)
		{
			this.InputSourceType = inputSourceType;
			this.platformDevice = device;
			this.DeviceInstanceGuid = device.instanceGuid;
			this.PersistentDeviceGuid = device.productGuid;
			this.ProductName = device.productName;
			this.CustomName = device.customName;
			this.PidVid = device.pidVid;
			this.ProductId = device.productId;
			this.ProductRevision = device.productRevision;
			this.SdlDeviceKind = device.deviceType;
			this.SortKey = device.sortKey;
			this.HardwareAxisCount = device.hardwareAxisCount;
			this.HardwareButtonCount = device.hardwareButtonCount;
			this.HardwareHatCount = device.hardwareHatCount;
			this.AxisCount = device.axisCount;
			this.ButtonCount = device.buttonCount;
			this.HatCount = device.hatCount;
			this.IsBluetooth = device.isBluetooth;
			this.SupportsVibration = device.supportsVibration;
			this.LocalVibrationMotorCount = device.localVibrationMotorCount;
			this.extension = device.extension;
			this._getDefaultHardwareMap = GetDefaultHardwareJoystickMap;
			_inputManagerId = -1;
			this._rewiredId = -1;
		}

		public void InitializeDevice()
		{
			// Must run before Update, FillData or CopyStateFrom, since the value arrays are null
			// until it runs. The hash depends only on the product name and product GUID, not on
			// the device instance.
			this._deviceHashGuid = Rewired.Utils.MiscTools.CreateGuidHashSHA1(this.ProductName + this.PidVid.ToProductGuid().ToString());
			_axisCount = AxisCount;
			// Example: 12 buttons and 1 hat give 12 + 8 = 20. This holds only when no hardware map
			// is found, because CreateDefault_HardwareJoystickMap overwrites both counts from the
			// map.
			_buttonCount = ButtonCount + HatCount * 8;
			CreateDefault_HardwareJoystickMap();
			_hardwareGuid = _hardwareMap.hardwareMapIdentifier.guid;
			_controllerName = _hardwareMap.controllerName;
			// Reads the GUID of the map just resolved. An empty GUID switches on the generic
			// unknown-controller hats.
			_useUnknownControllerHats = HardwareGuid == global::System.Guid.Empty;
			_axisValues = new float[_axisCount];
			_buttonValues = new bool[_buttonCount];
			// Fills the new arrays once, so values copied before the first frame are current.
			Update();
		}

		public void CopyStateFrom(global::JoystickInputManager.JoystickDevice other)
		{
			if (other != null)
			{
				// Takes over both ids and the overlapping part of the value arrays. Example: 10
				// old buttons and 12 new ones copy the first 10 and leave buttons 10 and 11 as
				// read from the device.
				_inputManagerId = other._inputManagerId;
				_rewiredId = other._rewiredId;
				for (int i = 0; i < Rewired.Utils.MathTools.Min(_buttonValues.Length, other._buttonValues.Length); i++)
				{
					_buttonValues[i] = other._buttonValues[i];
				}
				for (int j = 0; j < Rewired.Utils.MathTools.Min(_axisValues.Length, other._axisValues.Length); j++)
				{
					_axisValues[j] = other._axisValues[j];
				}
				_hasReceivedInput = other._hasReceivedInput;
			}
		}

		[global::Rewired.CustomObfuscation(rename = false)]
		public void Update()
		{
			UpdateAxes();
			UpdateButtons();
			// Once true, _hasReceivedInput is never reset by this class.
			if (!_hasReceivedInput && platformDevice.hasReceivedInput)
			{
				_hasReceivedInput = true;
			}
		}

		[global::Rewired.CustomObfuscation(rename = false)]
		public void FillData(Rewired.ControllerDataUpdater dataUpdater)
		{
			// Both counts must equal the data object's or nothing is copied. Once set, the data
			// object's hasReceivedInput is never cleared here.
			if (_axisCount != dataUpdater.axisCount || _buttonCount != dataUpdater.buttonCount)
			{
				throw new global::System.Exception("This controller signature does not match the data object!");
			}
			for (int i = 0; i < _axisCount; i++)
			{
				dataUpdater.axisValues[i] = _axisValues[i];
			}
			for (int j = 0; j < _buttonCount; j++)
			{
				dataUpdater.buttonValues[j] = _buttonValues[j];
			}
			if (_hasReceivedInput && !dataUpdater.hasReceivedInput)
			{
				dataUpdater.hasReceivedInput = true;
			}
		}

		public int ComputeMatchScore(global::JoystickInputManager.JoystickDevice other)
		{
			// Equal system ids score 2 at once, before the element counts are checked. Otherwise
			// any difference in axis, button or hat count scores 0. A matching instance GUID
			// scores 2, a matching device hash scores 1, and anything else 0.
			if (other._rewiredId == _rewiredId)
			{
				return 2;
			}
			if (HardwareAxisCount != other.HardwareAxisCount)
			{
				return 0;
			}
			if (HardwareButtonCount != other.HardwareButtonCount)
			{
				return 0;
			}
			if (HardwareHatCount != other.HardwareHatCount)
			{
				return 0;
			}
			if (other.DeviceInstanceGuid == DeviceInstanceGuid)
			{
				return 2;
			}
			if (other.DeviceHashGuid == DeviceHashGuid)
			{
				return 1;
			}
			return 0;
		}

		private Rewired.BridgedControllerHWInfo CreateControllerHWInfo()
		{
			Rewired.BridgedControllerHWInfo bridgedControllerHWInfo = new Rewired.BridgedControllerHWInfo();
			CopyHardwareInfoTo(bridgedControllerHWInfo);
			return bridgedControllerHWInfo;
		}

		[global::Rewired.CustomObfuscation(rename = false)]
		public global::Rewired.BridgedController ToBridgedController()
		{
			global::Rewired.BridgedController bridgedController = new global::Rewired.BridgedController();
			CopyBridgedControllerValues(bridgedController);
			return bridgedController;
		}

		[global::Rewired.CustomObfuscation(rename = false)]
		public global::Rewired.ControllerDisconnectedEventArgs ToControllerDisconnectedEventArgs()
		{
			return new global::Rewired.ControllerDisconnectedEventArgs(_rewiredId);
		}

		private void UpdateAxes()
		{
			if (_axisCount <= 0)
			{
				return;
			}
			// Axes are read only when the map's platform equals the one value tested here;
			// otherwise the previous axis values stay.
			if (_hardwareMap.map.platform != (Rewired.InputPlatform)45)
			{
				return;
			}
			Rewired.Data.Mapping.HardwareJoystickMap.Platform_SDL_Base.Axis[] axes_orig = ((Rewired.Data.Mapping.HardwareJoystickMap.Platform_SDL_Base)(object)_hardwareMap.map).Axes_orig;
			if (axes_orig == null)
			{
				return;
			}
			// Map axis i always writes slot i, so the map may hold fewer axes than _axisCount but
			// not more.
			for (int i = 0; i < axes_orig.Length; i++)
			{
				Evaluate_AxisElement(axes_orig[i], i);
			}
		}

		private void UpdateButtons()
		{
			if (_buttonCount <= 0)
			{
				return;
			}
			// The map is cast straight to the platform map type, with no platform check as
			// UpdateAxes does. Map button i writes slot i.
			Rewired.Data.Mapping.HardwareJoystickMap.Platform_SDL_Base.Button[] buttons_orig = ((Rewired.Data.Mapping.HardwareJoystickMap.Platform_SDL_Base)(object)_hardwareMap.map).Buttons_orig;
			if (buttons_orig == null)
			{
				return;
			}
			for (int i = 0; i < buttons_orig.Length; i++)
			{
				Evaluate_ButtonElement(buttons_orig[i], i);
			}
		}

		private void Evaluate_AxisElement(Rewired.Data.Mapping.HardwareJoystickMap.Platform_SDL_Base.Axis element, int rewiredAxisIndex)
		{
			// A map with more elements than slots throws here, partway through the frame's update.
			if (rewiredAxisIndex >= _axisCount)
			{
				throw new global::System.Exception("Number of axes in hardware map does not match number of axes found in controller!");
			}
			_axisValues[rewiredAxisIndex] = EvaluateAxisValue(element);
		}

		private void Evaluate_ButtonElement(Rewired.Data.Mapping.HardwareJoystickMap.Platform_SDL_Base.Button element, int rewiredButtonIndex)
		{
			if (rewiredButtonIndex >= _buttonCount)
			{
				throw new global::System.Exception("Number of buttons in hardware map does not match number of buttons found in controller!");
			}
			_buttonValues[rewiredButtonIndex] = EvaluateButtonValue(element);
		}

		private float EvaluateAxisValue(Rewired.Data.Mapping.HardwareJoystickMap.Platform_SDL_Base.Axis eventData)
		{
			// Source type 1 passes the raw axis through. The index must be zero or more and below
			// both the device's axis count and the fixed cap; otherwise the result is 0.
			if (eventData.sourceType == (Rewired.Data.Mapping.HardwareElementSourceTypeWithHat)1)
			{
				int num = eventData.sourceAxis;
				if (num < 0 || num >= AxisCount || num >= 56)
				{
					return 0f;
				}
				return platformDevice.GetAxis(num);
			}
			// Source type 0 turns a button into a full axis: 0 when released, otherwise +1 or -1
			// depending on the contribution pole.
			if (eventData.sourceType == (Rewired.Data.Mapping.HardwareElementSourceTypeWithHat)0)
			{
				int num2 = eventData.sourceButton;
				if (num2 < 0 || num2 >= ButtonCount || num2 >= 256)
				{
					return 0f;
				}
				if (!platformDevice.GetButton(num2))
				{
					return 0f;
				}
				if (eventData.buttonAxisContribution == Rewired.Pole.Positive)
				{
					return 1f;
				}
				return -1f;
			}
			if (eventData.sourceType == (Rewired.Data.Mapping.HardwareElementSourceTypeWithHat)2)
			{
				int num3 = eventData.sourceHat;
				if (num3 < 0 || num3 >= HatCount || num3 >= 4)
				{
					return 0f;
				}
				// A negative heading means the hat is centred and gives 0.
				int heading = platformDevice.GetHatHeading(num3);
				if (heading < 0)
				{
					return 0f;
				}
				float value;
				if (eventData.sourceHatDirection == (Rewired.Data.Mapping.AxisDirection)1)
				{
					value = CalcHatToAxisHeadingValue(heading, (Rewired.Data.Mapping.AxisDirection)1);
				}
				else
				{
					value = CalcHatToAxisHeadingValue(heading, (Rewired.Data.Mapping.AxisDirection)0);
				}
				// A partial range keeps one sign only. Example: range Positive with a heading that
				// maps to -1 gives 0. Inversion is applied after clipping.
				if (eventData.sourceHatRange != Rewired.AxisRange.Full)
				{
					if (eventData.sourceHatRange == Rewired.AxisRange.Positive)
					{
						if (value < 0f)
						{
							return 0f;
						}
					}
					else if (value > 0f)
					{
						return 0f;
					}
				}
				if (eventData.invert)
				{
					value *= -1f;
				}
				return value;
			}
			return 0f;
		}

		private bool EvaluateButtonValue(Rewired.Data.Mapping.HardwareJoystickMap.Platform_SDL_Base.Button eventData)
		{
			if (eventData.sourceType == (Rewired.Data.Mapping.HardwareElementSourceTypeWithHat)0)
			{
				// Any listed blocking button held forces false, before any other test.
				if (eventData.ignoreIfButtonsActive)
				{
					for (int i = 0; i < eventData.ignoreIfButtonsActiveButtons.Length; i++)
					{
						if (platformDevice.GetButton(eventData.ignoreIfButtonsActiveButtons[i]))
						{
							return false;
						}
					}
				}
				// Every listed button must be held. An empty list leaves flag false, so it returns
				// false.
				if (eventData.requireMultipleButtons)
				{
					bool flag = false;
					for (int j = 0; j < eventData.requiredButtons.Length; j++)
					{
						if (!platformDevice.GetButton(eventData.requiredButtons[j]))
						{
							return false;
						}
						flag = true;
					}
					return flag;
				}
				int num = eventData.sourceButton;
				if (num < 0 || num >= ButtonCount || num >= 256)
				{
					return false;
				}
				return platformDevice.GetButton(num);
			}
			if (eventData.sourceType == (Rewired.Data.Mapping.HardwareElementSourceTypeWithHat)1)
			{
				int num2 = eventData.sourceAxis;
				// Source type 1 turns an axis into a button. It needs a magnitude above the dead
				// zone on the chosen pole. Example: dead zone 0.5 and negative pole give true at
				// -0.7, and false at -0.3 or +0.7.
				if (num2 < 0 || num2 >= AxisCount || num2 >= 56)
				{
					return false;
				}
				float axis = platformDevice.GetAxis(num2);
				if (Rewired.Utils.MathTools.Abs(axis) <= eventData.axisDeadZone)
				{
					return false;
				}
				if (eventData.sourceAxisPole == Rewired.Pole.Positive)
				{
					if (axis < 0f)
					{
						return false;
					}
				}
				else if (axis > 0f)
				{
					return false;
				}
				return true;
			}
			if (eventData.sourceType == (Rewired.Data.Mapping.HardwareElementSourceTypeWithHat)2)
			{
				int num3 = eventData.sourceHat;
				if (num3 < 0 || num3 >= HatCount || num3 >= 4)
				{
					return false;
				}
				// The eight directions map to heading indexes 0 to 7, clockwise from up; any other
				// direction value falls through to false.
				switch (eventData.sourceHatDirection)
				{
				case Rewired.Data.Mapping.HatDirection.Up:
					return GetHatHeading(platformDevice.GetHatHeading(num3), 0, eventData.sourceHatType);
				case Rewired.Data.Mapping.HatDirection.UpRight:
					return GetHatHeading(platformDevice.GetHatHeading(num3), 1, eventData.sourceHatType);
				case Rewired.Data.Mapping.HatDirection.Right:
					return GetHatHeading(platformDevice.GetHatHeading(num3), 2, eventData.sourceHatType);
				case Rewired.Data.Mapping.HatDirection.DownRight:
					return GetHatHeading(platformDevice.GetHatHeading(num3), 3, eventData.sourceHatType);
				case Rewired.Data.Mapping.HatDirection.Down:
					return GetHatHeading(platformDevice.GetHatHeading(num3), 4, eventData.sourceHatType);
				case Rewired.Data.Mapping.HatDirection.DownLeft:
					return GetHatHeading(platformDevice.GetHatHeading(num3), 5, eventData.sourceHatType);
				case Rewired.Data.Mapping.HatDirection.Left:
					return GetHatHeading(platformDevice.GetHatHeading(num3), 6, eventData.sourceHatType);
				case Rewired.Data.Mapping.HatDirection.UpLeft:
					return GetHatHeading(platformDevice.GetHatHeading(num3), 7, eventData.sourceHatType);
				}
			}
			return false;
		}

		private bool GetHatHeading(int angle, int wantedHeading, Rewired.Data.Mapping.HatType hatType)
		{
			if (angle < 0)
			{
				return false;
			}
			// For unknown controllers the shared helper can change hatType through ref, or reject
			// the heading outright.
			if (_hardwareMap.isUnknownController && !Rewired.Utils.InputTools.HandleForced4WayHatsOnUnknownControllers(wantedHeading, ref hatType))
			{
				return false;
			}
			// Headings are spaced 4500 apart, so index 2 wants 9000.
			int wantedAngle = 4500 * wantedHeading;
			// With hat type 1 only the exact heading counts, so a diagonal never presses its two
			// neighbours.
			if (hatType == (Rewired.Data.Mapping.HatType)1 && angle != wantedAngle)
			{
				return false;
			}
			int num;
			int num2;
			if (hatType == (Rewired.Data.Mapping.HatType)1)
			{
				num = 31500;
				num2 = 4500;
			}
			else
			{
				num = 27000;
				num2 = 9000;
			}
			// For index 0 a heading above the threshold is moved below zero so the window can
			// wrap. Example with the other hat type: 31500 becomes -4500, which lies inside
			// (-9000, 9000), so up-left also presses up.
			if (wantedHeading == 0 && angle > num)
			{
				angle -= 36000;
			}
			// The window is open at both ends. Example with the other hat type and index 2:
			// headings 4500 and 13500 count, 0 and 18000 do not.
			if (angle < wantedAngle + num2 && angle > wantedAngle - num2)
			{
				return true;
			}
			return false;
		}

		private float CalcHatToAxisHeadingValue(int rawHeading, Rewired.Data.Mapping.AxisDirection direction)
		{
			if (rawHeading < 0)
			{
				return 0f;
			}
			// Direction 0: headings above 27000 or below 9000 give +1, between them -1, and
			// exactly 9000 or 27000 give 0. Example: 0 gives +1, 18000 gives -1.
			if (direction == (Rewired.Data.Mapping.AxisDirection)0)
			{
				if (rawHeading > 27000 || rawHeading < 9000)
				{
					return 1f;
				}
				if (rawHeading < 27000 && rawHeading > 9000)
				{
					return -1f;
				}
				return 0f;
			}
			// Other direction: (0, 18000) gives +1, above 18000 gives -1, and exactly 0 or 18000
			// give 0. Example: 4500 gives +1, 27000 gives -1.
			if (rawHeading > 0 && rawHeading < 18000)
			{
				return 1f;
			}
			if (rawHeading > 18000)
			{
				return -1f;
			}
			return 0f;
		}

		private Rewired.ControlDeviceType ConvertSDLDeviceType(Rewired.InputSources.SDL.SDLDeviceType deviceType)
		{
			if ((int)deviceType == 0)
			{
				return (Rewired.ControlDeviceType)2;
			}
			if (deviceType == Rewired.InputSources.SDL.SDLDeviceType.Gamepad)
			{
				return (Rewired.ControlDeviceType)3;
			}
			if (deviceType == Rewired.InputSources.SDL.SDLDeviceType.Keyboard)
			{
				return (Rewired.ControlDeviceType)0;
			}
			if (deviceType == Rewired.InputSources.SDL.SDLDeviceType.Mouse)
			{
				return (Rewired.ControlDeviceType)1;
			}
			return (Rewired.ControlDeviceType)100;
		}

		private void CreateDefault_HardwareJoystickMap()
		{
			// The map comes from the callback passed to the constructor, which is given this
			// device's hardware info. A null result is logged and the counts set by
			// InitializeDevice are kept.
			_hardwareMap = _getDefaultHardwareMap(CreateControllerHWInfo());
			Rewired.HardwareJoystickMap_InputManager map = _hardwareMap;
			if (map == null)
			{
				Rewired.Logger.LogError("Default hardware map not found!");
				return;
			}
			// Maps that ask for the system name, and the standardized gamepad map, take the
			// device's own name. Runs of whitespace collapse to one space and the ends are
			// trimmed, so "  Pad   Pro " becomes "Pad Pro". A name that ends up empty keeps the
			// map's name.
			if (map.useSystemName || map.hardwareMapIdentifier.guid == Rewired.Consts.joystickGuid_standardizedGamepad)
			{
				string text = GetFirstJoystickName();
				if (!string.IsNullOrEmpty(text))
				{
					text = global::System.Text.RegularExpressions.Regex.Replace(text, "\\s+", " ");
					text = text.Trim();
					if (!string.IsNullOrEmpty(text))
					{
						map.controllerName = text;
					}
				}
				// Adds more specific localization keys ahead of the first one: first the key plus
				// "vendor:product" in four-digit lowercase hex, then the key plus the product
				// name. Example: vendor 0x1a and product 0x2b give "001a:002b" at index 0.
				if (map.deviceLocalizationInfo.parentKeys.Count > 0 && !string.IsNullOrEmpty(map.deviceLocalizationInfo.parentKeys[0]))
				{
					string text2 = map.deviceLocalizationInfo.parentKeys[0];
					string text3 = "{0}:{1}";
					Rewired.PidVid pidVid = platformDevice.pidVid;
					string text4 = global::System.String.Format(text3, pidVid.vendorId.ToString("x4"), pidVid.productId.ToString("x4"));
					map.deviceLocalizationInfo.InsertParentKey(0, Rewired.Internal.Localization.LocalizationManager.AppendToKeyAsPath(text2, text4));
					if (!string.IsNullOrEmpty(platformDevice.productName))
					{
						map.deviceLocalizationInfo.InsertParentKey(1, Rewired.Internal.Localization.LocalizationManager.AppendToKeyAsPath(text2, platformDevice.productName));
					}
					if (!string.IsNullOrEmpty(platformDevice.productName))
					{
						map.deviceLocalizationInfo.additionalIdentifyingInformation = global::System.String.Format("{0} [{1}]", platformDevice.productName, text4);
					}
					else
					{
						map.deviceLocalizationInfo.additionalIdentifyingInformation = global::System.String.Format("[{0}]", text4);
					}
				}
			}
			else if (map.hardwareMapIdentifier.guid == global::System.Guid.Empty || !global::JoystickInputManager.JoystickDevice.ControllerNameRules.Instance.MatchesControllerName(map.hardwareMapIdentifier.guid, GetFirstJoystickName()))
			{
				string text5 = GetFirstJoystickName();
				if (!string.IsNullOrEmpty(text5))
				{
					text5 = global::System.Text.RegularExpressions.Regex.Replace(text5, "\\s+", " ");
					text5 = text5.Trim();
					if (!string.IsNullOrEmpty(text5))
					{
						map.controllerName = text5;
					}
				}
			}
			// Past this point the map's counts override the earlier ones, so the value arrays are
			// sized to match the map.
			this._axisCount = map.axisCount;
			this._buttonCount = map.buttonCount;
		}

		private string GetFirstJoystickName()
		{
			// A custom name wins over the product name; null when both are empty.
			if (string.IsNullOrEmpty(this.CustomName))
			{
				if (string.IsNullOrEmpty(this.ProductName))
				{
					return null;
				}
				return this.ProductName;
			}
			return this.CustomName;
		}

		private string CreateHardwareIdentifier()
		{
			// Joins the current platform, the input source, the product name, the product id and
			// the product GUID, then passes the string through the shared formatter.
			return Rewired.Utils.InputTools.FormatHardwareIdentifierString(global::System.String.Format("{0}{1}{2}{3}{4}", Rewired.ReInput.currentPlatform.ToString(), this.platformDevice.inputSource, this.ProductName, this.ProductId, this.PidVid.ToProductGuid()));
		}

		private void CopyHardwareInfoTo(Rewired.BridgedControllerHWInfo bridgedInfoData)
		{
			bridgedInfoData.inputManagerSource = this.InputSourceType;
			bridgedInfoData.inputSource = this.platformDevice.inputSource;
			bridgedInfoData.deviceType = this.ConvertSDLDeviceType(this.SdlDeviceKind);
			bridgedInfoData.hardwareIdentifier = this.CreateHardwareIdentifier();
			bridgedInfoData.hardwareAxisCount = this.HardwareAxisCount;
			bridgedInfoData.hardwareButtonCount = this.HardwareButtonCount;
			bridgedInfoData.hardwareHatCount = this.HardwareHatCount;
			bridgedInfoData.hw_productName = this.ProductName;
			bridgedInfoData.hw_deviceGuid = this.DeviceInstanceGuid;
			bridgedInfoData.hw_productId = this.ProductId;
			bridgedInfoData.hw_pidVid = this.PidVid;
			bridgedInfoData.hw_isBluetoothDevice = this.IsBluetooth;
			// The product name also serves as the Bluetooth name and the system device name.
			bridgedInfoData.hw_bluetoothDeviceName = this.ProductName;
			bridgedInfoData.hw_systemDeviceName = this.ProductName;
			bridgedInfoData.hw_supportsVibration = this.SupportsVibration;
			bridgedInfoData.hw_isSDL2Gamepad = this.platformDevice.deviceType == Rewired.InputSources.SDL.SDLDeviceType.Gamepad;
			bridgedInfoData.hw_localVibrationMotorCount = this.LocalVibrationMotorCount;
			bridgedInfoData.userCustomIdentifier = new Rewired.Data.Mapping.HardwareJoystickMap.Platform_SDL_Base.MatchingCriteria.SDLDeviceMatchingProperties
			{
				deviceType = (int)this.SdlDeviceKind
			};
		}

		private void CopyBridgedControllerValues(global::Rewired.BridgedController bridge)
		{
			// Fills the shared hardware fields first, then the counts adjusted by the map, the map
			// itself, and the unknown-hat layout.
			CopyHardwareInfoTo(bridge);
			bridge.sourceJoystick = this;
			bridge.gameHardwareMap = this._hardwareMap.ToGameHardwareControllerMap();
			bridge.instanceName = this.ProductName;
			bridge.productName = this.ProductName;
			bridge.axisCount = this._axisCount;
			bridge.buttonCount = this._buttonCount;
			bridge.unknownControllerHats = CreateUnknownControllerHats();
			bridge.controllerTypeGuid = this.HardwareGuid;
			bridge.controllerExtension = this.extension;
		}

		private global::Rewired.UnknownControllerHat[] CreateUnknownControllerHats()
		{
			// Null unless the map GUID was empty. Otherwise it builds two hats of eight buttons:
			// hat 0 uses buttons 128 to 135 and hat 1 uses 136 to 143.
			if (!this._useUnknownControllerHats)
			{
				return null;
			}
			global::Rewired.UnknownControllerHat[] array = new global::Rewired.UnknownControllerHat[2];
			for (int i = 0; i < 2; i++)
			{
				int num = 128 + i * 8;
				global::Rewired.UnknownControllerHat.HatButtons hatButtons = new global::Rewired.UnknownControllerHat.HatButtons(new int[] { num, num + 1, num + 2, num + 3, num + 4, num + 5, num + 6, num + 7 });
				array[i] = new global::Rewired.UnknownControllerHat(hatButtons);
			}
			return array;
		}

		/// <summary>
		/// Orders by inputManagerId; Refresh_Joysticks relies on this for list order once ids are
		/// assigned.
		/// </summary>
		public static int CompareByInputManagerId(global::JoystickInputManager.JoystickDevice a, global::JoystickInputManager.JoystickDevice b)
		{
			if (a._inputManagerId < b._inputManagerId)
			{
				return -1;
			}
			if (a._inputManagerId > b._inputManagerId)
			{
				return 1;
			}
			return 0;
		}

		/// <summary>
		/// Orders by the SortKey the platform device reported, which decides matching priority and
		/// the order fresh ids are handed out.
		/// </summary>
		public static int CompareBySortKey(global::JoystickInputManager.JoystickDevice a, global::JoystickInputManager.JoystickDevice b)
		{
			if (a.SortKey < b.SortKey)
			{
				return -1;
			}
			if (a.SortKey > b.SortKey)
			{
				return 1;
			}
			return 0;
		}

		/// <summary>
		/// Known name patterns per controller-type GUID, used to decide whether a device's own name
		/// should replace the map's name. The single instance is created on first use.
		/// </summary>
		private class ControllerNameRules
		{
			private static global::JoystickInputManager.JoystickDevice.ControllerNameRules _instance;

			private global::Rewired.Utils.Classes.Data.ADictionary<global::System.Guid, NamePatternSet> joystickNamePatterns;

			public static global::JoystickInputManager.JoystickDevice.ControllerNameRules Instance
			{
				get
				{
					return _instance ?? (_instance = new global::JoystickInputManager.JoystickDevice.ControllerNameRules());
				}
			}

			private ControllerNameRules()
			{
				global::Rewired.Utils.Classes.Data.ADictionary<global::System.Guid, NamePatternSet> val = new global::Rewired.Utils.Classes.Data.ADictionary<global::System.Guid, NamePatternSet>();
				// The patterns are regular expressions, matched against the lowercased name with
				// no anchors, so a pattern matches anywhere in the name.
				val.Add(Rewired.Consts.joystickGuid_SonyDualShock2, new NamePatternSet("ps2 controller", ".*dualshock[® ]*2.*"));
				val.Add(Rewired.Consts.joystickGuid_SonyDualShock3, new NamePatternSet("ps3 controller", ".*dualshock[® ]*3.*"));
				val.Add(Rewired.Consts.joystickGuid_SonyDualShock4, new NamePatternSet("ps4 controller", ".*dualshock[® ]*4.*", "wireless controller"));
				val.Add(Rewired.Consts.joystickGuid_SonyDualSense, new NamePatternSet("ps5 controller", ".*dual[ ]*sense*"));
				val.Add(Rewired.Consts.joystickGuid_Xbox360Controller, new NamePatternSet("xbox 360 controller"));
				val.Add(Rewired.Consts.joystickGuid_XboxOneController, new NamePatternSet("xbox controller", "xbox one controller", "xbox series controller", "xbox series x controller"));
				val.Add(Rewired.Consts.joystickGuid_NintendoSwitchProController, new NamePatternSet("nintendo switch pro controller", "nintendo switch controller"));
				val.Add(Rewired.Consts.joystickGuid_NintendoSwitch2ProController, new NamePatternSet("nintendo switch 2 pro controller"));
				val.Add(Rewired.Consts.joystickGuid_NintendoSwitchJoyConL, new NamePatternSet(".*joy-con \\(l\\)", ".*left joy-con"));
				val.Add(Rewired.Consts.joystickGuid_NintendoSwitchJoyConR, new NamePatternSet(".*joy-con \\(r\\)", ".*right joy-con"));
				val.Add(Rewired.Consts.joystickGuid_NintendoSwitchJoyConDual, new NamePatternSet(".*joy-con \\(l/r\\)", ".*combined joy-cons"));
				this.joystickNamePatterns = val;
			}

			public bool MatchesControllerName(global::System.Guid guid, string nameToTest)
			{
				NamePatternSet patternSet;
				// A GUID with no pattern set counts as no match, and the caller then uses the
				// device's own name.
				if (!joystickNamePatterns.TryGetValue(guid, out patternSet))
				{
					return false;
				}
				return patternSet.MatchesAnyPattern(nameToTest);
			}

			private class NamePatternSet
			{
				private string[] namePatterns;

				public NamePatternSet(params string[] namePatterns)
				{
					this.namePatterns = namePatterns;
				}

				public bool MatchesAnyPattern(string nameToTest)
				{
					// A missing name counts as a match, so the caller keeps the map's name.
					if (string.IsNullOrEmpty(nameToTest))
					{
						return true;
					}
					nameToTest = nameToTest.ToLower();
					for (int i = 0; i < namePatterns.Length; i++)
					{
						// Example: "My Wireless Controller" lowercases to "my wireless
						// controller", which contains the pattern "wireless controller" and
						// matches.
						if (global::System.Text.RegularExpressions.Regex.IsMatch(nameToTest, namePatterns[i]))
						{
							return true;
						}
					}
					return false;
				}
			}
		}
	}

	/// <summary>
	/// Ids seen for joysticks during this manager's life, so a device that left and came back can
	/// get its ids back. Each write removes any other record with the same system id or GUID, which
	/// leaves at most one record for each.
	/// </summary>
	private class JoystickRecordCache
	{
		private global::System.Collections.Generic.List<JoystickRecord> records;

		public JoystickRecordCache()
		{
			records = new global::System.Collections.Generic.List<JoystickRecord>();
		}

		public void AddOrUpdateRecord(JoystickDevice joystick)
		{
			if (joystick == null)
			{
				return;
			}
			int count = records.Count;
			for (int i = 0; i < count; i++)
			{
				// Exact mode finds a record with the same system id, or with equal element counts
				// and the same persistent GUID. The first such record is overwritten.
				if (records[i].Matches(joystick, MatchMode.Exact))
				{
					records[i].RewiredId = joystick.rewiredId;
					records[i].InstanceGuid = joystick.PersistentDeviceGuid;
					records[i].DeviceHashGuid = joystick.DeviceHashGuid;
					records[i].InputManagerId = joystick.inputManagerId;
					records[i].AxisCount = joystick.HardwareAxisCount;
					records[i].ButtonCount = joystick.HardwareButtonCount;
					records[i].HatCount = joystick.HardwareHatCount;
					// Drops other records that share the system id or the GUID, leaving the
					// updated record alone.
					Unassign(joystick.rewiredId, joystick.PersistentDeviceGuid, i);
					return;
				}
			}
			records.Add(new JoystickRecord
			{
				RewiredId = joystick.rewiredId,
				InstanceGuid = joystick.PersistentDeviceGuid,
				DeviceHashGuid = joystick.DeviceHashGuid,
				InputManagerId = joystick.inputManagerId,
				AxisCount = joystick.HardwareAxisCount,
				ButtonCount = joystick.HardwareButtonCount,
				HatCount = joystick.HardwareHatCount
			});
			// The new record sits at the last index, so it is excluded from the cleanup.
			Unassign(joystick.rewiredId, joystick.PersistentDeviceGuid, records.Count - 1);
		}

		public global::System.Collections.Generic.IEnumerable<JoystickRecord> FindMatchingRecords(JoystickDevice joystick, MatchMode matchMode)
		{
			int count = records.Count;
			for (int i = 0; i < count; i++)
			{
				if (records[i].Matches(joystick, matchMode))
				{
					yield return records[i];
				}
			}
		}

		private void Unassign(int rewiredId, global::System.Guid guid, int excludeIndex)
		{
			// Walking from the end keeps excludeIndex valid. Removals above it do not shift it,
			// and removals below it happen only after it has been passed.
			for (int num = records.Count - 1; num >= 0; num--)
			{
				if (num != excludeIndex && (records[num].RewiredId == rewiredId || records[num].InstanceGuid == guid))
				{
					records.RemoveAt(num);
				}
			}
		}

		public class JoystickRecord
		{
			public int RewiredId;

			/// <summary>
			/// Holds the joystick's PersistentDeviceGuid, not its instance GUID; exact matching
			/// compares against that.
			/// </summary>
			public global::System.Guid InstanceGuid;

			public global::System.Guid DeviceHashGuid;

			public int InputManagerId;

			public int AxisCount;

			public int ButtonCount;

			public int HatCount;

			public bool Matches(JoystickDevice joystick, MatchMode matchMode)
			{
				// An equal system id matches in either mode, before counts or GUIDs are checked.
				if (joystick.rewiredId == RewiredId)
				{
					return true;
				}
				if (AxisCount != joystick.HardwareAxisCount)
				{
					return false;
				}
				if (ButtonCount != joystick.HardwareButtonCount)
				{
					return false;
				}
				if (HatCount != joystick.HardwareHatCount)
				{
					return false;
				}
				// Exact compares the stored persistent GUID. Approximate compares the
				// name-and-product hash, which any device of the same model and name shares.
				if (matchMode == MatchMode.Exact)
				{
					return InstanceGuid == joystick.PersistentDeviceGuid;
				}
				if (matchMode == MatchMode.Approximate)
				{
					return DeviceHashGuid == joystick.DeviceHashGuid;
				}
				throw new global::System.ArgumentOutOfRangeException("matchMode");
			}
		}

		public enum MatchMode
		{
			Exact,
			Approximate
		}
	}
}
