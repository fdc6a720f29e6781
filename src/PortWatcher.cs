/*
 * Polls the serial ports once a second on a timer and raises Changed with a PortSnapshot only when
 * the port list or error text differs from the last one published; Refresh publishes regardless.
 * Take lists port names and gives each a stable identifier by resolving the symlinks under
 * /dev/serial/by-id through libc readlink, and flags names containing "rfcomm" as Bluetooth.
 * PortSelection then picks a scanner from the listed devices, preferring a remembered instance id,
 * and PortPreference stores that choice and the baud rates as XML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Xml.Serialization;

namespace ImageToolStudio
{
    public sealed class SerialDevice
    {
        public string PortName;
        public string Name;
        public string InstanceId;
        public bool IsBluetooth;
    }

    public sealed class PortSnapshot
    {
        public bool Valid;
        public string Error;
        public List<SerialDevice> Devices = new List<SerialDevice>();
    }

    public sealed class PortWatcher : IDisposable
    {
        private const string ById = "/dev/serial/by-id";
        /// <summary>
        /// Guards last, since timer callbacks and Refresh can run on different threads at once.
        /// </summary>
        private readonly object gate = new object();
        private Timer timer;
        private string last;

        public event Action<PortSnapshot> Changed;

        public void Start()
        {
            // A due time of 0 makes the first poll run at once, then every 1000 ms on a
            // thread-pool thread, so Changed handlers are called off the UI thread.
            timer = new Timer(delegate { Publish(false); }, null, 0, 1000);
        }

        public void Refresh()
        {
            Publish(true);
        }

        public void Dispose()
        {
            if (timer != null) timer.Dispose();
        }

        private void Publish(bool always)
        {
            PortSnapshot snapshot = Take();
            // Port names are sorted before this, so the same set of ports always gives the same
            // key; one port without a by-id link gives "|/dev/ttyACM0=".
            string key = snapshot.Error + "|" + string.Join("|", snapshot.Devices.Select(d => d.PortName + "=" + d.InstanceId).ToArray());
            lock (gate)
            {
                if (!always && key == last) return;
                last = key;
            }
            // Raised outside the lock so a slow handler does not block the next poll's comparison.
            if (Changed != null) Changed(snapshot);
        }

        private static PortSnapshot Take()
        {
            PortSnapshot snapshot = new PortSnapshot();
            try
            {
                string[] names = SerialPort.GetPortNames();
                Array.Sort(names, StringComparer.Ordinal);
                Dictionary<string, string> ids = new Dictionary<string, string>();
                if (Directory.Exists(ById))
                    foreach (string link in Directory.GetFiles(ById))
                    {
                        string target = ReadLink(link);
                        // Links usually hold relative targets such as ../../ttyUSB0; combining
                        // with the directory and normalising gives /dev/ttyUSB0, which matches the
                        // names from GetPortNames. When two links point at one device, the one
                        // enumerated last wins.
                        if (target != null) ids[Path.GetFullPath(Path.Combine(ById, target))] = Path.GetFileName(link);
                    }
                foreach (string name in names)
                {
                    string id;
                    ids.TryGetValue(name, out id);
                    // Without a by-id link, InstanceId stays null and the display name falls back
                    // to the port name.
                    snapshot.Devices.Add(new SerialDevice { PortName = name, Name = id ?? name, InstanceId = id, IsBluetooth = name.IndexOf("rfcomm", StringComparison.OrdinalIgnoreCase) >= 0 });
                }
                snapshot.Valid = true;
            }
            catch (Exception ex)
            {
                // On any failure the list is emptied and Valid stays false, so callers see an
                // error and no devices rather than a partial list.
                snapshot.Devices.Clear();
                snapshot.Error = Ui.T("无法列出串口：") + ex.Message;
            }
            return snapshot;
        }

        private static string ReadLink(string path)
        {
            byte[] buffer = new byte[4096];
            // readlink returns a byte count with no terminating zero, or -1 on failure, which
            // becomes null here; targets longer than the buffer are cut at 4096 bytes.
            long length = readlink(path, buffer, (IntPtr)buffer.Length).ToInt64();
            return length < 0 ? null : Encoding.UTF8.GetString(buffer, 0, (int)length);
        }

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr readlink(string path, byte[] buffer, IntPtr size);
    }

    public sealed class PortChoice
    {
        public SerialDevice Device;
        public string Message;
    }

    public static class PortSelection
    {
        /// <summary>
        /// Bluetooth ports are never chosen. A remembered instance id wins when present; otherwise
        /// USB mode only counts ports with a by-id identifier, while serial mode counts them all.
        /// Exactly one candidate is picked automatically; with none or several, Device is null and
        /// the message explains why. For example, in USB mode with two ports of which one has an
        /// id, that port is picked.
        /// </summary>
        public static PortChoice Choose(IEnumerable<SerialDevice> devices, string preferredInstanceId, bool serialMode)
        {
            List<SerialDevice> usable = devices.Where(d => !d.IsBluetooth).ToList();
            SerialDevice remembered = string.IsNullOrEmpty(preferredInstanceId) ? null : usable.FirstOrDefault(d => d.InstanceId == preferredInstanceId);
            if (remembered != null) return new PortChoice { Device = remembered, Message = Ui.T("已识别上次使用的扫描器") };
            List<SerialDevice> candidates = serialMode ? usable : usable.Where(d => !string.IsNullOrEmpty(d.InstanceId)).ToList();
            if (candidates.Count == 1) return new PortChoice { Device = candidates[0], Message = Ui.T("已自动识别扫描器") };
            return new PortChoice { Message = candidates.Count == 0 ? Ui.T("未找到扫描器串口") : Ui.T("找到多个串口，请选择扫描器") };
        }
    }

    public sealed class PortPreference
    {
        public bool SerialMode;
        public string InstanceId;
        public int UsbBaud = 115200;
        public string SerialInstanceId;
        public int SerialBaud = 115200;

        public void Save(string path)
        {
            // File.Create overwrites any existing file.
            using (FileStream stream = File.Create(path)) new XmlSerializer(typeof(PortPreference)).Serialize(stream, this);
        }

        public static PortPreference Load(string path)
        {
            // DTDs are refused, no external resources are resolved and input is capped at 65536
            // characters; fields missing from the file keep the defaults set by the class
            // initialisers.
            var settings = new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 65536 };
            using (var reader = System.Xml.XmlReader.Create(path, settings))
                return (PortPreference)new XmlSerializer(typeof(PortPreference)).Deserialize(reader);
        }
    }
}
