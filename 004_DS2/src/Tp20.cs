using System;
using System.Collections.Generic;
using System.Text;

// VAG TP 2.0: канал к блоку по сырому CAN через ELM327 (ATCAF0, заголовки видны).
// Открытие: кадр C0 на 0x200 (адрес блока, id для ответов тестеру 0x300), блок отвечает D0
// с 0x200+адрес и называет оба id канала: байты 2-3 — на каком id он шлёт тестеру, 4-5 — на
// каком слушает (TxId). Затем параметры канала A0 → A1. Данные: кадр = байт операции
// (старшая тетрада: 0/2 — дальше ещё кадры, 1/3 — последний; 0/1 — ждёт подтверждения),
// младшая — номер кадра; первый кадр сообщения несёт длину (2 байта). Подтверждение — Bx,
// где x — номер следующего ожидаемого кадра. A3 — проверка канала, A8 — разрыв.
internal class Tp20 {
  Elm327 elm;
  int rxId;                     // id, на котором блок шлёт тестеру
  int txSeq, rxSeq;
  bool open;
  public int TxId { get; private set; }   // id, на котором тестер шлёт блоку

  const int SETUP_ID = 0x200;
  const int TESTER_RX = 0x300;

  public bool Open(Elm327 e, byte addr, out string err){
    err=null; elm=e;
    if(e==null || !e.Ready){ err="0x"+addr.ToString("X2")+": адаптер не подключён"; return false; }
    e.EnterRawCan();
    try{
      // TP 2.0 ходит по CAN 11 бит 500k: протокол задаём явно, без автопоиска по сырому кадру.
      e.RawCmd("ATSP6",400);
      e.RawCmd("ATCAF0",400);
      e.RawCmd("ATH1",400);
      e.RawCmd("ATSH"+SETUP_ID.ToString("X3"),400);
      int ans=SETUP_ID+addr;
      e.RawCmd("ATCRA"+ans.ToString("X3"),400);
      byte[] setup={ addr, 0xC0, 0x00, 0x10, (byte)(TESTER_RX&0xFF), (byte)(TESTER_RX>>8), 0x01 };
      byte[] d=null;
      foreach(byte[] f in Frames(e.RawCmd(Hex(setup),1000),ans)){
        if(f.Length>=6 && f[1]==0xD0){ d=f; break; }
        if(f.Length>=2 && f[1]>=0xD6 && f[1]<=0xD8){ err="0x"+addr.ToString("X2")+": блок отказал в канале ("+f[1].ToString("X2")+")"; Restore(); return false; }
      }
      if(d==null){ err="0x"+addr.ToString("X2")+": setup на 0x200 без ответа"; Restore(); return false; }
      rxId=d[2]|((d[3]&0x07)<<8);
      TxId=d[4]|((d[5]&0x07)<<8);
      e.RawCmd("ATSH"+TxId.ToString("X3"),400);
      e.RawCmd("ATCRA"+rxId.ToString("X3"),400);
      // Параметры канала: блок 15 кадров, T1 100 мс, T3 5 мс.
      bool par=false;
      foreach(byte[] f in Frames(e.RawCmd("A00F8AFF32FF",800),rxId)) if(f[0]==0xA1){ par=true; break; }
      if(!par){ err="0x"+addr.ToString("X2")+": канал 0x"+TxId.ToString("X3")+" без ответа на параметры A0"; Restore(); return false; }
      txSeq=0; rxSeq=0; open=true;
      return true;
    }catch(Exception ex){ err="0x"+addr.ToString("X2")+": "+ex.Message; Restore(); return false; }
  }

  // Запрос KWP в канале; ответ целиком (с 50/58/5A/54…), либо null.
  public byte[] Request(byte[] req,int ms){
    if(!open || req==null || req.Length==0) return null;
    int t0=Environment.TickCount;
    // Сообщение: длина (2 байта) + запрос; первый кадр — до 7 байт после байта операции.
    List<byte> msg=new List<byte>{ (byte)(req.Length>>8), (byte)req.Length };
    msg.AddRange(req);
    Queue<byte[]> rx=new Queue<byte[]>();
    for(int p=0;p<msg.Count;p+=7){
      bool last=p+7>=msg.Count;
      List<byte> fr=new List<byte>{ (byte)((last?0x10:0x20)|txSeq) };
      txSeq=(txSeq+1)&0x0F;
      for(int i=p;i<p+7 && i<msg.Count;i++) fr.Add(msg[i]);
      string r=elm.RawCmd(Hex(fr.ToArray()),last?Math.Max(300,ms):300);
      if(last) foreach(byte[] f in Frames(r,rxId)) rx.Enqueue(f);
    }
    List<byte> got=new List<byte>();
    while(true){
      if(rx.Count==0){
        // Ответ не уложился в окно — ждём его дальше, проверяя канал (A3).
        if(Environment.TickCount-t0>ms) return null;
        foreach(byte[] f in Frames(elm.RawCmd("A3",300),rxId)) rx.Enqueue(f);
        if(rx.Count==0) return null;
        continue;
      }
      byte[] d=rx.Dequeue();
      if(d.Length==0) continue;
      int op=d[0]>>4;
      if(d[0]==0xA8){ open=false; return null; }          // блок разорвал канал
      if(op>3) continue;                                   // подтверждения (B/9) и A1 на A3
      if((d[0]&0x0F)!=rxSeq && got.Count>0) return null;   // пропущен кадр
      rxSeq=((d[0]&0x0F)+1)&0x0F;
      for(int i=1;i<d.Length;i++) got.Add(d[i]);
      if(op==0 || op==1){
        // Блок ждёт подтверждения; следующий пакет кадров придёт в ответ на него.
        foreach(byte[] f in Frames(elm.RawCmd("B"+rxSeq.ToString("X"),op==1?200:Math.Max(300,ms)),rxId)) rx.Enqueue(f);
      }
      if(op==1 || op==3){
        if(got.Count<2) return null;
        int len=(got[0]<<8)|got[1];
        if(got.Count-2<len) return null;
        byte[] res=got.GetRange(2,len).ToArray();
        // 7F xx 78 — «ответ позже»: ждём настоящий ответ.
        if(res.Length>=3 && res[0]==0x7F && res[2]==0x78){ got.Clear(); continue; }
        return res;
      }
    }
  }

  public void Close(){
    if(elm==null) return;
    if(open){ try{ elm.RawCmd("A8",300); }catch{} open=false; }
    Restore();
  }

  // Обратно к OBD-II: автоформат CAN, функциональный заголовок 7DF, затем LeaveRawCan.
  void Restore(){
    try{ elm.RawCmd("ATCAF1",400); elm.RawCmd("ATSH7DF",400); elm.LeaveRawCan(); }catch{}
  }

  // Кадры с нужного id из ответа ELM с заголовками (ATH1): "300" + байты данных.
  static List<byte[]> Frames(string raw,int id){
    List<byte[]> l=new List<byte[]>();
    if(raw==null) return l;
    foreach(string ln in raw.ToUpper().Split(new[]{ '\r','\n' })){
      StringBuilder h=new StringBuilder();
      foreach(char c in ln) if((c>='0'&&c<='9')||(c>='A'&&c<='F')) h.Append(c);
      if(h.Length<5 || ln.Contains("NO DATA")) continue;
      int fid;
      try{ fid=Convert.ToInt32(h.ToString(0,3),16); }catch{ continue; }
      if(fid!=id) continue;
      int n=(h.Length-3)/2;
      byte[] d=new byte[n];
      for(int i=0;i<n;i++) d[i]=Convert.ToByte(h.ToString(3+i*2,2),16);
      l.Add(d);
    }
    return l;
  }

  static string Hex(byte[] b){
    StringBuilder sb=new StringBuilder();
    foreach(byte x in b) sb.Append(x.ToString("X2"));
    return sb.ToString();
  }
}
