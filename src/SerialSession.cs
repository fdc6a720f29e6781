/*
 * Opens a serial port at 8 data bits, no parity, one stop bit and no handshake, then reads it on a
 * background thread. Each sent and each received chunk goes through Record, which writes it to an
 * optional capture journal and raises TrafficReceived. Received chunks are also fed to the frame
 * parser, whose frames go to the image assembler. Send and the reader's shutdown share writeGate,
 * so the port and journal are never closed mid-write. Open must come before Send, and Close stops
 * and joins the reader.
 */
using System;using System.Collections.Generic;using System.IO;using System.IO.Ports;using System.Threading;using System.Web.Script.Serialization;
namespace ImageToolStudio{
public sealed class Traffic{public DateTimeOffset Time;public string Direction;public byte[] Data;}
public sealed class CaptureJournal:IDisposable{
readonly StreamWriter records;readonly FileStream rx;readonly FileStream tx;readonly object gate=new object();readonly JavaScriptSerializer json=new JavaScriptSerializer();bool disposed;
public readonly string Folder;
/// <summary>
/// If any stream fails to open, those already opened are disposed and the exception is rethrown.
/// The first line of traffic.jsonl is a session header with the port settings.
/// </summary>
public CaptureJournal(string root,string port,int baud){Folder=Path.Combine(root,SerialSession.Now().ToString("yyyyMMdd_HHmmss_fff")+"_"+port);Directory.CreateDirectory(Folder);try{records=new StreamWriter(Path.Combine(Folder,"traffic.jsonl"),false,new System.Text.UTF8Encoding(false));records.AutoFlush=true;rx=File.Create(Path.Combine(Folder,"rx.bin"));tx=File.Create(Path.Combine(Folder,"tx.bin"));records.WriteLine(json.Serialize(new{type="session",opened=SerialSession.Now().ToString("o"),port=port,baud=baud,dataBits=8,parity="None",stopBits="One",rts=false,dtr=false}));}catch{if(records!=null)records.Dispose();if(rx!=null)rx.Dispose();if(tx!=null)tx.Dispose();throw;}}
/// <summary>
/// The offset is the raw file's position before writing, so each record points at its bytes. For
/// example, two RX chunks of 10 and 4 bytes get offsets 0 and 10 in rx.bin. Any direction other
/// than "RX" goes to tx.bin.
/// </summary>
public void Write(Traffic traffic){lock(gate){if(disposed)return;FileStream raw=traffic.Direction=="RX"?rx:tx;long offset=raw.Position;raw.Write(traffic.Data,0,traffic.Data.Length);raw.Flush();records.WriteLine(json.Serialize(new{type="traffic",time=traffic.Time.ToString("o"),direction=traffic.Direction,length=traffic.Data.Length,offset=offset,base64=Convert.ToBase64String(traffic.Data)}));}}
/// <summary>
/// After the first call, later Write and Dispose calls return without doing anything.
/// </summary>
public void Dispose(){lock(gate){if(disposed)return;disposed=true;records.Dispose();rx.Dispose();tx.Dispose();}}
}
public sealed class SerialSession:IDisposable{
SerialPort port;Thread reader;volatile bool running;readonly object writeGate=new object();readonly object parserGate=new object();CaptureJournal journal;
public readonly FrameParser Parser=new FrameParser();public readonly ImageAssembler Images=new ImageAssembler();
public event Action<Traffic> TrafficReceived;public event Action<string> Error;public event Action Disconnected;
public long RxBytes,TxBytes;
public bool IsOpen{get{return running&&port!=null&&port.IsOpen;}}
public string CaptureFolder{get{return journal==null?null:journal.Folder;}}
/// <summary>
/// Uses a fixed UTC+8 offset for folder names and record timestamps.
/// </summary>
public static DateTimeOffset Now(){return DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(8));}
public SerialSession(){Parser.Received+=Images.Accept;}
/// <summary>
/// Close releases any port or journal left behind by a session whose reader stopped on its own.
/// </summary>
public void Open(string name,int baud,string captureRoot){if(running)throw new InvalidOperationException("Port is already open.");Close();
var next=new SerialPort(name,baud,Parity.None,8,StopBits.One){DtrEnable=false,RtsEnable=false,Handshake=Handshake.None,ReadTimeout=200,WriteTimeout=1000,ReadBufferSize=1048576,WriteBufferSize=65536};
try{next.Open();if(captureRoot!=null)journal=new CaptureJournal(captureRoot,name,baud);}catch{next.Dispose();if(journal!=null){journal.Dispose();journal=null;}throw;}
port=next;RxBytes=TxBytes=0;Parser.Reset();Images.Reset();running=true;reader=new Thread(ReadLoop){IsBackground=true,Name="ImageTool serial RX"};reader.Start();}
/// <summary>
/// The clone keeps the recorded bytes independent of the caller's array.
/// </summary>
public void Send(byte[] bytes){lock(writeGate){if(!IsOpen)throw new InvalidOperationException("Serial port is not open.");port.Write(bytes,0,bytes.Length);Interlocked.Add(ref TxBytes,bytes.Length);Record("TX",(byte[])bytes.Clone());}}
/// <summary>
/// On a capture failure, reports Error, disposes the journal and clears the field only if it still
/// holds that journal. TrafficReceived is raised either way.
/// </summary>
void Record(string direction,byte[] bytes){var traffic=new Traffic{Time=Now(),Direction=direction,Data=bytes};var current=journal;if(current!=null){try{current.Write(traffic);}catch(Exception ex){if(Error!=null)Error("Capture write failed: "+ex.Message);current.Dispose();Interlocked.CompareExchange(ref journal,null,current);}}if(TrafficReceived!=null)TrafficReceived(traffic);}
/// <summary>
/// The 200 ms read timeout lets the loop recheck running. The finally block flushes the parser,
/// then closes the port and journal under writeGate before raising Disconnected.
/// </summary>
void ReadLoop(){byte[] buffer=new byte[32768];try{while(running){int count;try{count=port.Read(buffer,0,buffer.Length);}catch(TimeoutException){continue;}if(count==0)continue;var chunk=new byte[count];Buffer.BlockCopy(buffer,0,chunk,0,count);Interlocked.Add(ref RxBytes,count);Record("RX",chunk);lock(parserGate)Parser.Feed(chunk);}}catch(Exception ex){if(running&&Error!=null)Error("Serial receive failed: "+ex.Message);}finally{running=false;lock(parserGate)Parser.FlushRaw();lock(writeGate){try{port.Close();}catch{}if(journal!=null)journal.Dispose();}if(Disconnected!=null)Disconnected();}}
/// <summary>
/// Join is skipped when Close runs on the reader thread itself, for example from a Disconnected
/// handler.
/// </summary>
public void Close(){running=false;lock(writeGate){if(port!=null)try{port.Close();}catch{}}if(reader!=null&&reader!=Thread.CurrentThread&&!reader.Join(2500))throw new IOException("Serial reader did not stop within 2.5 seconds.");if(port!=null){port.Dispose();port=null;}if(journal!=null){journal.Dispose();journal=null;}}
public void Dispose(){Close();}
}}
