// Bridge between Windows.Devices.Bluetooth and the dive computer driver
//
// Responds to the page's connect/write/disconnect requests and reports
// ble_did_connect / ble_did_receive / ble_did_disconnect to the driver.
//
// Bluetooth events arrive on other threads; the calls to the driver are
// posted back onto the UI thread.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Radios;
using Windows.Storage.Streams;

/// <summary>
/// Lets the dive computer driver reach Bluetooth LE dive computers. Each advertisement from an
/// active scan is checked with the driver, and recognised ones are posted to the page as bleFound
/// messages. Connect, write and disconnect requests arrive as Engine notifications, keyed by the
/// device address written as 12 hex digits. Connecting finds a GATT service, picks one
/// characteristic that can be written to and can notify or indicate, and enables that. Per-device
/// state lives in dictionaries keyed by that address, which Forget clears, and each report to the
/// driver goes through Call.
/// </summary>
class DiveComputerBluetooth
{
	/// <summary>
	/// Any control owned by the UI thread; it is only used to marshal work onto that thread.
	/// </summary>
	readonly Control uiThread;
	/// <summary>
	/// Receives JSON strings for the page, such as the bleFound messages.
	/// </summary>
	readonly Action<string> postToPage;
	readonly BluetoothLEAdvertisementWatcher watcher;
	/// <summary>
	/// Addresses already reported during the current scan, mapped to their advertised names, so
	/// each device is posted only once per scan.
	/// </summary>
	readonly Dictionary<string, string> discovered = new Dictionary<string, string>();
	readonly Dictionary<string, BluetoothLEDevice> connected = new Dictionary<string, BluetoothLEDevice>();
	/// <summary>
	/// All services returned for a device are kept, not only the one in use, so they can all be
	/// disposed on Forget.
	/// </summary>
	readonly Dictionary<string, IReadOnlyList<GattDeviceService>> services = new Dictionary<string, IReadOnlyList<GattDeviceService>>();
	readonly Dictionary<string, GattCharacteristic> dataCharacteristics = new Dictionary<string, GattCharacteristic>();
	/// <summary>
	/// Tail of each device's write chain; every new write is appended after it.
	/// </summary>
	readonly Dictionary<string, Task> pendingWrites = new Dictionary<string, Task>();

	internal DiveComputerBluetooth(Control aUIThread, Action<string> aPostToPage)
	{
		uiThread = aUIThread;
		postToPage = aPostToPage;
		// Active scanning asks devices for scan responses, which may carry the local name that
		// identification depends on.
		watcher = new BluetoothLEAdvertisementWatcher { ScanningMode = BluetoothLEScanningMode.Active };
		watcher.Received += (aWatcher, anAdvertisement) =>
			OnUIThread(() => DidDiscover(anAdvertisement));

		foreach (string message in new string[] { "kDiveComputerRequestBLEConnect", "kDiveComputerRequestBLEWrite", "kDiveComputerRequestBLEDisconnect" })
			Engine.Subscribe(message);
		Engine.NotificationReceived += ReceiveRequest;
	}

	// Queue a call to the page on the UI thread
	void OnUIThread(Action anAction)
	{
		if (uiThread.IsDisposed)
			return;
		if (uiThread.InvokeRequired)
			uiThread.BeginInvoke(anAction);
		else
			anAction();
	}

	// A single call to a driver API
	static JsonElement Call(string anAPI, Dictionary<string, object> someParameters)
	{
		// A null answer becomes an empty object, so callers see a JsonElement of kind Object
		// without vendor or product rather than a parse error.
		string anAnswer = Engine.Interface("DiveComputers", anAPI, JsonSerializer.Serialize(someParameters)) ?? "{}";
		// Clone keeps the element valid after the document is disposed at the end of the using
		// block.
		using (JsonDocument aDocument = JsonDocument.Parse(anAnswer))
			return aDocument.RootElement.Clone();
	}

	// The availability of the computer's Bluetooth to the driver
	internal static async Task<string> State()
	{
		try
		{
			// ConfigureAwait(false) means the rest may run on a thread-pool thread; nothing here
			// touches the UI.
			BluetoothAdapter anAdapter = await BluetoothAdapter.GetDefaultAsync().AsTask().ConfigureAwait(false);
			if (anAdapter == null || !anAdapter.IsLowEnergySupported)
				return "unavailable";
			Radio aRadio = await anAdapter.GetRadioAsync().AsTask().ConfigureAwait(false);
			// An adapter that supports LE but has no radio object counts as "off", not
			// "unavailable".
			return aRadio != null && aRadio.State == RadioState.On ? "on" : "off";
		}
		catch (Exception)
		{
			return "unavailable";
		}
	}

	internal void StartScan()
	{
		// Clearing lets devices found by an earlier scan be reported again.
		discovered.Clear();
		// Starting only when not already started keeps repeated StartScan calls harmless.
		if (watcher.Status != BluetoothLEAdvertisementWatcherStatus.Started)
			watcher.Start();
	}

	internal void StopScan()
	{
		if (watcher.Status == BluetoothLEAdvertisementWatcherStatus.Started)
			watcher.Stop();
	}

	// Forward newly discovered devices the driver recognises to the page
	void DidDiscover(BluetoothLEAdvertisementReceivedEventArgs anAdvertisement)
	{
		string aName = anAdvertisement.Advertisement.LocalName;
		// For example, address 0xA4C1381F2B3D becomes "A4C1381F2B3D"; Connect parses this back
		// with base 16.
		string anAddress = anAdvertisement.BluetoothAddress.ToString("X12");
		// Unnamed advertisements can't be identified, so they are dropped before asking the
		// driver.
		if (string.IsNullOrEmpty(aName) || discovered.ContainsKey(anAddress))
			return;
		JsonElement aDevice = Call("identify_ble_device", new Dictionary<string, object> { { "name", aName } });
		// Only names the driver answers with both vendor and product are recorded; unrecognised
		// devices are not added to discovered, so the driver is asked again on their next
		// advertisement.
		if (aDevice.ValueKind == JsonValueKind.Object && aDevice.TryGetProperty("vendor", out JsonElement aVendor) && aDevice.TryGetProperty("product", out JsonElement aProduct))
		{
			discovered[anAddress] = aName;
			postToPage(JsonSerializer.Serialize(new Dictionary<string, object> { { "type", "bleFound" }, { "deviceID", anAddress }, { "name", aName }, { "vendor", aVendor.GetString() }, { "product", aProduct.GetString() } }));
		}
	}

	// Requests from the page
	void ReceiveRequest(string aMessage, string aPayload)
	{
		if (!aMessage.StartsWith("kDiveComputerRequestBLE"))
			return;
		using (JsonDocument aDocument = JsonDocument.Parse(aPayload))
		{
			JsonElement aRequest = aDocument.RootElement;
			// A request without device_id is ignored without any reply.
			if (!aRequest.TryGetProperty("device_id", out JsonElement anID))
				return;
			string anIdentifier = anID.GetString();
			switch (aMessage)
			{
				case "kDiveComputerRequestBLEConnect":
					// A missing or non-string service means any service may be used.
					Connect(anIdentifier, aRequest.TryGetProperty("service", out JsonElement aService) && aService.ValueKind == JsonValueKind.String ? aService.GetString() : null);
					break;
				case "kDiveComputerRequestBLEWrite":
					if (aRequest.TryGetProperty("data", out JsonElement aData))
						Write(Convert.FromBase64String(aData.GetString()), anIdentifier);
					break;
				case "kDiveComputerRequestBLEDisconnect":
					Disconnect(anIdentifier);
					break;
			}
		}
	}

	async void Connect(string aDeviceID, string aServiceUUID)
	{
		try
		{
			// async void: every failure must be caught below, since no caller can observe it.
			BluetoothLEDevice aPeripheral = await BluetoothLEDevice.FromBluetoothAddressAsync(Convert.ToUInt64(aDeviceID, 16));
			if (aPeripheral == null)
			{
				// Nothing has been stored yet, so this reports without calling Forget.
				DidDisconnect(aDeviceID, "Unknown dive computer, scan again");
				return;
			}
			// Stored before the status handler is attached, so a drop during service discovery is
			// already seen by that handler and by Forget.
			connected[aDeviceID] = aPeripheral;
			aPeripheral.ConnectionStatusChanged += (aSender, anEvent) =>
				OnUIThread(() =>
				{
					// A device that Forget has already removed is ignored, which keeps an explicit
					// Disconnect or a Fail from also being reported as a link loss.
					if (aSender.ConnectionStatus == BluetoothConnectionStatus.Disconnected && connected.ContainsKey(aDeviceID))
					{
						Forget(aDeviceID);
						DidDisconnect(aDeviceID, null);
					}
				});
			GattDeviceServicesResult anAccessedServices = aServiceUUID != null
				? await aPeripheral.GetGattServicesForUuidAsync(Guid.Parse(aServiceUUID), BluetoothCacheMode.Uncached)
				: await aPeripheral.GetGattServicesAsync(BluetoothCacheMode.Uncached);
			// Only the first service is used; without a UUID this is whichever the device lists
			// first.
			GattDeviceService aService = anAccessedServices.Status == GattCommunicationStatus.Success ? anAccessedServices.Services.FirstOrDefault() : null;
			if (aService == null)
			{
				Fail(aDeviceID, "Dive computer service not found");
				return;
			}
			// Each service holds the link open until it is disposed
			services[aDeviceID] = anAccessedServices.Services;

			GattCharacteristicsResult anAccessedCharacteristics = await aService.GetCharacteristicsAsync(BluetoothCacheMode.Uncached);
			GattCharacteristic aCharacteristic = anAccessedCharacteristics.Status != GattCommunicationStatus.Success ? null :
				anAccessedCharacteristics.Characteristics.FirstOrDefault(aCandidate => (aCandidate.CharacteristicProperties & (GattCharacteristicProperties.WriteWithoutResponse | GattCharacteristicProperties.Write)) != 0 && (aCandidate.CharacteristicProperties & (GattCharacteristicProperties.Notify | GattCharacteristicProperties.Indicate)) != 0);
			if (aCharacteristic == null)
			{
				Fail(aDeviceID, "Dive computer characteristic not found");
				return;
			}

			dataCharacteristics[aDeviceID] = aCharacteristic;
			aCharacteristic.ValueChanged += (aSender, aValue) =>
			{
				// The bytes are copied on the event thread, before the event arguments go out of
				// scope.
				byte[] someBytes = aValue.CharacteristicValue.ToArray();
				OnUIThread(() =>
				{
					// Events from a characteristic that is no longer stored for this device, after
					// Forget or a reconnect, are dropped.
					if (dataCharacteristics.TryGetValue(aDeviceID, out GattCharacteristic aListeningCharacteristic) && aListeningCharacteristic == aSender)
						Call("ble_did_receive", new Dictionary<string, object> { { "device_id", aDeviceID }, { "data", Convert.ToBase64String(someBytes) } });
				});
			};
			// Notify is chosen whenever the characteristic offers it, even if Indicate is offered
			// too.
			GattClientCharacteristicConfigurationDescriptorValue anOption = (aCharacteristic.CharacteristicProperties & GattCharacteristicProperties.Notify) != 0 ?
				GattClientCharacteristicConfigurationDescriptorValue.Notify : GattClientCharacteristicConfigurationDescriptorValue.Indicate;
			GattCommunicationStatus aNotifyStatus = await aCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(anOption);
			if (aNotifyStatus != GattCommunicationStatus.Success)
			{
				Fail(aDeviceID, "Notifications refused");
				return;
			}

			// The driver hears of the connection only after notifications are enabled, so it
			// cannot write before replies can arrive.
			OnUIThread(() => Call("ble_did_connect", new Dictionary<string, object> { { "device_id", aDeviceID } }));
		}
		catch (Exception anException)
		{
			Fail(aDeviceID, anException.Message);
		}
	}

	void Write(byte[] someBytes, string aDeviceID)
	{
		if (!dataCharacteristics.TryGetValue(aDeviceID, out GattCharacteristic aCharacteristic))
		{
			// Reported as a disconnect without Forget, since no data characteristic is stored.
			DidDisconnect(aDeviceID, "Write while not connected");
			return;
		}
		// The computer decides how it wants to be written to
		GattWriteOption anOption = (aCharacteristic.CharacteristicProperties & GattCharacteristicProperties.Write) != 0 ? GattWriteOption.WriteWithResponse : GattWriteOption.WriteWithoutResponse;
		// The driver does a number of small writes in order; forward them
		// in that order and one at a time.
		Task aPreviousWrite = pendingWrites.TryGetValue(aDeviceID, out Task aWriteTask) ? aWriteTask : Task.CompletedTask;
		// For writes A then B, B's DoWrite starts only once A's WriteValueAsync has finished;
		// Unwrap makes the stored task wait for the inner write, not just for its start.
		pendingWrites[aDeviceID] = aPreviousWrite.ContinueWith(_ => DoWrite()).Unwrap();

		async Task DoWrite()
		{
			// DoWrite catches every exception itself, so the chain keeps going after a failed
			// write.
			try
			{
				GattCommunicationStatus aStatus = await aCharacteristic.WriteValueAsync(someBytes.AsBuffer(), anOption);
				if (aStatus != GattCommunicationStatus.Success)
					OnUIThread(() => Fail(aDeviceID, string.Format("Write failed ({0})", aStatus)));
			}
			catch (Exception anException)
			{
				OnUIThread(() => Fail(aDeviceID, anException.Message));
			}
		}
	}

	void Disconnect(string aDeviceID)
	{
		// No ble_did_disconnect is sent here, and because Forget removes the connected entry
		// first, the status handler ignores the drop that follows.
		Forget(aDeviceID);
	}

	// Forget everything about a peripheral that is not usable (any longer)
	void Forget(string aDeviceID)
	{
		// Entries are removed before disposal so handlers already see the device as gone; calling
		// this for an unknown address does nothing.
		dataCharacteristics.Remove(aDeviceID);
		pendingWrites.Remove(aDeviceID);
		if (services.TryGetValue(aDeviceID, out IReadOnlyList<GattDeviceService> someServices))
		{
			services.Remove(aDeviceID);
			foreach (GattDeviceService aService in someServices)
				aService.Dispose();
		}
		if (connected.TryGetValue(aDeviceID, out BluetoothLEDevice aPeripheral))
		{
			connected.Remove(aDeviceID);
			aPeripheral.Dispose();
		}
	}

	void Fail(string aDeviceID, string anError)
	{
		// Forget and the report run together on the UI thread, so the dictionaries are only
		// changed there.
		OnUIThread(() =>
		{
			Forget(aDeviceID);
			DidDisconnect(aDeviceID, anError);
		});
	}

	void DidDisconnect(string aDeviceID, string anError)
	{
		Dictionary<string, object> aParameters = new Dictionary<string, object> { { "device_id", aDeviceID } };
		// A link loss passes null, giving just device_id; failures add their message under error.
		if (anError != null)
			aParameters["error"] = anError;
		Call("ble_did_disconnect", aParameters);
	}
}
