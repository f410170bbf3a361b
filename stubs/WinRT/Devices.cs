// Stand-in for the Windows Runtime Bluetooth LE API (Windows.Devices.* part), with no real device:
// the device search finds nothing, FromIdAsync gives null, and so BleElmLink.Find returns null.

using System;
using System.Collections;
using System.Collections.Generic;
using Windows.Foundation;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace Windows.Devices.Enumeration
{
    public sealed class DeviceInformation
    {
        internal DeviceInformation() { }
        public string Id { get; internal set; }
        public string Name { get; internal set; }

        // No device is ever found: completes at once with an empty collection.
        public static IAsyncOperation<DeviceInformationCollection> FindAllAsync(string aqsFilter)
        {
            return new DoneOperation<DeviceInformationCollection>(new DeviceInformationCollection());
        }
    }

    public sealed class DeviceInformationCollection : IReadOnlyList<DeviceInformation>
    {
        private readonly List<DeviceInformation> items = new List<DeviceInformation>();
        internal DeviceInformationCollection() { }
        public int Count { get { return items.Count; } }
        public DeviceInformation this[int index] { get { return items[index]; } }
        public IEnumerator<DeviceInformation> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothCacheMode
    {
        Cached = 0,
        Uncached = 1,
    }

    public enum BluetoothConnectionStatus
    {
        Disconnected = 0,
        Connected = 1,
    }

    public sealed class BluetoothLEDevice : IDisposable
    {
        private BluetoothLEDevice() { }

        public static string GetDeviceSelectorFromPairingState(bool pairingState)
        {
            return "System.Devices.Aep.IsPaired:=" + (pairingState ? "System.StructuredQueryType.Boolean#True"
                                                                   : "System.StructuredQueryType.Boolean#False");
        }

        // There is no device behind any id: completes at once with null.
        public static IAsyncOperation<BluetoothLEDevice> FromIdAsync(string deviceId)
        {
            return new DoneOperation<BluetoothLEDevice>(null);
        }

        public BluetoothConnectionStatus ConnectionStatus { get { return BluetoothConnectionStatus.Disconnected; } }

        public IAsyncOperation<GattDeviceServicesResult> GetGattServicesAsync(BluetoothCacheMode cacheMode)
        {
            return new DoneOperation<GattDeviceServicesResult>(new GattDeviceServicesResult());
        }

        public void Dispose() { }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    using Windows.Devices.Bluetooth;
    using Windows.Storage.Streams;

    [Flags]
    public enum GattCharacteristicProperties : uint
    {
        None = 0,
        WriteWithoutResponse = 4,
        Write = 8,
        Notify = 16,
    }

    public enum GattWriteOption
    {
        WriteWithResponse = 0,
        WriteWithoutResponse = 1,
    }

    public enum GattClientCharacteristicConfigurationDescriptorValue
    {
        None = 0,
        Notify = 1,
    }

    public enum GattCommunicationStatus
    {
        Success = 0,
        Unreachable = 1,
    }

    public sealed class GattDeviceServicesResult
    {
        internal GattDeviceServicesResult() { }
        public IReadOnlyList<GattDeviceService> Services { get; } = new GattDeviceService[0];
    }

    public sealed class GattDeviceService : IDisposable
    {
        private GattDeviceService() { }
        public Guid Uuid { get; private set; }

        public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsAsync(BluetoothCacheMode cacheMode)
        {
            return new DoneOperation<GattCharacteristicsResult>(new GattCharacteristicsResult());
        }

        public void Dispose() { }
    }

    public sealed class GattCharacteristicsResult
    {
        internal GattCharacteristicsResult() { }
        public IReadOnlyList<GattCharacteristic> Characteristics { get; } = new GattCharacteristic[0];
    }

    public sealed class GattCharacteristic
    {
        private GattCharacteristic() { }
        public GattCharacteristicProperties CharacteristicProperties { get; private set; }

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        public IAsyncOperation<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(
            GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            return new DoneOperation<GattCommunicationStatus>(GattCommunicationStatus.Unreachable);
        }

        public IAsyncOperation<GattCommunicationStatus> WriteValueAsync(IBuffer value, GattWriteOption writeOption)
        {
            return new DoneOperation<GattCommunicationStatus>(GattCommunicationStatus.Unreachable);
        }

        // Nothing ever notifies; kept so the event has a raiser.
        internal void OnValueChanged(IBuffer value)
        {
            var h = ValueChanged;
            if (h != null) h(this, new GattValueChangedEventArgs(value));
        }
    }

    public sealed class GattValueChangedEventArgs
    {
        internal GattValueChangedEventArgs(IBuffer value) { CharacteristicValue = value; }
        public IBuffer CharacteristicValue { get; private set; }
    }
}

// Only imported by the program (a `using` needs the namespace to exist); no type of them is used.
namespace Windows.Devices.Bluetooth.Rfcomm
{
    internal static class NamespacePlaceholder { }
}

namespace Windows.Devices.SerialCommunication
{
    internal static class NamespacePlaceholder { }
}
