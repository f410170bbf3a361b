/*
 * Presents a paired Bluetooth LE adapter as an IElmLink. Find enumerates paired LE devices and
 * passes each to TryDevice, which opens a device exposing a service whose UUID starts with
 * 0000fff0 and picks a notify and a write characteristic; Elm327.Greet then confirms that an ELM
 * answers over it. OnNotify appends incoming bytes to a shared queue under rxLock, and ReadByte
 * takes them out one at a time, blocking on the same monitor. Every WinRT async call is made
 * synchronous by Await, which polls with a millisecond timeout. Close unhooks the handler and
 * disposes the service and device.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Storage.Streams;

// BLE-транспорт: IElmLink поверх GATT, входящие байты копятся в очереди
// по нотификациям.

internal class BleElmLink : IElmLink
{
    /// <summary>
    /// Filled on the notification callback thread and drained by ReadByte, so every access takes
    /// rxLock, which is also the monitor that ReadByte waits on.
    /// </summary>
    private readonly Queue<byte> rx = new Queue<byte>();
    private readonly object rxLock = new object();
    private string tag = "BLE";
    private BluetoothLEDevice dev;
    private GattDeviceService svc;
    private GattCharacteristic wr, nt;
    /// <summary>
    /// Set once in TryDevice to WriteWithoutResponse when the write characteristic supports it, and
    /// to WriteWithResponse otherwise.
    /// </summary>
    private GattWriteOption wropt;

    /// <summary>
    /// Only checks the fields, which Close nulls; a dropped radio link still reads as open, and
    /// StillThere covers that case.
    /// </summary>
    public bool IsOpen { get { return dev != null && wr != null; } }
    public string Tag { get { return tag; } }

    // Связь с устройством еще есть (ConnectionStatus == Connected).
    public bool StillThere()
    {
        // Any exception while reading the status counts as not connected.
        try
        {
            return dev != null &&
                dev.ConnectionStatus == BluetoothConnectionStatus.Connected;
        }
        catch { return false; }
    }

    // Ждет асинхронную операцию с таймаутом (мс).
    private static T Await<T>(Windows.Foundation.IAsyncOperation<T> op, int ms)
    {
        // Polls every 10 ms and blocks the calling thread. The int subtraction gives the right
        // elapsed time even when TickCount wraps. For example, with ms=5000, once more than 5000
        // ms have passed the operation is cancelled and a TimeoutException is thrown.
        int t0 = Environment.TickCount;
        while (op.Status == Windows.Foundation.AsyncStatus.Started)
        {
            if (Environment.TickCount - t0 > ms)
            {
                try { op.Cancel(); } catch { }
                throw new TimeoutException("BLE-операция: таймаут " + ms + " мс");
            }
            System.Threading.Thread.Sleep(10);
        }
        // An Error or Canceled status becomes a plain Exception that names the status.
        if (op.Status != Windows.Foundation.AsyncStatus.Completed)
            throw new Exception("BLE-операция: " + op.Status);
        return op.GetResults();
    }

    // Ищет спаренный BLE-адаптер с сервисом FFF0 и проверяет его ELM-ом.
    public static BleElmLink Find(out string hello)
    {
        hello = null;
        string sel = BluetoothLEDevice.GetDeviceSelectorFromPairingState(true);
        DeviceInformationCollection all;
        // A failed or timed-out enumeration returns null, the same result as finding nothing.
        try { all = Await(DeviceInformation.FindAllAsync(sel), 5000); }
        catch { return null; }
        if (all == null) return null;
        // Devices are tried in enumeration order. The first one that passes both TryDevice and
        // Greet is returned still open, with its greeting placed in hello.
        foreach (DeviceInformation di in all)
        {
            BleElmLink l = null;
            try
            {
                // An exception from any step closes the half-opened link, and the loop moves on to
                // the next device.
                l = TryDevice(di.Id, di.Name);
                if (l == null) continue;
                string h = Elm327.Greet(l);
                if (h != null)
                {
                    hello = h;
                    return l;
                }
            }
            catch { try { if (l != null) l.Close(); } catch { } }
        }
        return null;
    }

    /// <summary>
    /// Returns null when the device lacks the FFF0 service or a suitable pair of characteristics.
    /// On an exception it disposes whatever it has opened so far and then rethrows.
    /// </summary>
    private static BleElmLink TryDevice(string id, string name)
    {
        BluetoothLEDevice d = Await(BluetoothLEDevice.FromIdAsync(id), 6000);
        if (d == null) return null;
        GattDeviceService svc = null; BleElmLink l = null;
        try
        {
            // Список сервисов сначала проверяем по кэшу (мгновенно), и только
            // при совпадении — повтор с реальным обнаружением сервисов устройства.
            bool cacheHasIt = false;
            var cached = Await(d.GetGattServicesAsync(BluetoothCacheMode.Cached), 4000);
            foreach (var sv in cached.Services)
            {
                // Matching is done by prefix on the lowercase text form of the Guid. Cached
                // services are only checked for presence and are disposed straight away.
                if (sv.Uuid.ToString().StartsWith("0000fff0")) cacheHasIt = true;
                sv.Dispose();
            }
            if (!cacheHasIt) { d.Dispose(); return null; }
            var sr = Await(d.GetGattServicesAsync(BluetoothCacheMode.Uncached), 8000);
            foreach (GattDeviceService s in sr.Services)
            {
                // The first matching service is kept and becomes the link's own. Every other
                // service is disposed.
                if (svc == null && s.Uuid.ToString().StartsWith("0000fff0")) svc = s;
                else s.Dispose();
            }
            if (svc == null) { d.Dispose(); return null; }
            var cr = Await(svc.GetCharacteristicsAsync(BluetoothCacheMode.Uncached), 6000);
            GattCharacteristic wrC = null, ntC = null;
            foreach (GattCharacteristic c in cr.Characteristics)
            {
                GattCharacteristicProperties p = c.CharacteristicProperties;
                // Takes the first notify-capable and the first writable characteristic, which may
                // be the same characteristic.
                if ((p & GattCharacteristicProperties.Notify) != 0 && ntC == null) ntC = c;
                if ((p & (GattCharacteristicProperties.Write |
                          GattCharacteristicProperties.WriteWithoutResponse)) != 0 && wrC == null) wrC = c;
            }
            if (wrC == null || ntC == null) { svc.Dispose(); d.Dispose(); return null; }
            l = new BleElmLink();
            l.dev = d; l.svc = svc; l.wr = wrC; l.nt = ntC;
            l.wropt = ((wrC.CharacteristicProperties &
                GattCharacteristicProperties.WriteWithoutResponse) != 0)
                ? GattWriteOption.WriteWithoutResponse : GattWriteOption.WriteWithResponse;
            l.tag = "BLE " + (string.IsNullOrEmpty(name) ? "ELM" : name);
            // The handler is attached before notifications are enabled, so values sent as soon as
            // the descriptor is written still reach the queue.
            ntC.ValueChanged += l.OnNotify;
            var cs = Await(ntC.WriteClientCharacteristicConfigurationDescriptorAsync(
                GattClientCharacteristicConfigurationDescriptorValue.Notify), 6000);
            // If enabling fails, Close unhooks the handler and disposes the service and device.
            if (cs != GattCommunicationStatus.Success) { l.Close(); return null; }
            return l;
        }
        // выбранный сервис и подписка на уведомления освобождаются вместе с устройством
        catch { try { if (l != null) l.Close(); else { if (svc != null) svc.Dispose(); d.Dispose(); } } catch { } throw; }
    }

    /// <summary>
    /// Copies the buffer into an array, enqueues the bytes in arrival order, and wakes any ReadByte
    /// waiting on rxLock. Exceptions are swallowed so that the callback never throws.
    /// </summary>
    private void OnNotify(GattCharacteristic s, GattValueChangedEventArgs a)
    {
        try
        {
            byte[] b = new byte[a.CharacteristicValue.Length];
            DataReader.FromBuffer(a.CharacteristicValue).ReadBytes(b);
            lock (rxLock)
            {
                for (int i = 0; i < b.Length; i++) rx.Enqueue(b[i]);
                System.Threading.Monitor.PulseAll(rxLock);
            }
        }
        catch { }
    }

    /// <summary>
    /// The text is sent as ASCII in a single GATT write. A failure status raises IOException, and a
    /// timeout raises TimeoutException from Await.
    /// </summary>
    public void Write(string s)
    {
        var w = new DataWriter();
        w.WriteBytes(System.Text.Encoding.ASCII.GetBytes(s));
        var r = Await(wr.WriteValueAsync(w.DetachBuffer(), wropt), 4000);
        if (r != GattCommunicationStatus.Success)
            throw new IOException("BLE-запись: " + r);
    }

    public int ReadByte()
    {
        // Ответ ELM идет без размера: при пустой очереди ждем байт до 600 мс.
        lock (rxLock)
        {
            // Monitor.Wait returns early when OnNotify pulses. The second check turns a 600 ms
            // silence into a TimeoutException.
            if (rx.Count == 0)
                System.Threading.Monitor.Wait(rxLock, 600);
            if (rx.Count == 0) throw new TimeoutException();
            return rx.Dequeue();
        }
    }

    /// <summary>
    /// Drops bytes already queued; notifications that arrive later are still added.
    /// </summary>
    public void DiscardInBuffer()
    {
        lock (rxLock) { rx.Clear(); }
    }

    /// <summary>
    /// Each step has its own try, so one failure does not stop the rest. Because the fields are
    /// nulled afterwards, a second call does nothing.
    /// </summary>
    public void Close()
    {
        try { if (nt != null) nt.ValueChanged -= OnNotify; } catch { }
        try { if (svc != null) svc.Dispose(); } catch { }
        try { if (dev != null) dev.Dispose(); } catch { }
        wr = null; nt = null; svc = null; dev = null;
    }
}
