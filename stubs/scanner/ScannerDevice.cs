// The stand-in for the scanner module (see README): a device these machines lack.
// It speaks the module's serial protocol on standard input and output, behind a socat pseudo-terminal,
// from what it receives: its own frame reader and writer, parameters it stores, images it renders.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Threading;
using ZXing;
using ZXing.Datamatrix;

namespace ScannerStandIn
{
    public static class ScannerDevice
    {
        private static readonly int[] Start = { 640, 480, 60, 5, 600, 4, 200, 100 };
        private static readonly object gate = new object();
        private static readonly List<byte> input = new List<byte>();
        private static readonly List<byte> pending = new List<byte>();
        private static readonly List<byte> line = new List<byte>();
        private static readonly Stream output = Console.OpenStandardOutput();
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static int[] parameters = (int[])Start.Clone();
        private static bool ended, streaming;
        private static long nextImageAt;
        private static int frameNumber;

        public static void Main()
        {
            new Thread(Receive) { IsBackground = true }.Start();
            while (true)
            {
                bool pause;
                byte[] bytes;
                lock (gate)
                {
                    pause = input.Count == 0 && !Monitor.Wait(gate, 50);
                    if (ended && input.Count == 0) return;
                    bytes = input.ToArray();
                    input.Clear();
                }
                Process(bytes);
                if (pause && line.Count > 0) TextCommand(line.ToArray(), false);
                if (pause) line.Clear();
                if (streaming && clock.ElapsedMilliseconds >= nextImageAt) SendImage();
            }
        }

        private static void Receive()
        {
            Stream stdin = Console.OpenStandardInput();
            byte[] buffer = new byte[65536];
            int count;
            while ((count = stdin.Read(buffer, 0, buffer.Length)) > 0)
            {
                lock (gate)
                {
                    for (int i = 0; i < count; i++) input.Add(buffer[i]);
                    Monitor.Pulse(gate);
                }
            }
            lock (gate)
            {
                ended = true;
                Monitor.Pulse(gate);
            }
        }

        private static void Process(byte[] bytes)
        {
            pending.AddRange(bytes);
            while (pending.Count > 0)
            {
                int start = pending.Count - 1;
                for (int i = 0; i < pending.Count - 1; i++)
                    if (pending[i] == 0xEF && pending[i + 1] == 0xDF) { start = i; break; }
                if (start == pending.Count - 1 && pending[start] != 0xEF) start = pending.Count;
                for (int i = 0; i < start; i++)
                {
                    if (pending[i] == 13 || pending[i] == 10)
                    {
                        if (line.Count > 0) TextCommand(line.ToArray(), false);
                        line.Clear();
                    }
                    else line.Add(pending[i]);
                }
                pending.RemoveRange(0, start);
                if (pending.Count < 8) return;
                int length = pending[4] | pending[5] << 8;
                if (pending.Count < length + 10) return;
                byte[] frame = pending.GetRange(0, length + 10).ToArray();
                pending.RemoveRange(0, length + 10);
                int sum = 0;
                for (int i = 8; i < length + 8; i++) sum = (sum + frame[i]) & 0xFFFF;
                if (sum != (frame[6] | frame[7] << 8) || frame[length + 8] != 0xFC || frame[length + 9] != 0xFA)
                {
                    Console.Error.WriteLine("stand-in: dropped a frame with a bad checksum or trailer");
                    continue;
                }
                byte[] payload = new byte[length];
                Array.Copy(frame, 8, payload, 0, length);
                Handle(frame[2] | frame[3] << 8, payload);
            }
        }

        private static void Handle(int type, byte[] payload)
        {
            if (type == 3)
            {
                TextCommand(payload, true);
                return;
            }
            if ((type != 6 && type != 7) || payload.Length < 7)
            {
                Console.Error.WriteLine("stand-in: ignored frame type " + type);
                return;
            }
            int sub = payload[0];
            Console.Error.WriteLine("stand-in: request type " + type + " sub " + sub);
            if (type == 7 && sub == 20)
            {
                byte[] data = new byte[32];
                for (int i = 0; i < 8; i++) BitConverter.GetBytes(parameters[i]).CopyTo(data, i * 4);
                Write(Frame(7, Subpacket(20, data, 1, 1)));
            }
            else if (type == 7 && sub == 21 && payload.Length >= 39)
            {
                for (int i = 0; i < 8; i++) parameters[i] = BitConverter.ToInt32(payload, 7 + i * 4);
            }
            else if (type == 6 && sub == 16 && payload.Length >= 8)
            {
                streaming = payload[7] == 1;
                SendImage();
            }
            else if (type == 6 && sub == 17)
            {
                streaming = false;
            }
        }

        private static void TextCommand(byte[] bytes, bool framed)
        {
            string command = Encoding.UTF8.GetString(bytes).Trim();
            Console.Error.WriteLine("stand-in: text command " + command + (framed ? " (type 3)" : " (raw)"));
            if (command == "DCREBOOT")
            {
                streaming = false;
                parameters = (int[])Start.Clone();
            }
            string reply = command == "QUREFIRM" ? "ITS-SIM V1.4.2(20250815)" : "OK";
            byte[] text = Encoding.ASCII.GetBytes(reply);
            if (!framed)
            {
                Write(Encoding.ASCII.GetBytes(reply + "\r\n"));
                return;
            }
            byte[] container = new byte[text.Length + 4];
            container[1] = 0x09;
            Put(container, 2, text.Length);
            text.CopyTo(container, 4);
            Write(Frame(3, container));
        }

        private static void SendImage()
        {
            nextImageAt = clock.ElapsedMilliseconds + 500;
            frameNumber++;
            string text = "ITS-" + frameNumber.ToString("D6");
            int width = parameters[0], height = parameters[1], grey = Math.Min(255, parameters[7]);
            byte[] jpeg;
            List<byte> metadata = new List<byte>();
            var writer = new BarcodeWriter { Format = BarcodeFormat.DATA_MATRIX, Options = new DatamatrixEncodingOptions { Width = 1, Height = 1, Margin = 0 } };
            using (Bitmap symbol = writer.Write(text))
            using (Bitmap image = new Bitmap(width, height))
            using (Graphics g = Graphics.FromImage(image))
            using (MemoryStream stream = new MemoryStream())
            {
                int cell = Math.Max(1, Math.Min(width, height) / 2 / (symbol.Width + 4));
                int left = (width - symbol.Width * cell) / 2, top = (height - symbol.Height * cell) / 2;
                g.Clear(Color.FromArgb(grey, grey, grey));
                g.FillRectangle(Brushes.White, left - 2 * cell, top - 2 * cell, (symbol.Width + 4) * cell, (symbol.Height + 4) * cell);
                for (int y = 0; y < symbol.Height; y++)
                    for (int x = 0; x < symbol.Width; x++)
                        if (symbol.GetPixel(x, y).R < 128) g.FillRectangle(Brushes.Black, left + x * cell, top + y * cell, cell, cell);
                image.Save(stream, ImageFormat.Jpeg);
                jpeg = stream.ToArray();
                int right = left + symbol.Width * cell - 1, bottom = top + symbol.Height * cell - 1;
                metadata.AddRange(new byte[] { 1, 0, (byte)'d', 4 });
                foreach (int value in new[] { left, top, right, top, right, bottom, left, bottom, text.Length }) metadata.AddRange(BitConverter.GetBytes((ushort)value));
                metadata.AddRange(Encoding.UTF8.GetBytes(text));
            }
            List<byte> body = new List<byte>(BitConverter.GetBytes(metadata.Count));
            body.AddRange(metadata);
            body.AddRange(jpeg);
            int total = (body.Count + 4095) / 4096;
            for (int seq = 1; seq <= total; seq++)
            {
                int offset = (seq - 1) * 4096;
                Write(Frame(6, Subpacket(19, body.GetRange(offset, Math.Min(4096, body.Count - offset)).ToArray(), total, seq)));
            }
            Write(Encoding.UTF8.GetBytes(text + "\r\n"));
        }

        private static byte[] Subpacket(int sub, byte[] data, int total, int seq)
        {
            byte[] payload = new byte[data.Length + 7];
            payload[0] = (byte)sub;
            Put(payload, 1, data.Length);
            Put(payload, 3, total);
            Put(payload, 5, seq);
            data.CopyTo(payload, 7);
            return payload;
        }

        private static byte[] Frame(int type, byte[] payload)
        {
            byte[] frame = new byte[payload.Length + 10];
            int sum = 0;
            foreach (byte value in payload) sum = (sum + value) & 0xFFFF;
            frame[0] = 0xEF;
            frame[1] = 0xDF;
            Put(frame, 2, type);
            Put(frame, 4, payload.Length);
            Put(frame, 6, sum);
            payload.CopyTo(frame, 8);
            frame[frame.Length - 2] = 0xFC;
            frame[frame.Length - 1] = 0xFA;
            return frame;
        }

        private static void Put(byte[] b, int offset, int value)
        {
            b[offset] = (byte)value;
            b[offset + 1] = (byte)(value >> 8);
        }

        private static void Write(byte[] bytes)
        {
            output.Write(bytes, 0, bytes.Length);
            output.Flush();
        }
    }
}
