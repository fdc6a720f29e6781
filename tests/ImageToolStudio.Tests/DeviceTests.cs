/*
 * Integration tests that drive a real SerialSession against the scanner on the port named by
 * SCANNER_PORT, or /dev/ttyACM0 when that is unset. xUnit creates a fresh instance for each test,
 * and its constructor routes parameter replies and images into concurrent queues and unframed
 * bytes into a text buffer. Each test sends protocol requests and then waits on those sinks with
 * Until and Next, which poll up to a deadline and pump form messages meanwhile. Tests that change
 * device state (LED current, streaming, a reboot) bring it back, since all of them share one
 * device and run in sequence.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using ZXing;

namespace ImageToolStudio.Tests
{
    // These run against the scanner stand-in (stubs/scanner/start), one device, so in one collection.
    [Collection("scanner")]
    public class DeviceTests
    {
        /// <summary>
        /// The environment override lets the tests reach a scanner that appears under another
        /// device path.
        /// </summary>
        private static readonly string Port = Environment.GetEnvironmentVariable("SCANNER_PORT") ?? "/dev/ttyACM0";
        private readonly SerialSession session = new SerialSession();
        /// <summary>
        /// Filled by session events and read by Next; ConcurrentQueue lets the test thread dequeue
        /// whichever thread raises the events.
        /// </summary>
        private readonly ConcurrentQueue<CameraParameters> parameters = new ConcurrentQueue<CameraParameters>();
        private readonly ConcurrentQueue<ImageFrame> frames = new ConcurrentQueue<ImageFrame>();
        /// <summary>
        /// Collects every unframed byte as ASCII, so tests can wait for text lines such as a
        /// decoded code or OK replies.
        /// </summary>
        private readonly StringBuilder text = new StringBuilder();

        public DeviceTests()
        {
            session.Images.ParametersReceived += parameters.Enqueue;
            session.Images.ImageReceived += frames.Enqueue;
            // Locked because Text reads the buffer while this handler may still be appending.
            session.Parser.Unframed += delegate(byte[] bytes) { lock (text) text.Append(Encoding.ASCII.GetString(bytes)); };
        }

        private static void Until(Func<bool> condition, int milliseconds)
        {
            // Polls every 10 ms until the condition holds, and fails the test once the deadline
            // has passed; a condition that is already true returns at once.
            for (DateTime end = DateTime.UtcNow.AddMilliseconds(milliseconds); !condition(); Thread.Sleep(10))
            {
                Assert.True(DateTime.UtcNow < end, "The stand-in did not answer in time.");
                // Lets queued window messages run while the test thread waits, so form-driven work
                // can make progress.
                Application.DoEvents();
            }
        }

        private static T Next<T>(ConcurrentQueue<T> queue)
        {
            T item = default(T);
            // The lambda's out argument writes straight into item, so the dequeued element is
            // returned; after 5000 ms with nothing queued, Until fails the test.
            Until(() => queue.TryDequeue(out item), 5000);
            return item;
        }

        private string Text()
        {
            lock (text) return text.ToString();
        }

        [Fact]
        public void PortWatcherListsTheScannerByIdAndSelectionPicksIt()
        {
            PortSnapshot snapshot = null;
            using (PortWatcher watcher = new PortWatcher())
            {
                watcher.Changed += delegate(PortSnapshot s) { snapshot = s; };
                // The snapshot is read after disposal, so this relies on Refresh raising Changed
                // before the using block ends; otherwise snapshot stays null and the next line
                // throws.
                watcher.Refresh();
            }
            // Single fails if the port is missing or listed twice.
            SerialDevice device = snapshot.Devices.Single(d => d.PortName == Port);
            Assert.Equal("usb-ImageTool_Scanner_Stand-in_0001-if00", device.InstanceId);
            // With no remembered id and false, selection must return the very same device object.
            Assert.Same(device, PortSelection.Choose(snapshot.Devices, null, false).Device);
        }

        [Fact]
        public void ParametersAreReadAndSetWithTheTrafficRecorded()
        {
            // A new folder under the temp path, so capture files left by other runs cannot be
            // counted.
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string folder;
            using (session)
            {
                // The third argument is the capture root; CaptureFolder then names the folder that
                // holds this session's tx.bin, rx.bin and traffic.jsonl.
                session.Open(Port, 115200, root);
                folder = session.CaptureFolder;
                session.Send(Protocol.ReadParameters());
                // Waits up to 5 s for the reply that ParametersReceived delivers.
                CameraParameters read = Next(parameters);
                Assert.Equal(640, read.Width);
                read.LedCurrent = 250;
                session.Send(Protocol.SetParameters(read));
                session.Send(Protocol.ReadParameters());
                Assert.Equal(250, Next(parameters).LedCurrent);
                // Puts LED current back to 200, the value the reboot check later expects as the
                // initial one.
                read.LedCurrent = 200;
                session.Send(Protocol.SetParameters(read));
            }
            // Read after the using block has closed the session.
            byte[] sent = File.ReadAllBytes(Path.Combine(folder, "tx.bin"));
            // Exactly four requests went out: two reads and two sets, and every set is as long as
            // one built from default values.
            Assert.Equal(2 * Protocol.ReadParameters().Length + 2 * Protocol.SetParameters(new CameraParameters()).Length, sent.Length);
            Assert.Contains(Protocol.Hex(Protocol.ReadParameters()), Protocol.Hex(sent));
            // A parameter reply is 49 bytes: 10 frame bytes around a 7-byte sub-header and eight
            // 4-byte values (10+7+32), and two replies were read.
            Assert.True(new FileInfo(Path.Combine(folder, "rx.bin")).Length >= 2 * 49);
            string[] records = File.ReadAllLines(Path.Combine(folder, "traffic.jsonl"));
            // One TX record for each Send, so four.
            Assert.Equal(4, records.Count(r => r.Contains("\"direction\":\"TX\"")));
            Assert.Contains(records, r => r.Contains("\"direction\":\"RX\""));
        }

        [Fact]
        public void AReopenAfterAReceiveFailureKeepsTheNewPortAndRecord()
        {
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string lost = Path.Combine(root, "lost");
            // The socat links are created inside root, so the folder must exist first.
            Directory.CreateDirectory(root);
            ManualResetEvent disconnected = new ManualResetEvent(false);
            // Raises an IOException from the receive path once more than two bytes have been
            // counted, which makes the session fail as on an unplug.
            Action<Traffic> unplug = delegate(Traffic t) { if (t.Direction == "RX" && session.RxBytes > 2) throw new IOException("The scanner was unplugged."); };
            session.TrafficReceived += unplug;
            // Holds any unframed delivery made while the session is closed for 500 ms, so it can
            // still be running when the port is reopened below.
            session.Parser.Unframed += delegate { if (!session.IsOpen) Thread.Sleep(500); };
            session.Disconnected += delegate { disconnected.Set(); };
            // Two linked pseudo-terminals: the session opens lost, and bytes written to lost-peer
            // arrive on it.
            using (Process link = Process.Start("socat", "pty,raw,echo=0,link=" + lost + " pty,raw,echo=0,link=" + lost + "-peer"))
            using (session)
            {
                Until(() => File.Exists(lost + "-peer"), 5000);
                session.Open(lost, 115200, root);
                // Two bytes bring RxBytes to exactly 2, which does not yet meet the handler's
                // threshold.
                File.WriteAllBytes(lost + "-peer", new byte[] { 0xEF, 0xDF });
                Until(() => session.RxBytes == 2, 5000);
                // A third byte makes the handler throw; the test then waits until the session has
                // closed itself.
                File.WriteAllBytes(lost + "-peer", new byte[] { 0 });
                Until(() => !session.IsOpen, 5000);
                // The throwing handler is removed before the real port is opened, so the new
                // session's traffic does not fail as well.
                session.TrafficReceived -= unplug;
                link.Kill();
                session.Open(Port, 115200, root);
                // The disconnect from the first port must still be reported, even though a new
                // port is already open.
                Assert.True(disconnected.WaitOne(5000));
                session.Send(Protocol.ReadParameters());
                // The reopened session must answer and record its own traffic in its new capture
                // folder.
                Assert.Equal(640, Next(parameters).Width);
                Assert.Contains(File.ReadAllLines(Path.Combine(session.CaptureFolder, "traffic.jsonl")), r => r.Contains("\"direction\":\"TX\""));
            }
        }

        [Fact]
        public void ImagesArriveWithTheModulesDecodeAndDecodeOnThePc()
        {
            using (session)
            {
                session.Open(Port, 115200, null);
                // With false the test expects a single image; with true further down, it waits for
                // at least three images and then stops them.
                session.Send(Protocol.StartImages(false));
                ImageFrame frame = Next(frames);
                // The module's own decode travels in the image metadata, and exactly one symbol is
                // expected.
                DeviceDecode decode = NativeMetadata.Decode(frame.Metadata).Single();
                Assert.Equal('d', (char)decode.CodeId);
                // Six digits after the prefix.
                Assert.Matches("^ITS-\\d{6}$", decode.Text);
                using (Bitmap image = new Bitmap(new MemoryStream(frame.ImageBytes)))
                {
                    Assert.Equal(new Size(640, 480), image.Size);
                    // The JPEG is decoded independently with ZXing, with rotations and the harder
                    // search enabled, and must give the same text as the module's decode.
                    BarcodeReader reader = new BarcodeReader { AutoRotate = true };
                    reader.Options.TryHarder = true;
                    Assert.Equal(decode.Text, reader.DecodeMultiple(image).Single().Text);
                }
                // The decoded text also arrives as an unframed line ending in CR LF.
                Until(() => Text().Contains(decode.Text + "\r\n"), 5000);

                session.Send(Protocol.StartImages(true));
                Until(() => frames.Count >= 3, 5000);
                // After the stop, 700 ms lets images that are already in transit arrive; the count
                // must then stay unchanged over a further 1100 ms.
                session.Send(Protocol.StopImages());
                Thread.Sleep(700);
                int count = frames.Count;
                Thread.Sleep(1100);
                Assert.Equal(count, frames.Count);
            }
        }

        [Fact]
        public void FirmwareVersionIsReadInBothTransportsAndRestartRestoresParameters()
        {
            VersionReplyReader reader = new VersionReplyReader();
            // Fed from both unframed bytes and parsed packets, because the version can come back
            // as a text line or inside a packet; each lock matches the one Until takes when it
            // reads Waiting.
            session.Parser.Unframed += delegate(byte[] bytes) { lock (reader) reader.Feed(bytes); };
            session.Parser.Received += delegate(Packet packet) { lock (reader) reader.FeedPacket(packet); };
            using (session)
            {
                session.Open(Port, 115200, null);
                foreach (string transport in new[] { "Raw", "ImageTool" })
                {
                    // Begin resets the reader before each request, so the previous transport's
                    // answer is not read again.
                    lock (reader) reader.Begin();
                    session.Send(CommandStep.From(DeviceCommands.Find("QUREFIRM"), transport).Build());
                    Until(() => { lock (reader) return !reader.Waiting; }, 5000);
                    Assert.Equal("ITS-SIM V1.4.2(20250815)", reader.Value);
                }
                // Only LED current is set to 300; after the raw reboot and a 200 ms pause, the
                // read must give 200, so the reboot has to restore the initial parameters.
                session.Send(Protocol.SetParameters(new CameraParameters { LedCurrent = 300 }));
                session.Send(CommandStep.From(DeviceCommands.Find("DCREBOOT"), "Raw").Build());
                Thread.Sleep(200);
                session.Send(Protocol.ReadParameters());
                Assert.Equal(200, Next(parameters).LedCurrent);
            }
        }

        [Fact]
        public void OneClickSendDeliversEveryStep()
        {
            using (session)
            using (Form form = new Form())
            using (SettingsPanel panel = new SettingsPanel())
            {
                session.Open(Port, 115200, null);
                string finished = null;
                // Each step's bytes go straight out on the session.
                panel.Transmit += delegate(byte[] bytes, CommandStep step) { session.Send(bytes); };
                // The panel reports completion through Message, and the wait below ends on the
                // first message.
                panel.Message += delegate(string message) { finished = message; };
                foreach (string code in new[] { "DADIGIT1", "DADIGIT2", "SAVEDATA" })
                    panel.AddStep(CommandStep.From(DeviceCommands.Find(code), "Raw"));
                // The panel is marked connected and shown on a form before its send button is
                // clicked.
                panel.Connected = true;
                form.Controls.Add(panel);
                form.Show();
                // Finds the button by its translated caption anywhere in the panel's control tree.
                Button send = (Button)Controls(panel).Single(c => c is Button && c.Text == Ui.T("一键下发"));
                send.PerformClick();
                Until(() => finished != null, 10000);
                // Expects the translated completion text with 3 of 3 steps counted.
                Assert.Equal(Ui.T("已发送 ") + 3 + " / " + 3 + Ui.T("，未自动验证设备生效。"), finished);
                // Each of the three raw commands must be acknowledged with an OK line.
                Until(() => Regex.Matches(Text(), "OK\r\n").Count == 3, 5000);
            }
        }

        private static System.Collections.Generic.IEnumerable<Control> Controls(Control parent)
        {
            // Yields each child followed by all of its descendants, depth first.
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controls(c)));
        }

        [Fact]
        public void DeviceSelfCheckConnectsAcquiresAndWritesTheResult()
        {
            // Runs the full self-check with hardware; [1-9] requires the image count and the
            // parameter-reply count in the result file to start with a nonzero digit, so each must
            // be at least 1.
            string written = JobTests.SelfCheck(true);
            Assert.Matches("Frames=[1-9]", written);
            Assert.Matches("ParameterReplies=[1-9]", written);
        }
    }
}
