using System;
using System.IO.Ports;

// IElmLink over a COM port (USB-serial ELM327): text command/response, byte reads,
// buffer flush, and a check that the port is still listed by the system.
internal class ComElmLink : IElmLink {
  /// <summary>
  /// Null after Close; every member but IsOpen, Tag, StillThere and Close then throws.
  /// </summary>
  private SerialPort sp;

  public ComElmLink(SerialPort s){ sp=s; }

  public bool IsOpen{ get{ try{ return sp!=null && sp.IsOpen; }catch{ return false; } } }
  public string Tag{ get{ return sp==null?null:sp.PortName; } }

  /// <summary>
  /// False when the port name is no longer listed or the listing itself throws.
  /// </summary>
  public bool StillThere(){
    if(sp==null) return false;
    try{
      foreach(string n in SerialPort.GetPortNames()){
        if(string.Equals(n,sp.PortName,StringComparison.OrdinalIgnoreCase)) return true;
      }
    }catch{}
    return false;
  }

  public void Write(string s){ sp.Write(s); }
  public int ReadByte(){ return sp.ReadByte(); }
  public void DiscardInBuffer(){ sp.DiscardInBuffer(); }
  public void Close(){ try{ if(sp!=null) sp.Close(); }catch{} sp=null; }
}
