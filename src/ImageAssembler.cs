/*
 * Rebuilds images and camera parameter replies from type 6 and 7 packets. Each payload carries a
 * subtype, length, total count and sequence number. Sequence 1 starts a new image with its
 * metadata, and later chunks must follow in order. An image is emitted when subtype 19 arrives
 * with the last sequence. Any malformed chunk clears the partial state and raises Warning.
 */
using System;using System.IO;
namespace ImageToolStudio{[Serializable]public sealed class CameraParameters{
public int Width=640,Height=480,AcquisitionValue=60,MinExposure=3,MaxExposure=800,Gain=3,LedCurrent=150,TargetBrightness=90;
/// <summary>
/// The area is computed as a long, so a product such as 8192 by 8192 cannot overflow before it is
/// compared.
/// </summary>
public void Validate(){if(Width<1||Width>8192||Height<1||Height>8192||(long)Width*Height>33554432)throw new ArgumentException("Invalid sensor resolution.");if(MinExposure<1||MinExposure>800||MaxExposure<10||MaxExposure>800||MinExposure>MaxExposure)throw new ArgumentException("Exposure range is invalid.");if(Gain<1||Gain>14||LedCurrent<10||LedCurrent>400||TargetBrightness<10||TargetBrightness>255)throw new ArgumentException("Camera parameter is outside the original tool's range.");}
public string SaveCode(){Validate();return "%#*00USR"+LedCurrent+";@;"+Gain+";"+MinExposure+";"+MaxExposure+";"+TargetBrightness+"*#%";}
public void Save(string path){using(var stream=File.Create(path))new System.Xml.Serialization.XmlSerializer(typeof(CameraParameters)).Serialize(stream,this);}
/// <summary>
/// The reader refuses DTDs and has no resolver, which stops external entities from loading, and
/// caps the document size; the result is validated before it is returned.
/// </summary>
public static CameraParameters Load(string path){var settings=new System.Xml.XmlReaderSettings{DtdProcessing=System.Xml.DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=65536};using(var xml=System.Xml.XmlReader.Create(path,settings)){var result=(CameraParameters)new System.Xml.Serialization.XmlSerializer(typeof(CameraParameters)).Deserialize(xml);result.Validate();return result;}}
}public sealed class ImageFrame{public byte[] ImageBytes;public byte[] Metadata;}
public sealed class ImageAssembler{
const int MaxImageBytes=16*1024*1024;
public event Action<CameraParameters> ParametersReceived;public event Action<ImageFrame> ImageReceived;public event Action<string> Warning;
/// <summary>
/// These fields persist across Accept calls; last and expectedTotal let each chunk be checked
/// against the one before it.
/// </summary>
MemoryStream image=new MemoryStream();byte[] metadata=new byte[0];int last;int expectedTotal;
public void Reset(){image.SetLength(0);metadata=new byte[0];last=0;expectedTotal=0;}
public void Accept(Packet packet){if(packet.Type!=6&&packet.Type!=7)return;byte[] b=packet.Payload;try{if(b.Length<7)throw new InvalidDataException("Image subpacket header is too short.");int sub=b[0];int len=Protocol.U16(b,1),total=Protocol.U16(b,3),seq=Protocol.U16(b,5);
// Subtype 20 holds eight Int32 fields at offsets 7 to 38, read in machine byte order.
if(sub==20){if(b.Length<39)throw new InvalidDataException("Parameter reply is too short for all eight fields.");var p=new CameraParameters{Width=BitConverter.ToInt32(b,7),Height=BitConverter.ToInt32(b,11),AcquisitionValue=BitConverter.ToInt32(b,15),MinExposure=BitConverter.ToInt32(b,19),MaxExposure=BitConverter.ToInt32(b,23),Gain=BitConverter.ToInt32(b,27),LedCurrent=BitConverter.ToInt32(b,31),TargetBrightness=BitConverter.ToInt32(b,35)};if(ParametersReceived!=null)ParametersReceived(p);return;}
if(len>b.Length-7||total<1||seq<1||seq>total)throw new InvalidDataException("Image subpacket length or sequence is invalid.");
// The first chunk starts with an Int32 metadata length; with len 100 and metaLen 20, metadata is
// bytes 11 to 30 and 76 image bytes follow.
if(seq==1){Reset();expectedTotal=total;if(len<4)throw new InvalidDataException("Missing metadata length.");int metaLen=BitConverter.ToInt32(b,7);if(metaLen<0||metaLen>len-4)throw new InvalidDataException("Invalid metadata length.");metadata=new byte[metaLen];Buffer.BlockCopy(b,11,metadata,0,metaLen);image.Write(b,11+metaLen,len-4-metaLen);}
else{if(seq!=last+1||total!=expectedTotal)throw new InvalidDataException("Image sequence gap; incomplete image discarded.");image.Write(b,7,len);}
// The size check comes after the write, so the stream can briefly hold up to one chunk more than
// the limit.
last=seq;if(image.Length>MaxImageBytes)throw new InvalidDataException("Image exceeds the memory limit.");
// Reset runs before the event fires, so a handler gets a finished frame while the assembler is
// already empty.
if(sub==19&&seq==total){var frame=new ImageFrame{ImageBytes=image.ToArray(),Metadata=metadata};Reset();if(ImageReceived!=null)ImageReceived(frame);}
}catch(InvalidDataException ex){Reset();if(Warning!=null)Warning(ex.Message);}}
}}
