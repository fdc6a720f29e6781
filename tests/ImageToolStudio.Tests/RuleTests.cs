/*
 * Unit tests of the protocol rules with no port opened. The parser of a SerialSession is fed
 * hand-built frames directly, and the constructor gathers its warnings, unframed bytes, images and
 * parameters in lists. Reply builds frames in the shape the device sends, so the tests can check
 * reassembly, resynchronization after corruption and the dropping of incomplete images. The
 * remaining tests cover hex parsing, decode metadata, port selection, saved port preferences, the
 * version reply reader and the timing of live parameter updates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace ImageToolStudio.Tests
{
    public class RuleTests
    {
        private readonly SerialSession session = new SerialSession();
        private readonly List<string> warnings = new List<string>();
        private readonly List<byte> unframed = new List<byte>();
        private readonly List<ImageFrame> frames = new List<ImageFrame>();
        private CameraParameters parameters;

        public RuleTests()
        {
            session.Parser.Warning += warnings.Add;
            session.Images.Warning += warnings.Add;
            session.Parser.Unframed += unframed.AddRange;
            session.Images.ImageReceived += frames.Add;
            session.Images.ParametersReceived += delegate(CameraParameters p) { parameters = p; };
        }

        private static byte[] Reply(int type, int sub, int total, int seq, params byte[][] data)
        {
            byte[] body = data.SelectMany(d => d).ToArray();
            // Sub-header: sub type, then a 16-bit body length, then total and sequence as one byte
            // each with a zero high byte, so both must stay below 256.
            byte[] header = { (byte)sub, (byte)body.Length, (byte)(body.Length >> 8), (byte)total, 0, (byte)seq, 0 };
            return Protocol.Frame(type, header.Concat(body).ToArray());
        }

        private static byte[] ParameterReply(int led)
        {
            // Eight 4-byte values, with LED current seventh and height second, giving a 32-byte
            // body.
            return Reply(7, 20, 1, 1, new[] { 640, 480, 60, 5, 600, 4, led, 100 }.SelectMany(BitConverter.GetBytes).ToArray());
        }

        [Fact]
        public void ParserAndAssemblerDeliverParametersImagesAndTextBetweenFrames()
        {
            // The image body begins with a 4-byte metadata length of 3 and the metadata 9 8 7; the
            // rest, 1 2 in part one and 3 4 in part two, forms the image bytes.
            byte[] stream = ParameterReply(200)
                .Concat(Encoding.ASCII.GetBytes("ITS-000001\r\n"))
                .Concat(Reply(6, 19, 2, 1, BitConverter.GetBytes(3), new byte[] { 9, 8, 7 }, new byte[] { 1, 2 }))
                .Concat(Reply(6, 19, 2, 2, new byte[] { 3, 4 })).ToArray();
            // Fed one byte at a time, so every frame arrives split across many Feed calls.
            foreach (byte value in stream) session.Parser.Feed(new[] { value });
            Assert.Equal(200, parameters.LedCurrent);
            Assert.Equal(480, parameters.Height);
            // Text between frames is passed on unchanged as unframed bytes.
            Assert.Equal("ITS-000001\r\n", Encoding.ASCII.GetString(unframed.ToArray()));
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, frames.Single().ImageBytes);
            Assert.Equal(new byte[] { 9, 8, 7 }, frames.Single().Metadata);
            Assert.Empty(warnings);
        }

        [Fact]
        public void BadChecksumResynchronizesAndSequenceGapDropsTheImage()
        {
            byte[] bad = ParameterReply(300);
            // Flips the low checksum byte, so the first frame fails its check.
            bad[6] ^= 0xFF;
            session.Parser.Feed(bad.Concat(ParameterReply(200)).ToArray());
            // One warning is raised, the good frame that follows is still found, and the whole
            // rejected frame comes out as unframed bytes.
            Assert.Single(warnings);
            Assert.Equal(200, parameters.LedCurrent);
            Assert.Equal(bad, unframed.ToArray());

            // Parts 1 and 3 of 3 arrive with part 2 missing: the gap adds a warning and no image
            // is delivered.
            session.Parser.Feed(Reply(6, 19, 3, 1, BitConverter.GetBytes(0), new byte[] { 1 }).Concat(Reply(6, 19, 3, 3, new byte[] { 3 })).ToArray());
            Assert.Equal(2, warnings.Count);
            Assert.Empty(frames);
        }

        [Fact]
        public void HexIsParsedAndWrittenAndMalformedHexRefused()
        {
            // Spaces, line breaks and lower case are accepted; an odd number of digits or a
            // non-hex digit is refused.
            Assert.Equal("EF DF 03 00", Protocol.Hex(Protocol.ParseHex(" ef df\r\n0300 ")));
            Assert.Throws<ArgumentException>(() => Protocol.ParseHex("EF D"));
            Assert.Throws<ArgumentException>(() => Protocol.ParseHex("EG"));
        }

        [Fact]
        public void ModuleDecodeMetadataIsReadAndTruncatedDataRefused()
        {
            // Traced: after 1,0 come the code id 'd' and 2, then the pairs (10,20) and
            // (30+1*256=286,40), a text length of 2, and 'hi'.
            byte[] metadata = { 1, 0, (byte)'d', 2, 10, 0, 20, 0, 30, 1, 40, 0, 2, 0, (byte)'h', (byte)'i' };
            DeviceDecode decode = NativeMetadata.Decode(metadata).Single();
            Assert.Equal('d', (char)decode.CodeId);
            Assert.Equal(new[] { new System.Drawing.Point(10, 20), new System.Drawing.Point(286, 40) }, decode.Points);
            Assert.Equal("hi", decode.Text);
            // Without the last text byte the declared length overruns the data, which is refused.
            Assert.Throws<InvalidDataException>(() => NativeMetadata.Decode(metadata.Take(metadata.Length - 1).ToArray()));
        }

        [Fact]
        public void PortSelectionPrefersTheRememberedThenTheOnlyScanner()
        {
            SerialDevice usb = new SerialDevice { PortName = "/dev/ttyACM0", Name = "usb-A", InstanceId = "usb-A" };
            SerialDevice other = new SerialDevice { PortName = "/dev/ttyACM1", Name = "usb-B", InstanceId = "usb-B" };
            SerialDevice plain = new SerialDevice { PortName = "/dev/ttyS0", Name = "/dev/ttyS0" };
            SerialDevice bluetooth = new SerialDevice { PortName = "/dev/rfcomm0", Name = "bt", InstanceId = "bt", IsBluetooth = true };
            // A remembered instance id wins over the other candidates.
            Assert.Same(other, PortSelection.Choose(new[] { usb, other }, "usb-B", false).Device);
            // With nothing remembered, the only USB device that has an instance id is picked; a
            // plain port without an id and a Bluetooth port do not count.
            Assert.Same(usb, PortSelection.Choose(new[] { usb, plain, bluetooth }, null, false).Device);
            // With the last argument true no device is chosen in these cases, not even a
            // remembered Bluetooth one; a port without an instance id is not picked alone either.
            Assert.Null(PortSelection.Choose(new[] { usb, plain }, null, true).Device);
            Assert.Null(PortSelection.Choose(new[] { plain }, null, false).Device);
            Assert.Null(PortSelection.Choose(new[] { bluetooth }, "bt", true).Device);
        }

        [Fact]
        public void PortPreferenceIsRemembered()
        {
            string path = Path.GetTempFileName();
            // Serial mode, instance id and baud must read back unchanged from the temp file.
            new PortPreference { SerialMode = true, SerialInstanceId = "usb-A", SerialBaud = 9600 }.Save(path);
            PortPreference loaded = PortPreference.Load(path);
            Assert.True(loaded.SerialMode);
            Assert.Equal("usb-A", loaded.SerialInstanceId);
            Assert.Equal(9600, loaded.SerialBaud);
        }

        [Fact]
        public void VersionIsReadFromRawTextAndFromTheContainer()
        {
            VersionReplyReader reader = new VersionReplyReader();
            reader.Begin();
            // Feed returns false for the echoed command and the OK line, and true once the version
            // line arrives.
            Assert.False(reader.Feed(Encoding.ASCII.GetBytes("QUREFIRM\r\nOK\r\n")));
            Assert.True(reader.Feed(Encoding.ASCII.GetBytes("ITS-SIM V1.4.2(20250815)\r\n")));
            Assert.Equal("ITS-SIM V1.4.2(20250815)", reader.Value);
            reader.Begin();
            // Container layout: byte 1 is 9 and bytes 2 and 3 give the text length 6, the length
            // of the version text that follows.
            byte[] payload = new byte[] { 0, 9, 6, 0 }.Concat(Encoding.ASCII.GetBytes("V2.0.1")).ToArray();
            Assert.True(reader.FeedPacket(new Packet { Type = 3, Payload = payload }));
            Assert.Equal("V2.0.1", reader.Value);
        }

        [Fact]
        public void LiveUpdatesWaitTheIntervalAndDropARepeat()
        {
            LiveParameterUpdates live = new LiveParameterUpdates();
            CameraParameters due;
            live.Queue(new CameraParameters(), 1000);
            // Queued at 1000, an update is not due at 1119 but is due at 1120, so updates wait 120
            // ms.
            Assert.False(live.TryTake(1119, out due));
            Assert.True(live.TryTake(1120, out due));
            // Once a set has been marked sent, queuing an equal one leaves nothing pending.
            live.MarkSent(due, 1120);
            live.Queue(new CameraParameters(), 2000);
            Assert.False(live.HasPending);
        }
    }
}
