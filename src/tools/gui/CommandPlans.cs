/*
 * Loads a catalog of device setting commands once, from an embedded tab-separated resource plus
 * five appended entries. CommandStep turns a catalog entry, or text or hex typed by the user, into
 * bytes: Raw sends them as they are and ImageTool wraps them with Protocol.Frame as type 0x03.
 * CommandPlan holds an ordered list of steps and a delay, and checks them by building every step
 * on save and on load. Combination packs plain catalog steps into one combined setting string.
 * VersionReplyReader scans incoming bytes or packets for a line that looks like a firmware
 * version, and LiveParameterUpdates limits camera parameter sends to one per 120 ms while dropping
 * repeats of the last sent values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace ImageToolStudio
{
    public sealed class DeviceCommand
    {
        public int SourceRow;
        public string Name;
        public string Code;
        public string Category;
        public string SourceHex;
        public string Note;
        /// <summary>
        /// True for SAVEDATA, or for DADIGIT followed by exactly one uppercase hex digit.
        /// "DADIGITA" matches; "DADIGITa" does not, because IndexOf is case-sensitive; the
        /// seven-character "DADIGIT" does not either.
        /// </summary>
        public bool IsDataCode { get { return Code == "SAVEDATA" || (Code != null && Code.Length == 8 && Code.StartsWith("DADIGIT", StringComparison.Ordinal) && "0123456789ABCDEF".IndexOf(Code[7]) >= 0); } }
        public string CategoryName
        {
            get
            {
                // Data codes get their own label whatever Category holds.
                if (IsDataCode) return Ui.T("数据码");
                switch (Category)
                {
                    case "09": return Ui.T("功能");
                    case "0c": return Ui.T("接口");
                    case "0e": return Ui.T("码制");
                    case "10": return Ui.T("提示音");
                    // Any category not listed above, including null, is shown as control.
                    default: return Ui.T("控制");
                }
            }
        }
        /// <summary>
        /// Most checks are prefix matches, so "BAUDSET5" or "PARITY2" count as connection changes.
        /// Unlike IsDataCode, this requires a non-null Code.
        /// </summary>
        public bool ChangesConnection { get { return Code.StartsWith("MOUSB") || Code == "MOPYUART" || Code == "MOHIDPOS" || Code.StartsWith("BAUDSET") || Code.StartsWith("DATAPR") || Code.StartsWith("PACKDAT") || Code.StartsWith("UART") || Code.StartsWith("STOPBIT") || Code.StartsWith("DATABIT") || Code.StartsWith("PARITY"); } }
        /// <summary>
        /// CommandStep.Disruptive relies on this set.
        /// </summary>
        public bool Disruptive { get { return ChangesConnection || Code == "@FACTDEF" || Code == "DCREBOOT" || Code == "USERCFG0" || Code == "USERCFG1" || Code == "CLEARXML"; } }
    }

    public static class DeviceCommands
    {
        /// <summary>
        /// The list is filled by the static initializer. If the resource is malformed, the type
        /// fails to initialize and every later use of DeviceCommands throws
        /// TypeInitializationException.
        /// </summary>
        public static readonly List<DeviceCommand> All = Load();
        private static List<DeviceCommand> Load()
        {
            var items = new List<DeviceCommand>();
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ImageToolStudio.Commands"))
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string[] p = line.Split('\t');
                    // Each line needs exactly six tab-separated fields: row, name, code, category,
                    // hex and note. Any other count, such as a blank line that splits into one
                    // field, aborts the whole load.
                    if (p.Length != 6) throw new System.IO.InvalidDataException("Invalid command catalog.");
                    int index = int.Parse(p[0]);
                    items.Add(new DeviceCommand { SourceRow = index, Name = Ui.CommandName(index, p[1]), Code = p[2], Category = p[3], SourceHex = p[4], Note = Ui.CommandNote(p[5]) });
                }
            }
            // The appended entries use SourceRow -1, and the reboot entry uses 0. They come after
            // the resource rows, so Find returns a resource row first if a code appears twice.
            items.Add(new DeviceCommand { SourceRow = -1, Name = "USB-HID", Code = "MOUSBHID", Category = "0c", SourceHex = "4D4F555342484944", Note = Ui.T("来自鑫龙条码组合工具；切换接口会断开当前连接。") });
            items.Add(new DeviceCommand { SourceRow = -1, Name = "TTL-232", Code = "MOPYUART", Category = "0c", SourceHex = "4D4F505955415254", Note = Ui.T("来自鑫龙条码组合工具；切换接口会断开当前连接。") });
            items.Add(new DeviceCommand { SourceRow = -1, Name = "USB-CDC", Code = "MOUSBCDC", Category = "0c", SourceHex = "4D4F555342434443", Note = Ui.T("来自鑫龙条码组合工具。") });
            items.Add(new DeviceCommand { SourceRow = -1, Name = "USB-POS", Code = "MOHIDPOS", Category = "0c", SourceHex = "4D4F484944504F53", Note = Ui.T("来自鑫龙条码组合工具；切换接口会断开当前连接。") });
            items.Add(new DeviceCommand { SourceRow = 0, Name = Ui.T("重启设备"), Code = "DCREBOOT", Category = "09", SourceHex = "44435245424F4F54", Note = Ui.T("来自原厂 ScanKit 设备重启功能；当前设备的执行结果须以重新连接为准。") });
            return items;
        }
        public static DeviceCommand Find(string code)
        {
            // Matching is exact and case-sensitive, and the first match wins. Returns null when no
            // entry has this code.
            return All.FirstOrDefault(c => c.Code == code);
        }
        public static Encoding StrictEncoding(string name)
        {
            // With exception fallbacks, GetBytes throws EncoderFallbackException on a character
            // the encoding cannot represent, such as "é" in ASCII, instead of substituting '?'.
            return Encoding.GetEncoding(name, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
        }
        public static byte[] Wire(byte[] data, string category, string transport)
        {
            // 0xFFFB is 65531. The limit applies to the unframed data for both transports.
            if (data == null || data.Length == 0 || data.Length > 0xFFFB) throw new ArgumentException(Ui.T("每条指令长度必须为 1～65531 字节。"));
            // Clone means later changes to the returned array do not touch the caller's data.
            if (transport == "Raw") return (byte[])data.Clone();
            if (transport != "ImageTool") throw new ArgumentException(Ui.T("未知的发送方式。"));
            return Protocol.Frame(0x03, data);
        }
        public static string Combination(IEnumerable<CommandStep> steps)
        {
            List<string> hex = new List<string>();
            foreach (var step in steps)
            {
                var def = Find(step.Code);
                // Only untouched catalog items qualify: the code must be found, have a non-empty
                // category and be eight characters long, and the step must be Text whose Data
                // still equals the code, with no ending.
                if (def == null || def.Category.Length == 0 || def.Code.Length != 8 || step.Format != "Text" || step.Data != def.Code || step.Ending != "None") throw new InvalidOperationException(Ui.T("组合设置码仅支持指令库中的 8 字符设置项。HEX、开始/停止识读等请直接下发。"));
                // Each item is category + "08" + code; for example, MOUSBHID in category "0c"
                // gives "0c08MOUSBHID".
                hex.Add(def.Category + "08" + def.Code);
            }
            if (hex.Count == 0) throw new InvalidOperationException(Ui.T("请先添加设置项。"));
            // ",01" goes only between items; the first item follows the "000201" prefix. Two items
            // "0c08MOUSBHID" and "0908DCREBOOT" give "%#*0002010c08MOUSBHID,010908DCREBOOT*#%".
            return "%#*000201" + string.Join(",01", hex.ToArray()) + "*#%";
        }
    }

    /// <summary>
    /// XmlSerializer writes and reads these public fields in a saved plan, and an element missing
    /// from the file keeps its default here.
    /// </summary>
    public sealed class CommandStep
    {
        public string Name = "";
        public string Code = "";
        public string Category = "";
        public string Format = "Text";
        public string Data = "";
        public string EncodingName = "ASCII";
        public string Ending = "None";
        public string Transport = "Raw";
        public byte[] Build()
        {
            // Data is limited to 200000 characters before encoding. Wire later applies its own
            // 65531-byte limit to the encoded result.
            if (Name == null || Data == null || Data.Length > 200000) throw new ArgumentException(Ui.T("设置项为空或过长。"));
            if (Format != "HEX" && Format != "Text") throw new ArgumentException(Ui.T("未知的数据格式。"));
            if (EncodingName != "ASCII" && EncodingName != "UTF-8" && EncodingName != "GB18030") throw new ArgumentException(Ui.T("未知的文本编码。"));
            if (Ending != "None" && Ending != "CR" && Ending != "LF" && Ending != "CRLF") throw new ArgumentException(Ui.T("未知的结束符。"));
            byte[] body = Format == "HEX" ? Protocol.ParseHex(Data) : DeviceCommands.StrictEncoding(EncodingName).GetBytes(Data);
            // The ending bytes go after the body. Text "ABC" with CRLF gives 41 42 43 0D 0A, five
            // bytes, before Wire.
            string suffix = Ending == "CR" ? "\r" : Ending == "LF" ? "\n" : Ending == "CRLF" ? "\r\n" : "";
            return DeviceCommands.Wire(body.Concat(Encoding.ASCII.GetBytes(suffix)).ToArray(), Category, Transport);
        }
        public static CommandStep From(DeviceCommand command, string transport)
        {
            // Data starts as the code itself, so an unedited step passes the Combination check.
            return new CommandStep { Name = command.Name, Code = command.Code, Data = command.Code, Category = command.Category, Transport = transport };
        }
        /// <summary>
        /// Checks the catalog entry first, then scans the built bytes as ASCII for any disruptive
        /// code. A typed text or hex step that contains "DCREBOOT" therefore counts as disruptive.
        /// </summary>
        public bool Disruptive
        {
            get
            {
                var def = DeviceCommands.Find(Code);
                if (def != null && def.Disruptive) return true;
                // Build throws for an invalid step, so reading this property can throw too.
                string text = Encoding.ASCII.GetString(Build());
                return DeviceCommands.All.Any(c => c.Disruptive && text.Contains(c.Code));
            }
        }
    }

    [XmlRoot("DeviceCommandPlan")]
    public sealed class CommandPlan
    {
        public int Version = 1;
        public int DelayMilliseconds = 200;
        public List<CommandStep> Steps = new List<CommandStep>();
        public void Validate()
        {
            // Accepted plans have version 1, no more than 2000 steps (zero is allowed) and a delay
            // from 50 to 10000 ms inclusive.
            if (Version != 1 || Steps == null || Steps.Count > 2000 || DelayMilliseconds < 50 || DelayMilliseconds > 10000) throw new InvalidDataException(Ui.T("方案格式、条数或发送间隔无效。"));
            foreach (CommandStep step in Steps)
            {
                if (step == null) throw new InvalidDataException(Ui.T("方案包含空指令。"));
                // Building each step is the check and its result is discarded. The first invalid
                // step's exception propagates to the caller.
                step.Build();
            }
        }
        public void Save(string path)
        {
            // Validation runs before File.Create, so an invalid plan fails before the target file
            // is created or truncated.
            Validate();
            using (FileStream stream = File.Create(path)) new XmlSerializer(typeof(CommandPlan)).Serialize(stream, this);
        }
        public static CommandPlan Load(string path)
        {
            // DTDs are prohibited, there is no resolver, and documents over 4,000,000 characters
            // make the reader throw XmlException.
            var settings = new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 4000000 };
            using (var reader = System.Xml.XmlReader.Create(path, settings))
            {
                var plan = (CommandPlan)new XmlSerializer(typeof(CommandPlan)).Deserialize(reader);
                // A loaded plan is returned only after the same checks Save applies.
                plan.Validate();
                return plan;
            }
        }
    }

    /// <summary>
    /// The expected order is Begin, then Feed or FeedPacket until one returns true, then read
    /// Value. Cancel stops waiting and keeps the previous Value.
    /// </summary>
    public sealed class VersionReplyReader
    {
        private readonly System.Text.StringBuilder pending = new System.Text.StringBuilder();
        public string Value { get; private set; }
        public bool Waiting { get; private set; }
        public void Begin() { pending.Clear(); Value = null; Waiting = true; }
        public void Cancel() { pending.Clear(); Waiting = false; }
        public bool Feed(byte[] bytes)
        {
            if (!Waiting || bytes == null || bytes.Length == 0) return false;
            foreach (byte value in bytes)
            {
                // LF, CR and NUL end a candidate line, and a line that fails the checks is
                // discarded. On the first accepted line the method returns, ignoring the rest of
                // the chunk.
                if (value == 10 || value == 13 || value == 0)
                {
                    if (TryComplete()) return true;
                    pending.Clear();
                    continue;
                }
                // Any other non-printable byte discards the partial line, and a line longer than
                // 1024 characters is dropped.
                if (value >= 32 && value <= 126) pending.Append((char)value);
                else pending.Clear();
                if (pending.Length > 1024) pending.Clear();
            }
            return false;
        }
        public bool TryComplete()
        {
            if (!Waiting) return false;
            string candidate = pending.ToString().Trim();
            // Rejects short text, echo and acknowledgement tokens, and anything that contains a
            // combination-code marker.
            if (candidate.Length < 3 || candidate == "QUREFIRM" || candidate == "OK" || candidate == "ACK" || candidate.Contains("%#*")) return false;
            // Parentheses are allowed only as a trailing group of eight digits. "ABC
            // 1.2(12345678)" passes this check; "ABC (1.2)" fails it.
            if ((candidate.Contains("(") || candidate.Contains(")")) &&
                !System.Text.RegularExpressions.Regex.IsMatch(candidate, @"^[^()]+\(\d{8}\)$")) return false;
            // The line must end in a letter or digit, or in that parenthesised group.
            if (!(char.IsLetterOrDigit(candidate[candidate.Length - 1]) ||
                  System.Text.RegularExpressions.Regex.IsMatch(candidate, @"\(\d{8}\)$"))) return false;
            bool declared = System.Text.RegularExpressions.Regex.IsMatch(candidate, @"(?:firmware|fw\s*[:=]|version|ver\s*[:=])", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            bool numeric = System.Text.RegularExpressions.Regex.IsMatch(candidate, @"(?:^|[^\d])\d+\.\d+(?:\.\d+)?(?:$|[^\d])");
            bool honeywell = System.Text.RegularExpressions.Regex.IsMatch(candidate, @"^[A-Za-z][A-Za-z0-9_-]*[-_]\d{6,}.*$");
            // The line must contain a digit and match at least one pattern: a firmware or version
            // keyword ("Firmware A1"), a dotted number ("App 3.10"), or a name, dash or underscore
            // and six or more digits ("MODEL-123456").
            if (!System.Text.RegularExpressions.Regex.IsMatch(candidate, "[0-9]") || !(declared || numeric || honeywell)) return false;
            Value = candidate;
            Waiting = false;
            pending.Clear();
            return true;
        }
        public bool FeedPacket(Packet packet)
        {
            if (!Waiting || packet.Type != 0x03) return false;
            // In the container form, bytes 2–3 give the text length and the text starts at offset
            // 4. If that length exceeds the payload, the whole payload is fed instead.
            byte[] payload = packet.Payload;
            // Keep the parser device-neutral: official firmware can return the
            // text as a raw response or inside a 0009 message container.
            if (payload.Length >= 4 && payload[0] == 0 && payload[1] == 0x09 && Protocol.U16(payload, 2) <= payload.Length - 4)
                return Feed(payload.Skip(4).Take(Protocol.U16(payload, 2)).ToArray()) || TryComplete();
            // TryComplete lets a final line with no terminator still be accepted.
            return Feed(payload) || TryComplete();
        }
    }

    /// <summary>
    /// Merges rapid parameter changes into at most one send per interval. The caller supplies a
    /// millisecond clock and calls Queue, then TryTake, then MarkSent after the send succeeds.
    /// </summary>
    public sealed class LiveParameterUpdates
    {
        public const int IntervalMilliseconds = 120;

        private CameraParameters pending;
        private byte[] lastSent;
        private long nextSendAt;

        public bool HasPending { get { return pending != null; } }

        public void Reset()
        {
            pending = null;
            lastSent = null;
            nextSendAt = 0;
        }
        public void Cancel() { pending = null; }
        public void Queue(CameraParameters parameters, long now)
        {
            byte[] payload = Protocol.SetParameters(parameters);
            // Comparison uses the encoded payload. Queuing values equal to the last send clears
            // any pending change: after sending A, queuing B and then A leaves nothing pending.
            if (lastSent != null && payload.SequenceEqual(lastSent))
            {
                pending = null;
                return;
            }
            bool starts = pending == null;
            // Copying the fields keeps later changes to the caller's object out of the queued
            // values.
            pending = new CameraParameters {
                Width = parameters.Width, Height = parameters.Height,
                AcquisitionValue = parameters.AcquisitionValue,
                MinExposure = parameters.MinExposure, MaxExposure = parameters.MaxExposure,
                Gain = parameters.Gain, LedCurrent = parameters.LedCurrent,
                TargetBrightness = parameters.TargetBrightness
            };
            // The deadline moves only when a new batch starts, and later Queue calls replace the
            // values without delaying it. Queue at 1000 sets 1120; Queue at 1100 keeps 1120.
            if (starts) nextSendAt = Math.Max(nextSendAt, now + IntervalMilliseconds);
        }
        public bool TryTake(long now, out CameraParameters parameters)
        {
            parameters = null;
            // The pending values are handed over and cleared. Without a following MarkSent,
            // neither the duplicate check nor the next deadline is updated.
            if (pending == null || now < nextSendAt) return false;
            parameters = pending;
            pending = null;
            return true;
        }
        public void MarkSent(CameraParameters parameters, long now)
        {
            lastSent = Protocol.SetParameters(parameters);
            // After MarkSent at 1130, the next send is allowed from 1250.
            nextSendAt = now + IntervalMilliseconds;
        }
    }
}
