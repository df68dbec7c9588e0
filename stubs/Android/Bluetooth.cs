// Stand-in for Android's Bluetooth stack (Mono.Android's Android.Bluetooth, Android.Bluetooth.LE and
// Java.Util.UUID), the members the app's BLE service calls: a small simulated phone radio. It scans the
// simulated devices in range (stubs/Devices), keeps bonds with PIN pairing, and runs GATT connections
// with service discovery, reads, writes, descriptor writes and notifications. As on Android (API 32
// here), scan results come on the main looper, GATT callbacks come in order on one "binder" thread,
// only one GATT read/write is in flight per connection, and a closed BluetoothGatt gets no callbacks.
using System.Collections.Concurrent;
using System.Text;
using Android.Bluetooth.LE;
using Stubs.Devices;

namespace Java.Util
{
    public sealed class UUID : Java.Lang.Object
    {
        readonly Guid value;
        UUID(Guid value) { this.value = value; }

        /// <summary>
        /// A malformed string throws .NET's ArgumentException here, where Java's UUID.fromString
        /// throws IllegalArgumentException, which surfaces as Java.Lang.IllegalArgumentException on
        /// Android.
        /// </summary>
        public static UUID FromString(string name) =>
            Guid.TryParseExact(name, "D", out var guid) ? new UUID(guid) : throw new ArgumentException("Invalid UUID string: " + name);

        /// <summary>Lower case, as Java writes it.</summary>
        public override string ToString() => value.ToString("D");
        public override bool Equals(object obj) => obj is UUID other && other.value == value;
        public override int GetHashCode() => value.GetHashCode();
    }
}

namespace Android.Bluetooth
{
    using Java.Util;

    public enum Bond { None = 10, Bonding = 11, Bonded = 12 }
    public enum BluetoothTransports { Le = 2 }
    public enum ProfileState { Disconnected = 0, Connected = 2 }
    public enum GattWriteType { NoResponse = 1, Default = 2 }

    [Flags]
    public enum GattProperty { Read = 2, WriteNoResponse = 4, Write = 8, Notify = 16, Indicate = 32 }

    /// <summary>Android's named statuses; the stack's own codes (8, 19, 133) come as plain numbers.</summary>
    public enum GattStatus { Success = 0, ReadNotPermitted = 2, WriteNotPermitted = 3, RequestNotSupported = 6, InvalidAttributeLength = 13, Failure = 257 }

    public enum CurrentBluetoothStatusCodes { Success = 0, ErrorGattWriteNotAllowed = 200, ErrorGattWriteRequestBusy = 201, ErrorUnknown = int.MaxValue }

    public sealed class BluetoothManager : Java.Lang.Object
    {
        internal static BluetoothManager Instance { get; } = new BluetoothManager();
        BluetoothManager() { }
        public BluetoothAdapter Adapter { get; } = new BluetoothAdapter();
    }

    public sealed class BluetoothAdapter : Java.Lang.Object
    {
        readonly Dictionary<string, BluetoothDevice> devices = new();

        internal BluetoothAdapter() { }

        public BluetoothLeScanner BluetoothLeScanner { get; } = new BluetoothLeScanner();

        /// <summary>Classic (BR/EDR) inquiry: the simulated devices are LE only, so it finds nothing.</summary>
        public bool StartDiscovery() => true;
        public bool CancelDiscovery() => true;

        /// <summary>One object per address; the address must be upper-case "XX:XX:XX:XX:XX:XX" as on Android.</summary>
        public BluetoothDevice GetRemoteDevice(string address)
        {
            // An invalid address throws .NET's ArgumentException here; Android throws
            // IllegalArgumentException, seen as Java.Lang.IllegalArgumentException.
            if (address == null || address.Length != 17 || !address.Select((c, i) => i % 3 == 2 ? c == ':' : Uri.IsHexDigit(c) && !char.IsLower(c)).All(ok => ok))
                throw new ArgumentException(address + " is not a valid Bluetooth address");
            lock (devices)
            {
                if (!devices.TryGetValue(address, out var device))
                    devices[address] = device = new BluetoothDevice(address);
                return device;
            }
        }

        /// <summary>The phone forgets every bond (test reset).</summary>
        internal void ForgetBonds()
        {
            lock (devices)
                foreach (var device in devices.Values)
                    device.ForgetBond();
        }
    }

    public sealed class BluetoothDevice : Java.Lang.Object
    {
        public const string ActionBondStateChanged = "android.bluetooth.device.action.BOND_STATE_CHANGED";
        public const string ActionPairingRequest = "android.bluetooth.device.action.PAIRING_REQUEST";
        public const string ExtraDevice = "android.bluetooth.device.extra.DEVICE";
        public const string ExtraBondState = "android.bluetooth.device.extra.BOND_STATE";
        public const string ExtraPreviousBondState = "android.bluetooth.device.extra.PREVIOUS_BOND_STATE";
        public const string ExtraPairingVariant = "android.bluetooth.device.extra.PAIRING_VARIANT";
        const int PairingVariantPin = 0;

        readonly object gate = new();
        Bond bondState = Bond.None;
        int bondAttempt;
        bool pinSent;

        internal BluetoothDevice(string address) { Address = address; }

        public string Address { get; }

        /// <summary>The name the phone heard the device advertise; null for a device it does not know.</summary>
        public string Name => SimulatedRadio.Find(Address)?.Name;

        public Bond BondState { get { lock (gate) return bondState; } }

        /// <summary>
        /// Starts pairing: Bonding is broadcast, then the PIN pairing request. Without a PIN within 10 s
        /// the bond falls back to None.
        /// </summary>
        public bool CreateBond()
        {
            int attempt;
            lock (gate)
            {
                if (bondState != Bond.None)
                    return false;
                attempt = ++bondAttempt;
                pinSent = false;
                bondState = Bond.Bonding;
            }
            BroadcastBondState(Bond.Bonding, Bond.None);
            if (SimulatedRadio.Find(Address)?.Reachable == true)
                Broadcast(new Android.Content.Intent(ActionPairingRequest).PutExtra(ExtraDevice, this).PutExtra(ExtraPairingVariant, PairingVariantPin));
            Task.Delay(10000).ContinueWith(_ => EndBonding(attempt, Bond.None, onlyWithoutPin: true));
            return true;
        }

        /// <summary>Sends the PIN to the device; its verdict comes back as a bond state broadcast.</summary>
        public bool SetPin(byte[] pin)
        {
            int attempt;
            lock (gate)
            {
                if (bondState != Bond.Bonding || pinSent || pin == null)
                    return false;
                pinSent = true;
                attempt = bondAttempt;
            }
            Task.Delay(50).ContinueWith(_ =>
                EndBonding(attempt, SimulatedRadio.Find(Address)?.AcceptsPairing(Encoding.ASCII.GetString(pin)) == true ? Bond.Bonded : Bond.None, onlyWithoutPin: false));
            return true;
        }

        /// <summary>
        /// Connects on the LE transport in the background; the result comes to the callback as a
        /// connection state change.
        /// </summary>
        public BluetoothGatt ConnectGatt(Android.Content.Context context, bool autoConnect, BluetoothGattCallback callback, BluetoothTransports transport)
        {
            // The context and transport arguments are ignored, every link being LE, and no
            // BLUETOOTH_CONNECT check is made, though Android 12 and later throws
            // SecurityException when that permission is missing.
            var gatt = new BluetoothGatt(this, callback);
            gatt.Connect(autoConnect);
            return gatt;
        }

        void EndBonding(int attempt, Bond result, bool onlyWithoutPin)
        {
            lock (gate)
            {
                if (attempt != bondAttempt || bondState != Bond.Bonding || (onlyWithoutPin && pinSent))
                    return;
                bondState = result;
            }
            BroadcastBondState(result, Bond.Bonding);
        }

        internal void ForgetBond()
        {
            lock (gate)
            {
                bondState = Bond.None;
                bondAttempt++;
            }
        }

        void BroadcastBondState(Bond state, Bond previous) =>
            Broadcast(new Android.Content.Intent(ActionBondStateChanged).PutExtra(ExtraDevice, this)
                .PutExtra(ExtraBondState, (int)state).PutExtra(ExtraPreviousBondState, (int)previous));

        static void Broadcast(Android.Content.Intent intent) => Android.App.Application.Context?.SendBroadcast(intent);
    }

    public abstract class BluetoothGattCallback : Java.Lang.Object
    {
        public virtual void OnConnectionStateChange(BluetoothGatt gatt, GattStatus status, ProfileState newState) { }
        public virtual void OnServicesDiscovered(BluetoothGatt gatt, GattStatus status) { }
        /// <summary>The API 33 form; this API 32 phone calls the 3-argument one.</summary>
        public virtual void OnCharacteristicRead(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, byte[] value, GattStatus status) { }
        public virtual void OnCharacteristicRead(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status) { }
        public virtual void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status) { }
        /// <summary>The API 33 form; this API 32 phone calls the 2-argument one.</summary>
        public virtual void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, byte[] value) { }
        public virtual void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic) { }
        public virtual void OnReadRemoteRssi(BluetoothGatt gatt, int rssi, GattStatus status) { }
        public virtual void OnMtuChanged(BluetoothGatt gatt, int mtu, GattStatus status) { }
        public virtual void OnDescriptorWrite(BluetoothGatt gatt, BluetoothGattDescriptor descriptor, GattStatus status) { }
        public virtual void OnDescriptorRead(BluetoothGatt gatt, BluetoothGattDescriptor descriptor, GattStatus status) { }
    }

    /// <summary>The binder thread that GATT callbacks arrive on, one after another.</summary>
    static class BinderThread
    {
        static readonly BlockingCollection<Action> queue = new();

        static BinderThread()
        {
            new Thread(() =>
            {
                foreach (var action in queue.GetConsumingEnumerable())
                {
                    try { action(); }
                    catch (Exception ex) { Console.Error.WriteLine("[binder] unhandled exception in callback: " + ex); }
                }
            }) { IsBackground = true, Name = "binder" }.Start();
        }

        public static void Post(Action action) => queue.Add(action);
    }

    public sealed class BluetoothGatt : Java.Lang.Object
    {
        /// <summary>The stack's statuses for a lost link, a link the peer ended, and a failed connect.</summary>
        internal const GattStatus LinkTimeout = (GattStatus)8, PeerTerminated = (GattStatus)19, ConnectFailed = (GattStatus)133;

        enum LinkState { Connecting, Connected, Disconnected }

        readonly BluetoothDevice device;
        readonly BluetoothGattCallback callback;
        readonly object gate = new();
        SimulatedDevice peer;
        LinkState state = LinkState.Disconnected;
        volatile bool closed;
        bool busy;
        List<BluetoothGattService> services = new();
        readonly HashSet<BluetoothGattCharacteristic> notifying = new();

        internal BluetoothGatt(BluetoothDevice device, BluetoothGattCallback callback)
        {
            this.device = device;
            this.callback = callback;
        }

        public IList<BluetoothGattService> Services { get { lock (gate) return services.ToList(); } }

        public BluetoothGattService GetService(UUID uuid)
        {
            lock (gate) return services.FirstOrDefault(s => s.Uuid.Equals(uuid));
        }

        /// <summary>Direct connect: keeps trying for 30 s (without end when autoConnect), then fails with 133.</summary>
        internal void Connect(bool autoConnect)
        {
            lock (gate) state = LinkState.Connecting;
            var deadline = autoConnect ? DateTime.MaxValue : DateTime.UtcNow.AddSeconds(30);
            Task.Run(async () =>
            {
                while (true)
                {
                    await Task.Delay(100);
                    lock (gate)
                        if (state != LinkState.Connecting)
                            return;
                    var target = SimulatedRadio.Find(device.Address);
                    if (target != null && target.Accept(this))
                    {
                        lock (gate)
                        {
                            if (state != LinkState.Connecting)
                            {
                                target.Release(this);
                                return;
                            }
                            state = LinkState.Connected;
                            peer = target;
                        }
                        Deliver(cb => cb.OnConnectionStateChange(this, GattStatus.Success, ProfileState.Connected));
                        target.LinkUp(this, device.BondState == Bond.Bonded);
                        return;
                    }
                    if (DateTime.UtcNow >= deadline)
                    {
                        lock (gate)
                        {
                            if (state != LinkState.Connecting)
                                return;
                            state = LinkState.Disconnected;
                        }
                        Deliver(cb => cb.OnConnectionStateChange(this, ConnectFailed, ProfileState.Disconnected));
                        return;
                    }
                }
            });
        }

        /// <summary>Ends the link (or the attempt); the Disconnected callback follows a little later.</summary>
        public void Disconnect()
        {
            SimulatedDevice target;
            lock (gate)
            {
                if (state == LinkState.Disconnected)
                    return;
                target = peer;
                peer = null;
                state = LinkState.Disconnected;
                busy = false;
            }
            target?.Release(this);
            Task.Delay(20).ContinueWith(_ => Deliver(cb => cb.OnConnectionStateChange(this, GattStatus.Success, ProfileState.Disconnected)));
        }

        /// <summary>Unregisters the callback: nothing more is delivered, and the link goes down.</summary>
        public void Close()
        {
            closed = true;
            Disconnect();
        }

        /// <summary>The hidden refresh(): clears the cached services. Found by reflection.</summary>
        bool Refresh()
        {
            lock (gate) services = new List<BluetoothGattService>();
            return true;
        }

        public bool DiscoverServices()
        {
            SimulatedDevice target;
            lock (gate)
            {
                if (state != LinkState.Connected || closed)
                    return false;
                target = peer;
                services = new List<BluetoothGattService>();
            }
            target.Discover(this, table =>
            {
                var found = new List<BluetoothGattService>();
                foreach (var s in table)
                {
                    var service = new BluetoothGattService(s.Uuid);
                    foreach (var c in s.Characteristics)
                    {
                        var characteristic = new BluetoothGattCharacteristic(service, c.Uuid, c.Properties);
                        if (c.HasCccd)
                            characteristic.Descriptors.Add(new BluetoothGattDescriptor(characteristic, SimulatedDevice.CccdUuid));
                        service.Characteristics.Add(characteristic);
                    }
                    found.Add(service);
                }
                Deliver(cb =>
                {
                    lock (gate) services = found;
                    cb.OnServicesDiscovered(this, GattStatus.Success);
                });
            });
            return true;
        }

        /// <summary>Local registration: notifications of this characteristic reach the callback only when on.</summary>
        public bool SetCharacteristicNotification(BluetoothGattCharacteristic characteristic, bool enable)
        {
            if (closed)
                return false;
            lock (gate)
            {
                if (enable) notifying.Add(characteristic);
                else notifying.Remove(characteristic);
            }
            return true;
        }

        public bool ReadCharacteristic(BluetoothGattCharacteristic characteristic)
        {
            if (!characteristic.Properties.HasFlag(GattProperty.Read) || !StartOperation(out var target))
                return false;
            target.Read(this, characteristic.Service.Uuid, characteristic.Uuid, (status, value) => Complete(cb =>
            {
                if (status == GattStatus.Success)
                    characteristic.SetValue(value);
                cb.OnCharacteristicRead(this, characteristic, status);
            }));
            return true;
        }

        /// <summary>Writes the value set on the characteristic; false while another operation is in flight.</summary>
        public bool WriteCharacteristic(BluetoothGattCharacteristic characteristic)
        {
            var value = characteristic.GetValue();
            var writeType = characteristic.WriteType;
            if (value == null || !CanWrite(characteristic) || !StartOperation(out var target))
                return false;
            SendWrite(target, characteristic, value, writeType);
            return true;
        }

        /// <summary>The API 33 form, returning a CurrentBluetoothStatusCodes value.</summary>
        public int WriteCharacteristic(BluetoothGattCharacteristic characteristic, byte[] value, int writeType)
        {
            if (!CanWrite(characteristic))
                return (int)CurrentBluetoothStatusCodes.ErrorGattWriteNotAllowed;
            if (!StartOperation(out var target))
                return (int)(IsBusy ? CurrentBluetoothStatusCodes.ErrorGattWriteRequestBusy : CurrentBluetoothStatusCodes.ErrorUnknown);
            SendWrite(target, characteristic, value, (GattWriteType)writeType);
            return (int)CurrentBluetoothStatusCodes.Success;
        }

        public bool WriteDescriptor(BluetoothGattDescriptor descriptor)
        {
            var value = descriptor.Value;
            if (value == null || !StartOperation(out var target))
                return false;
            SendDescriptor(target, descriptor, value);
            return true;
        }

        /// <summary>The API 33 form, returning a CurrentBluetoothStatusCodes value.</summary>
        public int WriteDescriptor(BluetoothGattDescriptor descriptor, byte[] value)
        {
            if (!StartOperation(out var target))
                return (int)(IsBusy ? CurrentBluetoothStatusCodes.ErrorGattWriteRequestBusy : CurrentBluetoothStatusCodes.ErrorUnknown);
            SendDescriptor(target, descriptor, value);
            return (int)CurrentBluetoothStatusCodes.Success;
        }

        public bool ReadRemoteRssi()
        {
            SimulatedDevice target;
            lock (gate)
            {
                if (state != LinkState.Connected || closed)
                    return false;
                target = peer;
            }
            target.ReadRssi(this, rssi => Deliver(cb => cb.OnReadRemoteRssi(this, rssi, GattStatus.Success)));
            return true;
        }

        // ---- the device's side of the link ----

        /// <summary>The device ended the link (reboot, loss, refusal).</summary>
        internal void LinkLost(GattStatus status)
        {
            lock (gate)
            {
                if (state != LinkState.Connected)
                    return;
                state = LinkState.Disconnected;
                peer = null;
                busy = false;
            }
            Deliver(cb => cb.OnConnectionStateChange(this, status, ProfileState.Disconnected));
        }

        /// <summary>A notification from the device: delivered for a discovered, registered characteristic.</summary>
        internal void Notify(UUID service, UUID characteristicUuid, byte[] value)
        {
            BluetoothGattCharacteristic characteristic;
            lock (gate)
            {
                if (state != LinkState.Connected)
                    return;
                characteristic = services.FirstOrDefault(s => s.Uuid.Equals(service))?.GetCharacteristic(characteristicUuid);
                if (characteristic == null || !notifying.Contains(characteristic))
                    return;
            }
            Deliver(cb =>
            {
                characteristic.SetValue(value);
                cb.OnCharacteristicChanged(this, characteristic);
            });
        }

        bool IsBusy { get { lock (gate) return busy; } }

        static bool CanWrite(BluetoothGattCharacteristic c) => (c.Properties & (GattProperty.Write | GattProperty.WriteNoResponse)) != 0;

        bool StartOperation(out SimulatedDevice target)
        {
            lock (gate)
            {
                target = peer;
                if (state != LinkState.Connected || closed || busy)
                    return false;
                busy = true;
                return true;
            }
        }

        void SendWrite(SimulatedDevice target, BluetoothGattCharacteristic characteristic, byte[] value, GattWriteType writeType) =>
            target.Write(this, characteristic.Service.Uuid, characteristic.Uuid, (byte[])value.Clone(), status =>
                Complete(cb => cb.OnCharacteristicWrite(this, characteristic, writeType == GattWriteType.NoResponse ? GattStatus.Success : status)));

        void SendDescriptor(SimulatedDevice target, BluetoothGattDescriptor descriptor, byte[] value)
        {
            var characteristic = descriptor.Characteristic;
            target.WriteDescriptor(this, characteristic.Service.Uuid, characteristic.Uuid, descriptor.Uuid, (byte[])value.Clone(), status =>
                Complete(cb => cb.OnDescriptorWrite(this, descriptor, status)));
        }

        /// <summary>An operation's answer: the connection is free again, then the callback runs.</summary>
        void Complete(Action<BluetoothGattCallback> call) => BinderThread.Post(() =>
        {
            lock (gate) busy = false;
            if (!closed) call(callback);
        });

        void Deliver(Action<BluetoothGattCallback> call) => BinderThread.Post(() =>
        {
            if (!closed) call(callback);
        });
    }

    public sealed class BluetoothGattService : Java.Lang.Object
    {
        internal BluetoothGattService(UUID uuid) { Uuid = uuid; }

        public UUID Uuid { get; }
        public IList<BluetoothGattCharacteristic> Characteristics { get; } = new List<BluetoothGattCharacteristic>();

        public BluetoothGattCharacteristic GetCharacteristic(UUID uuid) => Characteristics.FirstOrDefault(c => c.Uuid.Equals(uuid));
    }

    public sealed class BluetoothGattCharacteristic : Java.Lang.Object
    {
        byte[] value;

        internal BluetoothGattCharacteristic(BluetoothGattService service, UUID uuid, GattProperty properties)
        {
            Service = service;
            Uuid = uuid;
            Properties = properties;
            WriteType = properties.HasFlag(GattProperty.WriteNoResponse) ? GattWriteType.NoResponse : GattWriteType.Default;
        }

        internal BluetoothGattService Service { get; }
        internal List<BluetoothGattDescriptor> Descriptors { get; } = new();

        public UUID Uuid { get; }
        public GattProperty Properties { get; }
        public GattWriteType WriteType { get; set; }

        public bool SetValue(byte[] value)
        {
            this.value = value;
            return true;
        }

        public byte[] GetValue() => value;

        public BluetoothGattDescriptor GetDescriptor(UUID uuid) => Descriptors.FirstOrDefault(d => d.Uuid.Equals(uuid));
    }

    public sealed class BluetoothGattDescriptor : Java.Lang.Object
    {
        public static IList<byte> EnableNotificationValue => Array.AsReadOnly(new byte[] { 0x01, 0x00 });
        public static IList<byte> EnableIndicationValue => Array.AsReadOnly(new byte[] { 0x02, 0x00 });
        public static IList<byte> DisableNotificationValue => Array.AsReadOnly(new byte[] { 0x00, 0x00 });

        internal BluetoothGattDescriptor(BluetoothGattCharacteristic characteristic, UUID uuid)
        {
            Characteristic = characteristic;
            Uuid = uuid;
        }

        internal BluetoothGattCharacteristic Characteristic { get; }
        internal UUID Uuid { get; }
        internal byte[] Value { get; private set; }

        public bool SetValue(byte[] value)
        {
            Value = value;
            return true;
        }
    }
}

namespace Android.Bluetooth.LE
{
    public enum ScanMode { LowPower = 0, LowLatency = 2 }
    public enum ScanCallbackType { AllMatches = 1 }

    /// <summary>Only the type: the app scans with no filters.</summary>
    public sealed class ScanFilter : Java.Lang.Object { }

    public sealed class ScanSettings : Java.Lang.Object
    {
        internal ScanMode Mode { get; private init; }

        public sealed class Builder : Java.Lang.Object
        {
            ScanMode mode = ScanMode.LowPower;

            public Builder SetScanMode(ScanMode scanMode)
            {
                mode = scanMode;
                return this;
            }

            public ScanSettings Build() => new ScanSettings { Mode = mode };
        }
    }

    public abstract class ScanCallback : Java.Lang.Object
    {
        public virtual void OnScanResult(ScanCallbackType callbackType, ScanResult result) { }
    }

    public sealed class ScanRecord : Java.Lang.Object
    {
        internal ScanRecord(string deviceName) { DeviceName = deviceName; }
        public string DeviceName { get; }
    }

    public sealed class ScanResult : Java.Lang.Object
    {
        internal ScanResult(BluetoothDevice device, ScanRecord scanRecord, int rssi)
        {
            Device = device;
            ScanRecord = scanRecord;
            Rssi = rssi;
        }

        public BluetoothDevice Device { get; }
        public ScanRecord ScanRecord { get; }
        public int Rssi { get; }
    }

    public sealed class BluetoothLeScanner : Java.Lang.Object
    {
        readonly Dictionary<ScanCallback, CancellationTokenSource> scans = new();

        internal BluetoothLeScanner() { }

        /// <summary>
        /// Reports every advertising device in range on the main looper: first within ~300 ms, then about
        /// once a second in low-latency mode (every 3 s otherwise). The app passes no filters.
        /// </summary>
        public void StartScan(IList<ScanFilter> filters, ScanSettings settings, ScanCallback callback)
        {
            // The filters argument is ignored and no BLUETOOTH_SCAN check is made; on Android 12
            // and later a missing scan permission throws SecurityException.
            var cancel = new CancellationTokenSource();
            lock (scans)
            {
                // A second start with the same callback is silently ignored here; Android reports
                // it through onScanFailed with SCAN_FAILED_ALREADY_STARTED, a callback this stub's
                // ScanCallback lacks.
                if (scans.ContainsKey(callback))
                    return;
                // Starts are not limited here; from Android 7, an app that starts scans more than
                // five times in thirty seconds stops getting results for a while.
                scans[callback] = cancel;
            }
            int interval = settings?.Mode == ScanMode.LowLatency ? 1000 : 3000;
            Task.Run(async () =>
            {
                var token = cancel.Token;
                try
                {
                    await Task.Delay(200, token);
                    while (true)
                    {
                        foreach (var heard in SimulatedRadio.Advertising())
                        {
                            var result = new ScanResult(BluetoothManager.Instance.Adapter.GetRemoteDevice(heard.Address),
                                new ScanRecord(heard.Name), heard.Rssi + Random.Shared.Next(-3, 4));
                            Android.OS.Looper.MainLooper.Post(() =>
                            {
                                if (!token.IsCancellationRequested)
                                    callback.OnScanResult(ScanCallbackType.AllMatches, result);
                            });
                        }
                        await Task.Delay(interval, token);
                    }
                }
                catch (OperationCanceledException) { }
            });
        }

        public void StopScan(ScanCallback callback)
        {
            lock (scans)
                if (scans.Remove(callback, out var cancel))
                    cancel.Cancel();
        }
    }
}
