using System;
using System.IO.Ports;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;

internal abstract class KLineBase {
  protected SerialPort sp;
  readonly string portName;
  int baudRate;
  bool dtrOn, rtsOn;
  public Action<string> Log;
  protected double lastIo;
  public string Port{ get{ return portName; } }

  public int Baud{ get{ return baudRate; } }

  // A stream the bus stopped answering can still claim to be open; the retry logic asks here.
  public bool IsOpen{ get{ try{ return sp!=null && sp.IsOpen; }catch{ return false; } } }

  protected KLineBase(string port){ portName=port; }

  protected void OpenPort(int baud,bool dtr,bool rts){
    baudRate=baud; dtrOn=dtr; rtsOn=rts;
    // Reads time out after 20 ms so byte polling stays short and timing stays fine-grained.
    sp=new SerialPort(portName,baud,Parity.None,8,StopBits.One){ ReadTimeout=20, WriteTimeout=500, DtrEnable=dtr, RtsEnable=rts, ReadBufferSize=4096 };
    sp.Open();
    // Bytes received before the session starts are discarded.
    Flush();
    // Idle timing starts from the moment the port opened.
    lastIo=Now();
  }

  protected bool OpenRetry(int baud,bool dtr,bool rts){
    Exception last=null;
    // Up to six attempts 250 ms apart, about 1.5 s in all, for a port still held or re-appearing.
    for(int r=0;r<6;r++){
      try{ OpenPort(baud,dtr,rts); return true; }
      catch(Exception ex){ last=ex; Thread.Sleep(250); }
    }
    if(Log!=null) Log("порт "+portName+" не открылся: "+(last==null?"?":last.Message));
    return false;
  }

  // A port closed while the poller is mid-command can throw; always close inside a guard.
  protected void ClosePort(){ try{ if(sp!=null) sp.Close(); }catch{} sp=null; }
  public virtual void Close(){ ClosePort(); }

  /// <summary>
  /// Reopens with the speed and line levels of the last open.
  /// </summary>
  protected void Reopen(){
    ClosePort();
    try{ OpenPort(baudRate,dtrOn,rtsOn); if(Log!=null)Log("порт переоткрыт"); }
    catch(Exception ex){ if(Log!=null)Log("переоткрытие не удалось: "+ex.Message); }
  }

  protected void Flush(){ try{ sp.DiscardInBuffer(); }catch{} }

  // ---------- byte IO with inter-byte timing --------------------------------
  protected int WaitByte(Func<int,bool> pred,int ms){
    double t0=Now();
    while(Now()-t0<ms){
      int b=-1;
      // Read errors count as no byte; only the deadline ends the wait.
      try{ if(sp.BytesToRead>0) b=sp.ReadByte(); }catch{}
      if(b<0){ Thread.Sleep(1); continue; }
      // Every byte seen, even one the predicate rejects and drops, restarts the idle timer.
      lastIo=Now();
      if(pred(b)) return b;
    }
    // -1 when no byte passed the predicate within ms.
    return -1;
  }

  // keep the bus idle (no transmit) until `ms` after the last byte seen on the port
  protected void Idle(double ms){
    double wake=lastIo+ms;
    if(Now()<wake) Until(wake);
  }

  protected static readonly Stopwatch clk=Stopwatch.StartNew();
  protected static double Now(){ return clk.Elapsed.TotalMilliseconds; }
  // sleep-then-spin: Thread.Sleep alone rounds waits up to the OS timer quantum, so the last
  // stretch is spun to hit the deadline precisely.
  protected static void Until(double t){
    // Sleeps until 18 ms before the deadline; the rest is spun.
    double d=t-Now()-18;
    if(d>0) Thread.Sleep((int)d);
    while(Now()<t) Thread.SpinWait(30);
  }

  protected static byte Cs(IList<byte> m,int from,int len){
    int s=0; for(int i=from;i<from+len;i++) s+=m[i];
    // Sum modulo 256: bytes 0x80, 0x90 give 0x10.
    return (byte)s;
  }

  public static string Hex(IList<byte> d){
    System.Text.StringBuilder sb=new System.Text.StringBuilder();
    for(int i=0;i<d.Count;i++){ if(i>0)sb.Append(' '); sb.Append(d[i].ToString("X2")); }
    return sb.ToString();
  }
}
