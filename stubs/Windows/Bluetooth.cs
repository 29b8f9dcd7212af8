// Stand-in for the WinRT types that DiveComputerBluetooth names (Windows.Devices.Bluetooth,
// Windows.Devices.Radios, Windows.Storage.Streams and their .NET extensions): WinRT is not
// served for net48, and a Bluetooth radio with a dive computer is a device this machine lacks.
// The radio and its dive computers come from STANDIN_BLUETOOTH_DEVICES
// ("00A0C6123456=Shearwater Perdix;…", 12 hex digits = advertised name): unset, there is no
// adapter. Each device is a loopback dive computer: one service, one characteristic that can
// be written and notifies, and every value written to it comes back as a notification.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Radios;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
	public delegate void TypedEventHandler<TSender, TResult>(TSender aSender, TResult aResult);
}

namespace Windows.Devices.Radios
{
	public enum RadioState { Unknown, On, Off, Disabled }

	public class Radio
	{
		/// <summary>
		/// Always On in this stub; the real Radio reports the radio's actual state, which can be
		/// Off or Disabled.
		/// </summary>
		public RadioState State => RadioState.On;
	}
}

namespace Windows.Storage.Streams
{
	public interface IBuffer { }
}

namespace System
{
	public static class WindowsRuntimeSystemExtensions
	{
		public static Task<T> AsTask<T>(this Task<T> anOperation) => anOperation;
	}
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
	public static class WindowsRuntimeBufferExtensions
	{
		class ArrayBuffer : IBuffer
		{
			internal byte[] bytes;
		}

		public static IBuffer AsBuffer(this byte[] someBytes) => new ArrayBuffer { bytes = someBytes.ToArray() };
		public static byte[] ToArray(this IBuffer aBuffer) => ((ArrayBuffer)aBuffer).bytes.ToArray();
	}
}

namespace Windows.Devices.Bluetooth
{
	public enum BluetoothCacheMode { Cached, Uncached }
	public enum BluetoothConnectionStatus { Disconnected, Connected }

	public class BluetoothAdapter
	{
		// The listed dive computers by address; null when the setting is unset.
		internal static readonly Dictionary<ulong, string> devices =
			Environment.GetEnvironmentVariable("STANDIN_BLUETOOTH_DEVICES")?.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
				.Select(aDevice => aDevice.Split(new[] { '=' }, 2))
				.ToDictionary(aDevice => Convert.ToUInt64(aDevice[0], 16), aDevice => aDevice[1]);

		public bool IsLowEnergySupported => true;

		public static Task<BluetoothAdapter> GetDefaultAsync() =>
			Task.FromResult(devices == null ? null : new BluetoothAdapter());

		public Task<Radio> GetRadioAsync() => Task.FromResult(new Radio());
	}

	public class BluetoothLEDevice : IDisposable
	{
		readonly GattDeviceService service = new GattDeviceService();

		/// <summary>
		/// Always Connected here, and ConnectionStatusChanged is never raised, while the real
		/// device reports and signals changes of its link.
		/// </summary>
		public BluetoothConnectionStatus ConnectionStatus => BluetoothConnectionStatus.Connected;
		public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged;

		public static Task<BluetoothLEDevice> FromBluetoothAddressAsync(ulong anAddress) =>
			Task.FromResult(BluetoothAdapter.devices?.ContainsKey(anAddress) == true ? new BluetoothLEDevice() : null);

		public Task<GattDeviceServicesResult> GetGattServicesAsync(BluetoothCacheMode aMode) =>
			Task.FromResult(new GattDeviceServicesResult { Services = new[] { service } });

		/// <summary>
		/// The UUID is ignored and the one service returned; the real call returns only services
		/// with that UUID.
		/// </summary>
		public Task<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid aUuid, BluetoothCacheMode aMode) =>
			GetGattServicesAsync(aMode);

		public void Dispose() { }
	}
}

namespace Windows.Devices.Bluetooth.Advertisement
{
	public enum BluetoothLEScanningMode { Passive, Active }
	public enum BluetoothLEAdvertisementWatcherStatus { Created, Started, Stopping, Stopped, Aborted }

	public class BluetoothLEAdvertisement
	{
		public string LocalName { get; internal set; }
	}

	public class BluetoothLEAdvertisementReceivedEventArgs
	{
		public ulong BluetoothAddress { get; internal set; }
		public BluetoothLEAdvertisement Advertisement { get; internal set; }
	}

	public class BluetoothLEAdvertisementWatcher
	{
		public BluetoothLEScanningMode ScanningMode { get; set; }
		public BluetoothLEAdvertisementWatcherStatus Status { get; private set; }
		public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

		// Each listed device is heard once, on another thread, as the radio would.
		public void Start()
		{
			Status = BluetoothLEAdvertisementWatcherStatus.Started;
			Task.Run(() =>
			{
				foreach (KeyValuePair<ulong, string> aDevice in BluetoothAdapter.devices ?? new Dictionary<ulong, string>())
					Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs { BluetoothAddress = aDevice.Key,
						Advertisement = new BluetoothLEAdvertisement { LocalName = aDevice.Value } });
			});
		}

		public void Stop() => Status = BluetoothLEAdvertisementWatcherStatus.Stopped;
	}
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
	public enum GattCommunicationStatus { Success, Unreachable, ProtocolError, AccessDenied }
	public enum GattClientCharacteristicConfigurationDescriptorValue { None, Notify, Indicate }
	public enum GattWriteOption { WriteWithResponse, WriteWithoutResponse }

	[Flags]
	public enum GattCharacteristicProperties
	{
		None = 0, Broadcast = 1, Read = 2, WriteWithoutResponse = 4, Write = 8, Notify = 16, Indicate = 32
	}

	public class GattDeviceServicesResult
	{
		/// <summary>
		/// Always Success here; the real result can carry Unreachable and other failures.
		/// </summary>
		public GattCommunicationStatus Status => GattCommunicationStatus.Success;
		public IReadOnlyList<GattDeviceService> Services { get; internal set; }
	}

	public class GattCharacteristicsResult
	{
		public GattCommunicationStatus Status => GattCommunicationStatus.Success;
		public IReadOnlyList<GattCharacteristic> Characteristics { get; internal set; }
	}

	public class GattDeviceService : IDisposable
	{
		readonly GattCharacteristic characteristic = new GattCharacteristic();

		public Task<GattCharacteristicsResult> GetCharacteristicsAsync(BluetoothCacheMode aMode) =>
			Task.FromResult(new GattCharacteristicsResult { Characteristics = new[] { characteristic } });

		// The stand-in holds no link to close.
		public void Dispose() { }
	}

	public class GattValueChangedEventArgs
	{
		public IBuffer CharacteristicValue { get; internal set; }
	}

	public class GattCharacteristic
	{
		public GattCharacteristicProperties CharacteristicProperties =>
			GattCharacteristicProperties.Write | GattCharacteristicProperties.Notify;
		public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

		/// <summary>
		/// The value is ignored and Success returned; the real call writes the descriptor to the
		/// device.
		/// </summary>
		public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(
			GattClientCharacteristicConfigurationDescriptorValue aValue) => Task.FromResult(GattCommunicationStatus.Success);

		// The loopback: what is written comes back as a notification, on another thread.
		public Task<GattCommunicationStatus> WriteValueAsync(IBuffer aValue, GattWriteOption anOption)
		{
			Task.Run(() => ValueChanged?.Invoke(this, new GattValueChangedEventArgs { CharacteristicValue = aValue }));
			return Task.FromResult(GattCommunicationStatus.Success);
		}
	}
}
