/*
 * Splits a byte stream into frames: EF DF marker, type at offset 2, payload length at 4, 16-bit
 * payload sum at 6, payload from 8, then FC FA. Valid frames go to Received, other bytes to
 * Unframed, and pending carries undecided bytes between Feed calls.
 */
using System;
using System.Collections.Generic;
namespace ImageToolStudio{public sealed class FrameParser{
public event Action<Packet> Received;public event Action<byte[]> Unframed;public event Action<string> Warning;
readonly List<byte> pending=new List<byte>();bool resynchronizing;
public int BufferedBytes{get{return pending.Count;}}
public void Reset(){pending.Clear();resynchronizing=false;}
public void Feed(byte[] bytes){pending.AddRange(bytes);
while(pending.Count>0){int start=-1;for(int i=0;i<pending.Count-1;i++)if(pending[i]==0xEF&&pending[i+1]==0xDF){start=i;break;}
// A trailing 0xEF is kept because it may begin a marker split across Feed calls.
if(start<0){int keep=pending[pending.Count-1]==0xEF?1:0;int raw=pending.Count-keep;EmitRaw(raw);return;}
if(start>0)EmitRaw(start);
// Total adds ten header and trailer bytes, so a 3-byte payload gives 13 bytes with the trailer at
// 11 and 12.
if(pending.Count<8)return;int len=pending[4]|(pending[5]<<8);int total=len+10;
if(pending.Count<total){
    if(resynchronizing){int next=FindCompleteFrame(1);if(next>=0){EmitRaw(next);continue;}}
    return;
}
int sum=0;for(int i=0;i<len;i++)sum=(sum+pending[8+i])&0xffff;
bool ok=pending[total-2]==0xFC&&pending[total-1]==0xFA&&sum==(pending[6]|(pending[7]<<8));
// Dropping only one byte lets a real marker inside the rejected span still be found.
if(!ok){if(Warning!=null)Warning("Frame checksum or trailer mismatch; resynchronizing.");resynchronizing=true;EmitRaw(1);continue;}
var packet=new Packet{Type=(ushort)(pending[2]|(pending[3]<<8)),Payload=pending.GetRange(8,len).ToArray(),Wire=pending.GetRange(0,total).ToArray()};
pending.RemoveRange(0,total);resynchronizing=false;if(Received!=null)Received(packet);
}}
public void FlushRaw(){EmitRaw(pending.Count);}
int FindCompleteFrame(int start){for(int i=start;i<=pending.Count-10;i++){if(pending[i]!=0xEF||pending[i+1]!=0xDF)continue;int len=pending[i+4]|(pending[i+5]<<8),total=i+len+10;if(total>pending.Count||pending[total-2]!=0xFC||pending[total-1]!=0xFA)continue;int sum=0;for(int j=i+8;j<total-2;j++)sum=(sum+pending[j])&0xffff;if(sum==(pending[i+6]|(pending[i+7]<<8)))return i;}return -1;}
void EmitRaw(int count){if(count==0)return;var raw=pending.GetRange(0,count).ToArray();pending.RemoveRange(0,count);if(Unframed!=null)Unframed(raw);}
}}
