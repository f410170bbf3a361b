using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

// ELM327 / STN engine over any IElmLink (COM, BLE, Wi-Fi): prompt-driven AT commands,
// bus selection on multi-bus STN adapters, and OBD modes 01, 02, 03, 04, 07 and 09.
internal class Elm327 {
  IElmLink io;                  // where the adapter's bytes come from: COM, BLE or Wi-Fi
  public bool IsStn;            // STN* = OBDLink firmware
  public string StnFw;
  public string StnModel;
  public string Version="ELM327";
  CanBus bus;
  bool busSwitched;
  // Set when a command ended without its '>' prompt; the next command first reads up to that
  // prompt so the late answer is not taken for its own.
  bool rxPending;
  bool protoUp;                 // the car has answered on the current protocol
  int obdFail;
  int obdSkip;
  Dictionary<byte,uint> pidMaps=new Dictionary<byte,uint>();
  public bool Ready{ get{ return io!=null && io.IsOpen; } }
  public string PortTag{ get{ return io==null?null:io.Tag; } }
  public bool LinkPresent(){ return io!=null && io.StillThere(); }

  // probe a sane speed set; returns engine only on a real "ELM32x" reply
  public static Elm327 TryOpen(string port){
    // Tried in order; the port is closed again before the next speed is tried.
    int[] bauds={ 38400, 115200, 9600 };
    foreach(int baud in bauds){
      SerialPort sp=null; bool opened=false;
      try{
        sp=new SerialPort(port,baud){ ReadTimeout=600, WriteTimeout=600, DtrEnable=true, RtsEnable=true };
        sp.Open(); opened=true;
        ComElmLink link=new ComElmLink(sp);
        try{ link.DiscardInBuffer(); }catch{}
        string ver=Raw(link,"ATZ",1400);
        // ATZ may return only the echo or be cut short by its reset delay, so ATI asks again.
        if(ver==null || ver.ToUpper().IndexOf("ELM")<0) ver=Raw(link,"ATI",900);
        if(ver!=null && ver.ToUpper().IndexOf("ELM")>=0){
          Elm327 e=new Elm327(); e.io=link; e.Version=ExtractVer(ver); e.DetectStn(); e.Init();
          return e;
        }
        try{ sp.Close(); }catch{}
      }catch{
        try{ if(sp!=null) sp.Close(); }catch{}
        // Once the port has opened at one speed, a later error only moves on to the next speed.
        if(!opened) return null;   // the port itself won't open — no point trying other bauds
      }
    }
    return null;
  }

  // Build an engine on a link that is already open; null unless the adapter answers as an ELM.
  internal static Elm327 Attach(IElmLink link){
    if(link==null) return null;
    try{
      try{ link.DiscardInBuffer(); }catch{}
      string ver=Raw(link,"ATZ",1400);
      // Unlike TryOpen, the reply must begin with "ELM" after trimming, not merely contain it.
      if(!Hello(ver)) ver=Raw(link,"ATI",900);
      if(!Hello(ver)) return null;
      Elm327 e=new Elm327(); e.io=link; e.Version=ExtractVer(ver);
      e.DetectStn(); e.Init();
      return e;
    }catch{ return null; }
  }
  static bool Hello(string r){ return r!=null && r.Trim().ToUpper().StartsWith("ELM"); }

  // Returns the live engine on a BLE adapter, or null when none was found.
  public static Elm327 TryOpenBle(){
    string note;
    BleElmLink link=BleElmLink.Find(out note);
    if(link==null) return null;
    Elm327 e=new Elm327(); e.io=link;
    // The note from Find stands in for the reset reply; ExtractVer falls back to "ELM327".
    e.Version=ExtractVer(note);
    e.DetectStn(); e.Init();
    return e;
  }

  // true when at least one Wi-Fi adapter address is worth trying
  public static bool WifiCandidate(){
    return WifiElmLink.Candidates().Length>0;
  }

  public static Elm327 TryOpenWifi(){
    string note;
    WifiElmLink link=WifiElmLink.Find(out note);
    if(link==null) return null;
    Elm327 e=new Elm327(); e.io=link;
    e.Version=ExtractVer(note);
    e.DetectStn(); e.Init();
    return e;
  }

  // BLE is offered only from a minimum Windows build, read once from the registry.
  static int _osBuild=-1;
  public static bool BleSupported(){
    if(_osBuild<0){
      // A missing or unparsable value yields 0, so BLE then counts as unsupported.
      try{ _osBuild=int.Parse((string)Microsoft.Win32.Registry.GetValue(
        @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion","CurrentBuild","0")); }
      catch{ _osBuild=0; }
    }
    return _osBuild>=15063;    // Windows 10 1703
  }

  // first line of the reply that starts with "ELM", e.g. "ELM327 v2.2"; "ELM327" if none.
  internal static string ExtractVer(string r){
    // Throws on a null reply; callers pass a reply already checked or the note from Find.
    foreach(string ln in r.Split(new[]{ '\r','\n' })){
      string t=ln.Trim();
      if(t.ToUpper().StartsWith("ELM")) return t;
    }
    return "ELM327";
  }

  // OBDLink's STN family answers STI with its firmware and STDI with its model.
  internal bool DetectStn(){
    if(io==null) return false;
    // Non-STN chips answer "?" or nothing, which StnLine turns into null.
    string r=StnLine(Raw(io,"STI",600),"STI","STN");
    if(r==null) return false;
    IsStn=true; StnFw=r;
    string mdl=StnLine(Raw(io,"STDI",600),"STDI",null);
    StnModel=mdl;
    // Example: model "OBDLink MX+" with firmware "STN2255 v5.6" gives "OBDLink MX+ (STN2255
    // v5.6)".
    Version = mdl!=null ? mdl+" ("+StnFw+")" : StnFw;
    return true;
  }

  // first line of a response that is neither the echo, nor "?", nor (when given) other than startsWith
  static string StnLine(string r,string echo,string startsWith){
    if(r==null) return null;
    foreach(string ln in r.Split(new[]{ '\r','\n' })){
      string t=ln.Trim();
      if(t.Length==0 || t=="?" || string.Equals(t,echo,StringComparison.OrdinalIgnoreCase)) continue;
      if(startsWith!=null && t.ToUpper().StartsWith(startsWith)==false) continue;
      return t;
    }
    return null;
  }

  // STN chips and OBDLink models that can switch to the MS and SW CAN wires.
  static readonly string[] STN_MULTIBUS={ "STN1170","STN2120","STN2255","OBDLINK MX+","OBDLINK EX" };

  public bool SupportsBus(CanBus bus){
    // A link with its own bus switching decides alone, ignoring the STN model list.
    IBusSwitch sw=io as IBusSwitch; if(sw!=null) return sw.SupportsBus(bus);
    if(bus!=CanBus.Ms && bus!=CanBus.Sw) return true;  // only MS and SW need a multi-bus STN
    if(!IsStn) return false;
    // Model and firmware are searched together, so a match in either one counts.
    string m=((StnModel==null?"":StnModel)+" "+(StnFw==null?"":StnFw)).ToUpper();
    for(int i=0;i<STN_MULTIBUS.Length;i++) if(m.IndexOf(STN_MULTIBUS[i])>=0) return true;
    return false;
  }

  public CanBus Bus{ get{ return bus; } }

  // Switch the CAN bus: through the link itself when it can, otherwise with STP on an STN.
  public bool SelectBus(CanBus b, bool bits29){
    if(!SupportsBus(b)) return false;
    IBusSwitch sw=io as IBusSwitch;
    if(sw!=null){
      // Marked before the attempt so a half-done switch is still undone by ResetBus.
      busSwitched=true;
      if(!sw.SelectBus(b,bits29)) return false;
      // PID maps belong to the old bus and must be re-read; the protocol must be found again.
      bus=b; pidMaps.Clear(); protoUp=false; return true;
    }
    int prot;
    // STN protocol numbers: the 29-bit variant is always the 11-bit number plus one.
    if(b==CanBus.Ms) prot = bits29 ? 54 : 53;
    else if(b==CanBus.Sw) prot = bits29 ? 64 : 63;
    else if(b==CanBus.Hs250) prot = bits29 ? 36 : 35;
    else prot = bits29 ? 34 : 33;
    string r=Cmd("STP "+prot,1000);
    busSwitched=true;                            // even on failure, so ResetBus restores the default
    if(r==null || r.ToUpper().IndexOf("OK")<0) return false;
    // STPO opens the chosen protocol; STP alone only selects it.
    r=Cmd("STPO",2000);
    if(r==null || r.ToUpper().IndexOf("OK")<0) return false;
    bus=b; pidMaps.Clear(); protoUp=false;
    return true;
  }

  // back to automatic protocol search on the default bus
  public void ResetBus(){
    if(!busSwitched) return;
    IBusSwitch sw=io as IBusSwitch;
    if(sw!=null) sw.ResetBus();
    else{ Cmd("ATSP0",1000); Cmd("ATD0",400); }
    // Clears state even when the link's own reset fails, so the engine assumes the default bus.
    busSwitched=false; bus=CanBus.Hs500; pidMaps.Clear(); protoUp=false;
  }

  // Raw CAN listening marks the bus as switched so that leaving it resets the adapter.
  public void EnterRawCan(){ busSwitched=true; }
  /// <summary>
  /// Headers off, default timeout and no receive filter come before ResetBus, which only restores
  /// the protocol.
  /// </summary>
  public void LeaveRawCan(){ Cmd("ATH0",400); Cmd("ATST00",400); Cmd("ATCRA",400); ResetBus(); }

  void Init(){
    // Echo, linefeeds, spaces and headers off, so replies are bare hex that RespLines can parse.
    Cmd("ATE0",600);
    Cmd("ATL0",400);
    Cmd("ATS0",400);
    Cmd("ATH0",400);
    // Automatic protocol search, with adaptive timing.
    Cmd("ATSP0",400);
    Cmd("ATAT1",400);
  }

  public void Close(){ try{ if(io!=null) io.Close(); }catch{} io=null; }

  // One stream, several callers: whoever gets there first runs, the rest wait their turn
  // instead of interleaving bytes on the wire.
  readonly object cmdLock=new object();

  string Cmd(string s,int timeout){
    bool got=false; string ret;
    // The ref overload sets got only once the lock is held, so finally never exits a lock it
    // lacks.
    try{ Monitor.Enter(cmdLock,ref got); ret=CmdLocked(s,timeout); }
    finally{ if(got) Monitor.Exit(cmdLock); }
    return ret;
  }

  string CmdLocked(string s,int timeout){
    if(io==null) return null;
    if(rxPending){                               // take up the answer left over from the last command
      try{
        int a=Environment.TickCount,lost=0;
        // Draining ends at the prompt (62 is '>'), after 15 s, or after seven read timeouts in a
        // row.
        while(Environment.TickCount-a<15000 && lost<7){
          try{ int v0=io.ReadByte(); if(v0==62) break; lost=0; }
          catch(TimeoutException){ lost++; }
        }
      }catch{}
      rxPending=false;
    }
    try{
      // Discarding comes after the drain; doing it first would throw away the leftover prompt and
      // leave the next reply out of step.
      try{ io.DiscardInBuffer(); }catch{}
      io.Write(s+"\r");
      StringBuilder sb=new StringBuilder();
      int t=Environment.TickCount;
      bool got=false;
      int idle=0;
      while(Environment.TickCount-t<timeout){
        int v;
        try{ v=io.ReadByte(); }catch(TimeoutException){
          // Seven read timeouts in a row end the wait early even if timeout has not run out.
          if(++idle>=7) break;
          continue;
        }
        // A negative value is skipped without resetting the idle count.
        if(v<0) continue;
        idle=0;
        if(v=='>'){ got=true; break; }
        sb.Append((char)v);
      }
      // A prompt that never came is remembered so the next CmdLocked swallows it.
      rxPending=!got;
      // Partial text is returned even without a prompt; callers search it for known markers.
      return sb.ToString();
    }catch{ return null; }
  }

  // ATZ, then ATI when the reset reply names no ELM; the reply that names one, else null (the link
  // is then closed).
  internal static string Greet(IElmLink l){
    string h=Raw(l,"ATZ",1600);
    if(h==null || h.ToUpper().IndexOf("ELM")<0) h=Raw(l,"ATI",900);
    if(h!=null && h.ToUpper().IndexOf("ELM")>=0) return h;
    try{ l.Close(); }catch{}
    return null;
  }

  // Command straight on a link, without the lock: used while probing, before an engine owns it.
  internal static string Raw(IElmLink s,string cmd,int timeout){
    try{
      try{ s.DiscardInBuffer(); }catch{}
      s.Write(cmd+"\r");
      StringBuilder sb=new StringBuilder();
      int t=Environment.TickCount;
      while(Environment.TickCount-t<timeout){
        int v;
        // One read timeout ends the wait, unlike CmdLocked, which allows seven.
        try{ v=s.ReadByte(); }catch(TimeoutException){ break; }
        if(v<0) continue;
        if(v=='>') break;
        sb.Append((char)v);
      }
      return sb.ToString();
    }catch{ return null; }
  }

  // ---- ELM327 text-response decoder -------------------------------------------
  // Lines of a multi-frame CAN reply come as "0: ..", "1: ..": their bytes are joined into one
  // message, added last. Every other line is a message of its own.
  List<byte[]> RespLines(string raw){
    List<byte[]> lines=new List<byte[]>();
    if(raw==null) return lines;
    // "SEARCHING..." appears during automatic protocol search; without removing it its A, C and E
    // would be read as hex digits.
    raw=raw.ToUpper().Replace("SEARCHING"," ").Replace(">"," ");
    StringBuilder segments=new StringBuilder();
    foreach(string lnRaw in raw.Split(new[]{ '\r','\n' })){
      string ln=lnRaw;
      int colon=lnRaw.IndexOf(':');
      // A segment label is at most three characters before the colon, e.g. "0:" or "10:".
      bool isHeader=(colon>0 && colon<=3);
      if(isHeader){
        for(int i=0;i<colon;i++){
          char c=lnRaw[i];
          if(!((c>='0'&&c<='9')||(c>='A'&&c<='F')||c==' ')){ isHeader=false; break; }
        }
        if(isHeader) ln=lnRaw.Substring(colon+1);
      }
      StringBuilder sb=new StringBuilder();
      // Everything but hex digits is dropped, so text such as "NO DATA" still leaves its
      // hex-looking letters.
      foreach(char c in ln) if((c>='0'&&c<='9')||(c>='A'&&c<='F')) sb.Append(c);
      if(isHeader) segments.Append(sb);
      else {
        // A line with fewer than two hex digits adds no message.
        byte[] b=HexBytes(sb);
        if(b!=null) lines.Add(b);
      }
    }
    { byte[] s=HexBytes(segments); if(s!=null) lines.Add(s); }
    return lines;
  }
  static byte[] HexBytes(StringBuilder hex){
    int n=hex.Length;
    if(n<2) return null;
    // An odd trailing nibble is dropped: "41 0C 1" becomes 41 0C.
    if((n&1)==1) n--;
    byte[] b=new byte[n/2];
    for(int i=0;i<b.Length;i++) b[i]=Convert.ToByte(hex.ToString(i*2,2),16);
    return b;
  }

  // ---- Mode 01 / 02 -----------------------------------------------------------
  public bool ReadMode01(byte pid,out byte[] data){
    data=null;
    // short once the car has answered; long for the first protocol search, shorter after failures
    int to = protoUp ? 900 : (obdFail==0 ? 12000 : 4000);
    string r=Cmd("01"+pid.ToString("X2"),to);
    if(r==null) return false;
    string u=r.ToUpper();
    // These mean the protocol is lost, so the next request uses the long timeout again.
    if(u.Contains("UNABLE") || u.Contains("CAN ERROR") || u.Contains("BUS INIT")){ protoUp=false; return false; }
    if(u.Contains("NO DATA") || u.Contains("NODATA")) return false;
    foreach(byte[] b in RespLines(r)){
      // The scan starts anywhere in a line, so a leading CAN length byte does not hide the 41 pid
      // pair.
      for(int i=0;i+1<b.Length;i++){
        if(b[i]==0x41 && b[i+1]==pid){
          int n=b.Length-(i+2);
          // The 41 pid pair with no data after it counts as no answer.
          if(n<=0) return false;
          data=new byte[n];
          Array.Copy(b,i+2,data,0,n);
          protoUp=true;                          // this car/bus ANSWERS
          return true;
        }
      }
    }
    return false;
  }

  public bool ReadMode02(byte pid,out byte[] data){
    data=null;
    // The trailing "00" asks for freeze frame 0; the reply repeats it, hence data begins at i+3.
    string r=Cmd("02"+pid.ToString("X2")+"00",protoUp?1200:6000);
    if(r==null) return false;
    string u=r.ToUpper();
    if(u.Contains("NO DATA") || u.Contains("NODATA") || u.Contains("UNABLE") || u.Contains("CAN ERROR")) return false;
    foreach(byte[] b in RespLines(r)){
      for(int i=0;i+2<b.Length;i++){
        if(b[i]==0x42 && b[i+1]==pid){
          int d=i+3, n=b.Length-d;
          if(n<=0) return false;
          data=new byte[n];
          Array.Copy(b,d,data,0,n);
          protoUp=true;
          return true;
        }
      }
    }
    return false;
  }

  // support bitmap of the 32-pid block holding pid, read once per bus (0 if the car gave none)
  uint PidMask(byte pid){
    // Block base of the map PID: 0x0C gives (0x0B & 0xE0)=0x00, 0x21 gives 0x20, 0x40 gives 0x20.
    byte blk=(byte)((pid-1)&0xE0);
    uint m;
    if(!pidMaps.TryGetValue(blk,out m)){
      m=0;
      byte[] d;
      if(ReadMode01(blk,out d) && d!=null && d.Length>=4) m=(uint)d[0]<<24|(uint)d[1]<<16|(uint)d[2]<<8|d[3];
      // A failed read is cached too, as 0, so it is not retried until the bus changes or is reset.
      pidMaps[blk]=m;
    }
    return m;
  }
  static bool BitOf(uint mask,byte pid){
    // Bit 31 is the block's first PID: 0x01 gives shift 31, 0x0C shift 20, 0x20 shift 0.
    int sh=32-(pid-((pid-1)&0xE0));
    return sh>=0 && sh<32 && ((mask>>sh)&1u)!=0;
  }

  public bool PidSupported(byte pid){
    // PID 0x00 is the first map itself and is always allowed.
    if(pid==0) return true;
    uint m=PidMask(pid);
    return m!=0 && BitOf(m,pid);
  }

  // Unlike PidSupported, a block whose map could not be read lets the pid be tried.
  public bool PidMaybe(byte pid){
    if(pid==0) return true;
    uint m=PidMask(pid);
    return m==0 || BitOf(m,pid);
  }

  // After three failures in a row only every fifth call actually asks the car.
  public bool CarResponds(){
    // The skip counter rises only while throttled; every fifth throttled call reaches the car.
    if(obdFail>=3 && (++obdSkip)%5!=0) return false;
    byte[] d;
    bool ok=ReadMode01(0,out d) && d!=null && d.Length>=1;
    // Failures are capped at 99 so the counter cannot overflow.
    obdFail = ok ? 0 : (obdFail<99 ? obdFail+1 : 99);
    return ok;
  }

  public string RawCmd(string cmd,int timeout){ return Cmd(cmd,timeout); }

  // adapter's own reading of the supply at the OBD socket (ATRV); -1 if none
  public double Voltage(){
    string r=Cmd("ATRV",700);
    if(r==null) return -1;
    // A number followed by V, e.g. "12.6V"; failing that, the first decimal number.
    Match m=Regex.Match(r,@"(\d+\.?\d*)\s*[Vv]");
    if(!m.Success) m=Regex.Match(r,@"(\d+\.\d+)");
    double v;
    // Only 0 to 30 V exclusive is accepted; anything else reads as -1.
    if(m.Success && double.TryParse(m.Groups[1].Value,NumberStyles.Any,CultureInfo.InvariantCulture,out v) && v>0 && v<30) return v;
    return -1;
  }

  // control module voltage, Mode 01 pid 0x42, plausibility-checked
  public bool TryEcuVoltage(out double volt){
    volt=-1;
    byte[] d;
    if(!ReadMode01(0x42,out d) || d==null || d.Length<2) return false;
    // Example: bytes 0x30 0x39 give (48*256+57)/1000 = 12.345 V.
    double v=(256*d[0]+d[1])/1000.0;
    // Outside 4 to 20 V the reading is taken as wrong and rejected.
    if(v<4 || v>20) return false;
    volt=v;
    return true;
  }

  // ---- fault codes --------------------------------------------------------------
  // stored (03) or pending (07) codes, each once; null when no line carries the mode byte (no reply, NO DATA)
  public List<string> ReadDtcs(bool pending){
    List<string> list=new List<string>();
    byte ans=(byte)(pending ? 0x47 : 0x43);
    string r=Cmd(pending ? "07" : "03",protoUp?1300:9000);
    if(r==null) return null;
    bool got=false;
    foreach(byte[] b in RespLines(r)){
      int at=-1;
      // Only the first mode byte in a line marks where the codes start.
      for(int i=0;i<b.Length;i++) if(b[i]==ans){ at=i; break; }
      if(at<0) continue;
      got=true;
      int p=at+1;
      int n=b.Length-p;
      // An odd count after the mode byte means a leading count: 43 02 01 33 00 00 skips 02.
      if(n>=3 && (n&1)==1) p++;                  // CAN: count byte before the codes
      for(int i=p;i+1<b.Length;i+=2){
        byte b1=b[i], b2=b[i+1];
        // 00 00 pads a frame and is not a code.
        if(b1==0 && b2==0) continue;
        string code=DecodeDtc(b1,b2);
        if(!list.Contains(code)) list.Add(code);
      }
    }
    return got?list:null;
  }

  static string DecodeDtc(byte b1,byte b2){
    char[] sys={ 'P','C','B','U' };
    // Top two bits pick the letter, the next two the first digit: 01 33 gives P0133, C1 23 gives
    // U0123.
    return sys[(b1>>6)&3].ToString()+((b1>>4)&3).ToString()+(b1&15).ToString("X")+b2.ToString("X2");
  }

  public bool ClearDtcs(){
    string r=Cmd("04",protoUp?1500:9000);
    if(r==null) return false;
    string u=r.ToUpper();
    // Any "44" in the text is taken as the positive answer to mode 04.
    if(u.Contains("44")) return true;
    // With no marker, success is assumed unless an error word or "?" appears.
    return !u.Contains("ERROR") && !u.Contains("NO DATA") && !u.Contains("NODATA") && !u.Contains("UNABLE") && !u.Contains("?");
  }

  // ---- Mode 09 ----------------------------------------------------------------
  // VIN: letters and digits of the 49 02 answer, the last 17 of them; null if under 11
  public string ReadVin(){
    string r=Cmd("0902",protoUp?1500:6000);
    if(r==null) return null;
    StringBuilder raw=new StringBuilder();
    foreach(byte[] b in RespLines(r)){
      int at=-1;
      for(int i=0;i+1<b.Length;i++) if(b[i]==0x49 && b[i+1]==0x02){ at=i+2; break; }
      if(at<0) continue;
      // Only printable bytes are kept, which drops the count and padding bytes before the
      // characters.
      for(int i=at;i<b.Length;i++) if(b[i]>=32 && b[i]<127) raw.Append((char)b[i]);
    }
    StringBuilder vin=new StringBuilder();
    foreach(char c in raw.ToString()) if((c>='A'&&c<='Z')||(c>='a'&&c<='z')||(c>='0'&&c<='9')) vin.Append(char.ToUpper(c));
    string v=vin.ToString();
    if(v.Length<11) return null;
    // Leading filler that happens to be alphanumeric is cut by keeping only the last 17.
    return v.Length<=17 ? v : v.Substring(v.Length-17);
  }

  // data bytes of a Mode 09 answer after the item count; null if none
  List<byte> ReadMode09(byte pid){
    string r=Cmd("09"+pid.ToString("X2"),protoUp?1500:6000);
    if(r==null) return null;
    string u=r.ToUpper();
    if(u.Contains("NO DATA") || u.Contains("NODATA") || u.Contains("UNABLE") || u.Contains("CAN ERROR")) return null;
    List<byte> data=new List<byte>();
    foreach(byte[] b in RespLines(r)){
      int at=-1;
      // i+3 skips the mode, the PID and the item count byte.
      for(int i=0;i+1<b.Length;i++) if(b[i]==0x49 && b[i+1]==pid){ at=i+3; break; }
      if(at<0) continue;
      // Bytes of every matching line are joined in reply order.
      for(int i=at;i<b.Length;i++) data.Add(b[i]);
    }
    return data.Count>0 ? data : null;
  }

  public string ReadInfoText(byte pid){
    List<byte> d=ReadMode09(pid);
    if(d==null) return null;
    StringBuilder sb=new StringBuilder();
    // Non-printable bytes such as zero padding are dropped before trimming.
    foreach(byte c in d) if(c>=32 && c<127) sb.Append((char)c);
    string t=sb.ToString().Trim();
    return t.Length>0 ? t : null;
  }

  public string ReadInfoHex(byte pid){
    List<byte> d=ReadMode09(pid);
    if(d==null) return null;
    StringBuilder sb=new StringBuilder();
    foreach(byte c in d) sb.Append(c.ToString("X2"));
    return sb.Length>0 ? sb.ToString() : null;
  }

}
