// Stand-in for the hardware: the air-suspension manifold and its remote that the phone's Bluetooth radio
// (stubs/Android/Bluetooth.cs) talks to, and SimulatedRadio, the registry of devices in range that the
// host and the tests fill. Each device keeps its own state (set point, presets, settings, faults, flash)
// for the process's life, answers after short real delays, does not advertise while connected, and
// notifies a characteristic only while the connected phone has enabled its CCCD
// (00002902-0000-1000-8000-00805f9b34fb, present on every Notify characteristic; [0x01,0x00] enables).
//
// Manifold: advertises "MideVik-4F21", address F0:5E:CD:21:4F:21, RSSI about -60, PIN "123456". It needs
// a bonded phone: an unbonded phone's link is dropped right after it connects. It pairs only while
// PairingMode is on. Pressures are "manifold format": tenths of psi, big-endian ushort (80 psi = 03 20).
// Application mode GATT:
//   Service 00000000-0000-1000-8000-00805F9B34FB (manifold data)
//     8C6BDECE-42C0-44CB-8903-D5E865373B43 firmware version, Read: [appMajor, appMinor, bootMajor, bootMinor]
//     E41646AA-1F1A-4D02-9931-636BF2B28909 active faults, Read: one byte per active trouble-code index
//     29C4D7E3-C0C4-4CB3-A341-6F5FCD2B0AB7 dormant faults, Read: one byte per dormant trouble-code index
//     DD9C9E81-40C0-4918-BDFD-5DA9B5D9E5F7 preset and usage data, Write + Notify:
//       write [18|19|20] (preset 1..3)  -> notify [leftHi, leftLo, rightHi, rightLo]
//       write [1] (settings)            -> notify [tankEnabled 0/1, maxPressureHi, maxPressureLo]
//       write [18|19|20, leftHi, leftLo, rightHi, rightLo] -> stores that preset, no notify
//       another index: status RequestNotSupported (6); another length: InvalidAttributeLength (13)
//   Service 0003ABCD-0000-1000-8000-00805F9B0131 (target pressure)
//     00031234-0000-1000-8000-00805F9B0131 set point, Read + Write + Notify: [leftHi, leftLo, rightHi, rightLo];
//       a write (or a change from elsewhere) stores it and notifies the new value
//   Service A3F4E619-1E81-4806-A0B6-FB73713A49E9 (manifold control)
//     CB16F1A5-0E7A-45AE-9B0A-36B1CCF059A9 bootloader reset, Write: [0x01] -> the write is acknowledged,
//       then the device drops the link, reboots (~1 s) and advertises in bootloader mode
// Remote: advertises "WARemote-7A10", address F0:5E:CD:10:7A:10, RSSI about -65, no bonding. Application
// mode GATT: service 00000000-... with only the firmware version characteristic, and service A3F4E619-...
// with the bootloader reset characteristic (same behaviour as the manifold's).
//
// Bootloader mode (both devices, same name and address): only service 00060000-F8CE-11E4-ABF4-0002A5D5C51B
// with 00060001-F8CE-11E4-ABF4-0002A5D5C51B (Write + Notify). A command is written as
// [0x01, command, lengthLo, lengthHi, data..., crcHi, crcLo, 0x17] where crc is CRC-16 (reflected poly
// 0x8408, start 0xFFFF, inverted at the end) over the start byte through the data. Each command but exit
// is answered by a notification in the same frame: [0x01, status, lengthLo, lengthHi, data..., crcHi,
// crcLo, 0x17]. Status: 0x00 success, 0x03 bad length, 0x04 bad frame (start/end byte), 0x05 unknown
// command, 0x08 bad CRC, 0x09 bad array, 0x0A bad row.
//   0x38 enter bootloader: data [siliconId (4, little-endian), siliconRev, bootMajor, bootMinor, 0]
//   0x37 send data: data bytes are buffered for the next program row; no answer data
//   0x39 program row: data [arrayId, rowLo, rowHi, payload...]; the row holds buffer + payload (at most
//        256 bytes); no answer data. The first row programmed into an array after entering the bootloader
//        erases that array first.
//   0x3A verify row: data [arrayId, rowLo, rowHi] -> answer [checksum], the two's complement of the sum of
//        the stored row's bytes (0 for a row not stored)
//   0x3A with no data: verify the application image -> answer [1] valid, [0] not
//   0x3B exit bootloader: no answer; the link drops and the device reboots (~1 s) into application mode
//        when the application image is valid, else into bootloader mode again
// Flash: array 0 holds the application, array 1 the bootloader, each 64 rows of up to 256 bytes. An
// image's version is the first two bytes (major, minor) of its lowest stored row; after a reboot the
// device reports the versions its flash holds. The device records each row's checksum as it programs it:
// the application image is valid when array 0 holds rows and every row still matches its record.
// CorruptRow (a test knob) makes the device store a wrong byte whenever it programs that row number.
using System.Text;
using Android.Bluetooth;
using Java.Util;

namespace Stubs.Devices
{
    /// <summary>The devices in range of the phone: the host and the tests add them here.</summary>
    public static class SimulatedRadio
    {
        static readonly List<SimulatedDevice> devices = new();

        /// <summary>Puts the device in range.</summary>
        public static void Add(SimulatedDevice device)
        {
            device.InRange = true;
            lock (devices)
                if (!devices.Contains(device))
                    devices.Add(device);
        }

        /// <summary>Takes the device away for good (its link is lost).</summary>
        public static void Remove(SimulatedDevice device)
        {
            device.InRange = false;
            lock (devices) devices.Remove(device);
        }

        public static IReadOnlyList<SimulatedDevice> Devices
        {
            get { lock (devices) return devices.ToList(); }
        }

        public static SimulatedDevice Find(string address)
        {
            lock (devices) return devices.FirstOrDefault(d => string.Equals(d.Address, address, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The phone forgets every bond it made.</summary>
        public static void ForgetBonds() => BluetoothManager.Instance.Adapter.ForgetBonds();

        /// <summary>Test reset: every device is taken away and the phone forgets its bonds.</summary>
        public static void Reset()
        {
            foreach (var device in Devices)
                Remove(device);
            ForgetBonds();
        }

        internal static List<SimulatedDevice> Advertising()
        {
            lock (devices) return devices.Where(d => d.Advertising).ToList();
        }
    }

    internal sealed class GattCharacteristicDef
    {
        public UUID Service;
        public UUID Uuid;
        public GattProperty Properties;
        public Func<byte[]> Read;
        public Func<byte[], GattStatus> Write;
        public bool HasCccd => (Properties & (GattProperty.Notify | GattProperty.Indicate)) != 0;
    }

    internal sealed class GattServiceDef
    {
        public UUID Uuid;
        public List<GattCharacteristicDef> Characteristics;
    }

    /// <summary>What the manifold and the remote share: the link, the GATT table, the flash and the bootloader.</summary>
    public abstract class SimulatedDevice
    {
        internal static readonly UUID CccdUuid = UUID.FromString("00002902-0000-1000-8000-00805f9b34fb");
        protected const string ManifoldDataService = "00000000-0000-1000-8000-00805F9B34FB";
        const string ControlService = "A3F4E619-1E81-4806-A0B6-FB73713A49E9";
        const string BootloaderService = "00060000-F8CE-11E4-ABF4-0002A5D5C51B";
        const string BootloaderCommand = "00060001-F8CE-11E4-ABF4-0002A5D5C51B";
        const int RowCount = 64, RowSize = 256;
        const byte StatusSuccess = 0x00, ErrLength = 0x03, ErrData = 0x04, ErrCommand = 0x05, ErrChecksum = 0x08, ErrArray = 0x09, ErrRow = 0x0A;

        private protected readonly object gate = new();
        readonly uint siliconId;
        readonly byte siliconRev;
        readonly byte[][][] flash = { new byte[RowCount][], new byte[RowCount][] };
        readonly byte[][] recordedChecksums = { new byte[RowCount], new byte[RowCount] };
        Task queue = Task.CompletedTask;
        BluetoothGatt link;
        readonly HashSet<GattCharacteristicDef> subscribed = new();
        List<GattServiceDef> table = new();
        bool inRange = true, rebooting;
        (byte Major, byte Minor) appVersion, bootloaderVersion;
        readonly List<byte> rowBuffer = new();
        readonly bool[] erasedThisSession = new bool[2];

        private protected SimulatedDevice(string name, string address, int rssi, uint siliconId, byte siliconRev,
            (byte Major, byte Minor) appVersion, (byte Major, byte Minor) bootloaderVersion)
        {
            Name = name;
            Address = address;
            Rssi = rssi;
            this.siliconId = siliconId;
            this.siliconRev = siliconRev;
            WriteImage(0, appVersion, 8);
            WriteImage(1, bootloaderVersion, 4);
        }

        /// <summary>Called by the subclass once its state exists: the first power-up.</summary>
        protected void PowerUp() => Boot(intoBootloader: false);

        public string Name { get; }
        public string Address { get; }
        public int Rssi { get; set; }

        /// <summary>The PIN a phone must give when pairing; null when the device does not pair.</summary>
        public string Pin { get; protected set; }

        /// <summary>Pairing is accepted only while this is on.</summary>
        public bool PairingMode { get; set; } = true;

        public abstract bool RequiresBonding { get; }

        /// <summary>Out of range: not heard, not connectable, and a link is lost.</summary>
        public bool InRange
        {
            get => inRange;
            set
            {
                inRange = value;
                if (!value)
                    EndLink(BluetoothGatt.LinkTimeout);
            }
        }

        public bool IsConnected { get { lock (gate) return link != null; } }
        public bool IsRebooting { get { lock (gate) return rebooting; } }
        public bool IsBootloaderMode { get; private set; }

        /// <summary>The running application's version; setting it rewrites the image's version bytes.</summary>
        public (byte Major, byte Minor) AppVersion
        {
            get => appVersion;
            set { lock (gate) { SetImageVersion(0, value); appVersion = value; } }
        }

        /// <summary>The running bootloader's version; setting it rewrites the image's version bytes.</summary>
        public (byte Major, byte Minor) BootloaderVersion
        {
            get => bootloaderVersion;
            set { lock (gate) { SetImageVersion(1, value); bootloaderVersion = value; } }
        }

        /// <summary>Test knob: programming this row number (in any array) stores a wrong byte.</summary>
        public int? CorruptRow { get; set; }

        /// <summary>Whether the application image in flash passes verification.</summary>
        public bool ApplicationValid { get { lock (gate) return ImageValid(0); } }

        /// <summary>The device ends the link itself.</summary>
        public void DropLink() => EndLink(BluetoothGatt.PeerTerminated);

        internal bool Advertising { get { lock (gate) return inRange && !rebooting && link == null; } }
        internal bool Reachable { get { lock (gate) return inRange && !rebooting; } }

        internal bool AcceptsPairing(string pin) => Reachable && PairingMode && Pin != null && Pin == pin;

        // ---- what the phone's radio asks of the device ----

        internal bool Accept(BluetoothGatt gatt)
        {
            lock (gate)
            {
                if (!inRange || rebooting || link != null)
                    return false;
                link = gatt;
                subscribed.Clear();
                rowBuffer.Clear();
                Array.Clear(erasedThisSession);
                return true;
            }
        }

        /// <summary>The link is up; without a bond the phone cannot encrypt it, and a device that needs that ends it.</summary>
        internal void LinkUp(BluetoothGatt gatt, bool bonded)
        {
            if (RequiresBonding && !bonded)
                EndLink(BluetoothGatt.PeerTerminated);
        }

        internal void Release(BluetoothGatt gatt)
        {
            lock (gate)
                if (link == gatt)
                    link = null;
        }

        internal void Discover(BluetoothGatt gatt, Action<List<GattServiceDef>> done) =>
            Run(60, () => { if (IsLink(gatt)) done(table); });

        internal void Read(BluetoothGatt gatt, UUID service, UUID characteristic, Action<GattStatus, byte[]> done) => Run(5, () =>
        {
            if (!IsLink(gatt))
                return;
            var c = Find(service, characteristic);
            if (c?.Read == null) done(GattStatus.ReadNotPermitted, null);
            else done(GattStatus.Success, c.Read());
        });

        internal void Write(BluetoothGatt gatt, UUID service, UUID characteristic, byte[] value, Action<GattStatus> done) => Run(5, () =>
        {
            if (!IsLink(gatt))
                return;
            var c = Find(service, characteristic);
            done(c?.Write == null ? GattStatus.WriteNotPermitted : c.Write(value));
        });

        internal void WriteDescriptor(BluetoothGatt gatt, UUID service, UUID characteristic, UUID descriptor, byte[] value, Action<GattStatus> done) => Run(5, () =>
        {
            if (!IsLink(gatt))
                return;
            var c = Find(service, characteristic);
            if (c == null || !c.HasCccd || !descriptor.Equals(CccdUuid))
                done(GattStatus.WriteNotPermitted);
            else if (value.Length != 2)
                done(GattStatus.InvalidAttributeLength);
            else
            {
                lock (gate)
                {
                    if ((value[0] & 0x03) != 0) subscribed.Add(c);
                    else subscribed.Remove(c);
                }
                done(GattStatus.Success);
            }
        });

        internal void ReadRssi(BluetoothGatt gatt, Action<int> done) =>
            Run(5, () => { if (IsLink(gatt)) done(Rssi + Random.Shared.Next(-3, 4)); });

        // ---- for the device models ----

        private protected abstract List<GattServiceDef> ApplicationServices();

        private protected static GattServiceDef Service(string uuid, params GattCharacteristicDef[] characteristics)
        {
            var service = new GattServiceDef { Uuid = UUID.FromString(uuid), Characteristics = characteristics.ToList() };
            foreach (var c in characteristics)
                c.Service = service.Uuid;
            return service;
        }

        private protected static GattCharacteristicDef Characteristic(string uuid, GattProperty properties, Func<byte[]> read = null, Func<byte[], GattStatus> write = null) =>
            new GattCharacteristicDef { Uuid = UUID.FromString(uuid), Properties = properties, Read = read, Write = write };

        private protected GattCharacteristicDef FirmwareVersionCharacteristic() =>
            Characteristic("8C6BDECE-42C0-44CB-8903-D5E865373B43", GattProperty.Read,
                read: () => new[] { appVersion.Major, appVersion.Minor, bootloaderVersion.Major, bootloaderVersion.Minor });

        private protected GattServiceDef ControlServiceDef() =>
            Service(ControlService, Characteristic("CB16F1A5-0E7A-45AE-9B0A-36B1CCF059A9", GattProperty.Write, write: value =>
            {
                if (value.Length != 1)
                    return GattStatus.InvalidAttributeLength;
                if (value[0] == 0x01)
                    Run(50, () => Reboot(intoBootloader: true));
                return GattStatus.Success;
            }));

        /// <summary>Notifies the characteristic of the running table with this UUID, if the phone enabled it.</summary>
        protected void Notify(string characteristicUuid, byte[] value)
        {
            var uuid = UUID.FromString(characteristicUuid);
            BluetoothGatt target;
            GattCharacteristicDef c;
            lock (gate)
            {
                target = link;
                c = table.SelectMany(s => s.Characteristics).FirstOrDefault(x => x.Uuid.Equals(uuid));
                if (target == null || c == null || !subscribed.Contains(c))
                    return;
            }
            Run(5, () => { if (IsLink(target)) target.Notify(c.Service, c.Uuid, value); });
        }

        // ---- inside the device ----

        /// <summary>The device's own work, one thing at a time, each after its delay.</summary>
        void Run(int delayMs, Action action)
        {
            lock (gate)
                queue = queue.ContinueWith(async _ =>
                {
                    await Task.Delay(delayMs);
                    try { action(); }
                    catch (Exception ex) { Console.Error.WriteLine($"[{Name}] {ex}"); }
                }, TaskScheduler.Default).Unwrap();
        }

        bool IsLink(BluetoothGatt gatt)
        {
            lock (gate) return gatt != null && link == gatt;
        }

        GattCharacteristicDef Find(UUID service, UUID characteristic)
        {
            lock (gate) return table.FirstOrDefault(s => s.Uuid.Equals(service))?.Characteristics.FirstOrDefault(c => c.Uuid.Equals(characteristic));
        }

        void EndLink(GattStatus status)
        {
            BluetoothGatt ended;
            lock (gate)
            {
                ended = link;
                link = null;
            }
            ended?.LinkLost(status);
        }

        void Reboot(bool intoBootloader)
        {
            lock (gate) rebooting = true;
            EndLink(BluetoothGatt.PeerTerminated);
            Run(1000, () => Boot(intoBootloader));
        }

        void Boot(bool intoBootloader)
        {
            lock (gate)
            {
                appVersion = ImageVersion(0);
                bootloaderVersion = ImageVersion(1);
                IsBootloaderMode = intoBootloader || !ImageValid(0);
                table = IsBootloaderMode
                    ? new List<GattServiceDef> { Service(BootloaderService, Characteristic(BootloaderCommand, GattProperty.Write | GattProperty.Notify, write: BootloaderWrite)) }
                    : ApplicationServices();
                rebooting = false;
            }
        }

        GattStatus BootloaderWrite(byte[] packet)
        {
            if (packet.Length < 7 || packet[0] != 0x01 || packet[^1] != 0x17)
            {
                Answer(ErrData);
                return GattStatus.Success;
            }
            int length = packet[2] | packet[3] << 8;
            if (packet.Length != length + 7)
            {
                Answer(ErrLength);
                return GattStatus.Success;
            }
            if (Crc16(packet.AsSpan(0, 4 + length)) != (packet[4 + length] << 8 | packet[5 + length]))
            {
                Answer(ErrChecksum);
                return GattStatus.Success;
            }
            var data = packet.AsSpan(4, length).ToArray();
            switch (packet[1])
            {
                case 0x38: // enter bootloader
                    lock (gate)
                    {
                        rowBuffer.Clear();
                        Array.Clear(erasedThisSession);
                    }
                    Answer(StatusSuccess, BitConverter.GetBytes(siliconId).Concat(new[] { siliconRev, bootloaderVersion.Major, bootloaderVersion.Minor, (byte)0 }).ToArray());
                    break;
                case 0x37: // send data
                    bool fits;
                    lock (gate)
                    {
                        rowBuffer.AddRange(data);
                        fits = rowBuffer.Count <= RowSize;
                        if (!fits)
                            rowBuffer.Clear();
                    }
                    Answer(fits ? StatusSuccess : ErrLength);
                    break;
                case 0x39: // program row
                    Answer(length < 3 ? ErrLength : ProgramRow(data[0], data[1] | data[2] << 8, data.Skip(3)));
                    break;
                case 0x3A: // verify row, or with no data the application image
                    if (length == 0)
                        Answer(StatusSuccess, new[] { ApplicationValid ? (byte)1 : (byte)0 });
                    else if (length != 3)
                        Answer(ErrLength);
                    else if (data[0] > 1)
                        Answer(ErrArray);
                    else if ((data[1] | data[2] << 8) >= RowCount)
                        Answer(ErrRow);
                    else
                    {
                        byte[] row;
                        lock (gate) row = flash[data[0]][data[1] | data[2] << 8] ?? Array.Empty<byte>();
                        Answer(StatusSuccess, new[] { Checksum(row) });
                    }
                    break;
                case 0x3B: // exit bootloader
                    Run(50, () => Reboot(intoBootloader: false));
                    break;
                default:
                    Answer(ErrCommand);
                    break;
            }
            return GattStatus.Success;
        }

        byte ProgramRow(int array, int row, IEnumerable<byte> payload)
        {
            lock (gate)
            {
                var rowData = rowBuffer.Concat(payload).ToArray();
                rowBuffer.Clear();
                if (array > 1)
                    return ErrArray;
                if (row >= RowCount)
                    return ErrRow;
                if (rowData.Length > RowSize)
                    return ErrLength;
                if (!erasedThisSession[array])
                {
                    Array.Clear(flash[array]);
                    erasedThisSession[array] = true;
                }
                recordedChecksums[array][row] = Checksum(rowData);
                if (CorruptRow == row && rowData.Length > 0)
                    rowData[rowData.Length - 1] ^= 0x5A;
                flash[array][row] = rowData;
                return StatusSuccess;
            }
        }

        void Answer(byte status, byte[] data = null)
        {
            data ??= Array.Empty<byte>();
            var frame = new List<byte> { 0x01, status, (byte)data.Length, (byte)(data.Length >> 8) };
            frame.AddRange(data);
            ushort crc = Crc16(frame.ToArray());
            frame.AddRange(new[] { (byte)(crc >> 8), (byte)crc, (byte)0x17 });
            Notify(BootloaderCommand, frame.ToArray());
        }

        void WriteImage(int array, (byte Major, byte Minor) version, int rows)
        {
            for (int row = 0; row < rows; row++)
            {
                flash[array][row] = Enumerable.Range(0, 64).Select(i => (byte)(row * 31 + i * 7 + array)).ToArray();
                recordedChecksums[array][row] = Checksum(flash[array][row]);
            }
            SetImageVersion(array, version);
        }

        void SetImageVersion(int array, (byte Major, byte Minor) version)
        {
            var row = Array.FindIndex(flash[array], r => r != null && r.Length >= 2);
            if (row < 0)
                return;
            flash[array][row][0] = version.Major;
            flash[array][row][1] = version.Minor;
            recordedChecksums[array][row] = Checksum(flash[array][row]);
        }

        (byte, byte) ImageVersion(int array)
        {
            var lowest = flash[array].FirstOrDefault(r => r != null && r.Length >= 2);
            return lowest == null ? ((byte)0, (byte)0) : (lowest[0], lowest[1]);
        }

        bool ImageValid(int array) =>
            flash[array].Any(r => r != null) && Enumerable.Range(0, RowCount).All(row => flash[array][row] == null || Checksum(flash[array][row]) == recordedChecksums[array][row]);

        static byte Checksum(IEnumerable<byte> bytes) => (byte)-bytes.Aggregate(0, (sum, b) => sum + b);

        static ushort Crc16(ReadOnlySpan<byte> bytes)
        {
            ushort crc = 0xFFFF;
            foreach (byte b in bytes)
            {
                int bits = b;
                for (int i = 0; i < 8; i++, bits >>= 1)
                    crc = ((crc ^ bits) & 1) != 0 ? (ushort)((crc >> 1) ^ 0x8408) : (ushort)(crc >> 1);
            }
            return (ushort)~crc;
        }
    }

    /// <summary>The manifold: set point, presets, settings and faults, behind a bonded link.</summary>
    public sealed class SimulatedManifold : SimulatedDevice
    {
        const string SetPointUuid = "00031234-0000-1000-8000-00805F9B0131";
        const string PresetAndUsageUuid = "DD9C9E81-40C0-4918-BDFD-5DA9B5D9E5F7";
        const byte SettingsIndex = 1, FirstPresetIndex = 18;

        ushort setPointLeft = 800, setPointRight = 800;
        readonly ushort[,] presets = { { 600, 600 }, { 1000, 1000 }, { 0, 0 } };
        byte[] activeFaults = { 2 }, dormantFaults = { 1, 4 };

        public SimulatedManifold(string name = "MideVik-4F21", string address = "F0:5E:CD:21:4F:21")
            : base(name, address, -60, 0x04C81193, 0x11, (1, 2), (1, 0))
        {
            Pin = "123456";
            PowerUp();
        }

        public override bool RequiresBonding => true;

        public bool TankEnabled { get; set; } = true;

        public double MaxPressurePsi { get; set; } = 150;

        /// <summary>The set point; a change is notified to a connected phone that enabled it.</summary>
        public (double Left, double Right) SetPointPsi
        {
            get { lock (gate) return (setPointLeft / 10.0, setPointRight / 10.0); }
            set
            {
                lock (gate)
                {
                    setPointLeft = ToManifold(value.Left);
                    setPointRight = ToManifold(value.Right);
                }
                Notify(SetPointUuid, SetPointBytes());
            }
        }

        /// <summary>Preset 1, 2 or 3 in psi (0/0 is an empty preset).</summary>
        public (double Left, double Right) GetPresetPsi(int number)
        {
            lock (gate) return (presets[number - 1, 0] / 10.0, presets[number - 1, 1] / 10.0);
        }

        public void SetPresetPsi(int number, double left, double right)
        {
            lock (gate)
            {
                presets[number - 1, 0] = ToManifold(left);
                presets[number - 1, 1] = ToManifold(right);
            }
        }

        /// <summary>Trouble-code indexes now active.</summary>
        public byte[] ActiveFaults
        {
            get { lock (gate) return activeFaults.ToArray(); }
            set { lock (gate) activeFaults = value.ToArray(); }
        }

        /// <summary>Trouble-code indexes stored from earlier.</summary>
        public byte[] DormantFaults
        {
            get { lock (gate) return dormantFaults.ToArray(); }
            set { lock (gate) dormantFaults = value.ToArray(); }
        }

        private protected override List<GattServiceDef> ApplicationServices() => new()
        {
            Service(ManifoldDataService,
                FirmwareVersionCharacteristic(),
                Characteristic("E41646AA-1F1A-4D02-9931-636BF2B28909", GattProperty.Read, read: () => ActiveFaults),
                Characteristic("29C4D7E3-C0C4-4CB3-A341-6F5FCD2B0AB7", GattProperty.Read, read: () => DormantFaults),
                Characteristic(PresetAndUsageUuid, GattProperty.Write | GattProperty.Notify, write: PresetAndUsageWrite)),
            Service("0003ABCD-0000-1000-8000-00805F9B0131",
                Characteristic(SetPointUuid, GattProperty.Read | GattProperty.Write | GattProperty.Notify, read: SetPointBytes, write: value =>
                {
                    if (value.Length != 4)
                        return GattStatus.InvalidAttributeLength;
                    lock (gate)
                    {
                        setPointLeft = (ushort)(value[0] << 8 | value[1]);
                        setPointRight = (ushort)(value[2] << 8 | value[3]);
                    }
                    Notify(SetPointUuid, SetPointBytes());
                    return GattStatus.Success;
                })),
            ControlServiceDef()
        };

        GattStatus PresetAndUsageWrite(byte[] value)
        {
            if (value.Length != 1 && value.Length != 5)
                return GattStatus.InvalidAttributeLength;
            int preset = value[0] - FirstPresetIndex;
            bool isPreset = preset >= 0 && preset < 3;
            if (value.Length == 5)
            {
                if (!isPreset)
                    return GattStatus.RequestNotSupported;
                lock (gate)
                {
                    presets[preset, 0] = (ushort)(value[1] << 8 | value[2]);
                    presets[preset, 1] = (ushort)(value[3] << 8 | value[4]);
                }
            }
            else if (isPreset)
            {
                byte[] bytes;
                lock (gate) bytes = PressureBytes(presets[preset, 0], presets[preset, 1]);
                Notify(PresetAndUsageUuid, bytes);
            }
            else if (value[0] == SettingsIndex)
            {
                ushort max = ToManifold(MaxPressurePsi);
                Notify(PresetAndUsageUuid, new[] { TankEnabled ? (byte)1 : (byte)0, (byte)(max >> 8), (byte)max });
            }
            else
                return GattStatus.RequestNotSupported;
            return GattStatus.Success;
        }

        byte[] SetPointBytes()
        {
            lock (gate) return PressureBytes(setPointLeft, setPointRight);
        }

        static byte[] PressureBytes(ushort left, ushort right) => new[] { (byte)(left >> 8), (byte)left, (byte)(right >> 8), (byte)right };

        static ushort ToManifold(double psi) => (ushort)Math.Round(psi * 10);
    }

    /// <summary>The remote: firmware version and bootloader reset, no bonding.</summary>
    public sealed class SimulatedRemote : SimulatedDevice
    {
        public SimulatedRemote(string name = "WARemote-7A10", string address = "F0:5E:CD:10:7A:10")
            : base(name, address, -65, 0x0E34119E, 0x11, (2, 0), (1, 0))
        {
            PowerUp();
        }

        public override bool RequiresBonding => false;

        private protected override List<GattServiceDef> ApplicationServices() => new()
        {
            Service(ManifoldDataService, FirmwareVersionCharacteristic()),
            ControlServiceDef()
        };
    }
}
