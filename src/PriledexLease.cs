using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
public sealed class PriledexLease : IDisposable {
  [StructLayout(LayoutKind.Sequential)] struct Info { public uint Attr; public System.Runtime.InteropServices.ComTypes.FILETIME C,A,W; public uint Vol,SizeHigh,SizeLow,Links,IndexHigh,IndexLow; }
  [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)] static extern SafeFileHandle CreateFile(string p, uint a, uint s, IntPtr sec, uint creation, uint flags, IntPtr t);
  [DllImport("kernel32.dll", SetLastError=true)] static extern bool GetFileInformationByHandle(SafeFileHandle h, out Info i);
  [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)] static extern uint GetFinalPathNameByHandle(SafeFileHandle h, StringBuilder p, uint size, uint flags);
  [DllImport("kernel32.dll", SetLastError=true)] static extern bool SetFileInformationByHandle(SafeFileHandle h, int cls, IntPtr b, uint n);
  SafeFileHandle owner, finalOwner, receipt, input;
  List<SafeFileHandle> dirs = new List<SafeFileHandle>(), files = new List<SafeFileHandle>();
  List<string> dirPaths = new List<string>();
  string channel, receiptName, inputName;
  string ownerText;
  Info channelInfo, ownerInfo, receiptInfo, inputInfo;
  static void Error(string s){ throw new IOException(s + " (Win32 " + Marshal.GetLastWin32Error() + ")"); }
  static Info Identity(SafeFileHandle h){ Info i; if(!GetFileInformationByHandle(h,out i)) Error("Cannot establish filesystem identity"); return i; }
  static SafeFileHandle Open(string p, uint access, uint share, uint mode, bool directory){
    // 0x00200000 opens a reparse point itself rather than its target; 0x02000000 is needed to open
    // a directory handle at all.
    SafeFileHandle h = CreateFile(p, access, share, IntPtr.Zero, mode, 0x00200000u | (directory?0x02000000u:0u), IntPtr.Zero);
    if(h.IsInvalid){ h.Dispose(); Error("Cannot obtain exclusive identity lease"); }
    Info i; if(!GetFileInformationByHandle(h,out i)){ h.Dispose(); Error("Cannot inspect handle"); }
    // Rejects reparse points (0x400), a type that differs from the one asked for (0x10 is
    // directory), and files with more than one hard link.
    if((i.Attr & 0x00000400u)!=0 || ((i.Attr&0x10u)!=0)!=directory || (!directory && i.Links!=1)){ h.Dispose(); throw new IOException("Link or unexpected file type refused"); }
    return h;
  }
  /// <summary>
  /// A partial walk disposes every handle opened so far before rethrowing.
  /// </summary>
  public PriledexLease(string path){ try{
    string root = Path.GetPathRoot(path); dirs.Add(Open(root, 0x80000000u, 1u, 3u, true)); dirPaths.Add(root);
    string rest = path.Substring(root.Length);
    foreach(string part in rest.Split('\\')) if(part.Length>0){ root=Path.Combine(root,part); dirs.Add(Open(root, 0x80000000u, 1u, 3u, true)); dirPaths.Add(root); }
    channel=path; channelInfo=Identity(dirs[dirs.Count-1]);
    // Each ancestor is reopened with wider sharing only after the new handle proves to be the same
    // volume and index as the one opened during the walk.
    for(int i=0;i<dirs.Count-1;i++){ SafeFileHandle h=Open(dirPaths[i],0x80000000u,3u,3u,true); if(!Same(Identity(h),Identity(dirs[i]))){ h.Dispose(); throw new IOException("Ancestor identity changed"); } dirs[i].Dispose(); dirs[i]=h; }
  } catch { Dispose(); throw; } }
  /// <summary>
  /// The \\?\ prefix is stripped. Only drive-letter paths are accepted, returned without a trailing
  /// backslash.
  /// </summary>
  public static string CanonicalDirectory(string path){ using(PriledexLease l=new PriledexLease(path)){ StringBuilder b=new StringBuilder(32768); uint n=GetFinalPathNameByHandle(l.dirs[l.dirs.Count-1],b,(uint)b.Capacity,0); if(n==0||n>=b.Capacity) Error("Cannot resolve directory identity"); string s=b.ToString(); if(s.StartsWith("\\\\?\\")) s=s.Substring(4); if(s.Length<3 || s[1]!=':') throw new IOException("Non-drive physical root refused"); return s.TrimEnd('\\'); } }
  public void Own(string token){
    owner=Open(Path.Combine(channel,"owner.txt"),0x80000000u,1u,3u,false); ownerInfo=Identity(owner);
    // The owner record must be at most 256 bytes before it is read.
    if(ownerInfo.SizeHigh!=0 || ownerInfo.SizeLow>256){ owner.Dispose(); owner=null; throw new IOException("Owner record exceeds bound"); }
    string s=ReadHandle(owner); string[] a=s.TrimEnd('\r','\n').Split('|');
    // The whole text must match the format, with an optional trailing CRLF. The second field must
    // equal the token exactly.
    if(!Regex.IsMatch(s,@"\AACS-PRILEDEX-OWNER-1\|[0-9a-f]{32}\|[A-Za-z0-9]{1,16}\|[1-9][0-9]{0,9}\|[1-9][0-9]{0,18}(\r\n)?\z") || a.Length!=5 || a[1]!=token){ owner.Dispose(); owner=null; throw new IOException("Ownership record or token mismatch"); }
    ownerText=s; UnsealNamespace();
  }
  void UnsealNamespace(){ SafeFileHandle h=Open(channel,0x80000000u,3u,3u,true); if(!Same(Identity(h),channelInfo)){ h.Dispose(); throw new IOException("Directory identity changed"); } dirs[dirs.Count-1].Dispose(); dirs[dirs.Count-1]=h; }
  public void AllowNamespaceChanges(PriledexLease child){ if(child==null || child.owner==null || !string.Equals(Path.GetDirectoryName(child.channel),channel,StringComparison.OrdinalIgnoreCase)) throw new IOException("No pinned owned child"); UnsealNamespace(); }
  /// <summary>
  /// This non-owning wrapper lets the stream be disposed without closing the lease handle.
  /// </summary>
  static string ReadHandle(SafeFileHandle h){ using(SafeFileHandle copy=new SafeFileHandle(h.DangerousGetHandle(),false)) using(FileStream s=new FileStream(copy,FileAccess.Read)) using(StreamReader r=new StreamReader(s,Encoding.ASCII)) return r.ReadToEnd(); }
  public string Read(string name){ using(SafeFileHandle h=Open(Path.Combine(channel,name),0x80000000u,1u,3u,false)) return ReadHandle(h); }
  public void PinRead(string name){ files.Add(Open(Path.Combine(channel,name),0x80000000u,1u,3u,false)); }
  public void PinInput(string name){ input=Open(Path.Combine(channel,name),0x80000000u,5u,3u,false); inputInfo=Identity(input); inputName=name; }
  public bool InputClaimed(){ return input==null || !LeafAvailable(inputName,inputInfo,false); }
  /// <summary>
  /// Class 4 with value 1 marks the file for deletion; it is removed when its last handle closes.
  /// </summary>
  static void DeleteHandle(SafeFileHandle h){ IntPtr p=Marshal.AllocHGlobal(4); try{Marshal.WriteInt32(p,1);if(!SetFileInformationByHandle(h,4,p,4))Error("Handle deletion refused");}finally{Marshal.FreeHGlobal(p);} }
  public void Delete(string name){ using(SafeFileHandle h=Open(Path.Combine(channel,name),0x00010000u,3u,3u,false)) DeleteHandle(h); }
  /// <summary>
  /// Nothing is deleted unless the content matches, with trailing line breaks ignored.
  /// </summary>
  public bool DeleteIfText(string name,string expected){ using(SafeFileHandle h=Open(Path.Combine(channel,name),0x80000000u|0x00010000u,1u,3u,false)){ if(ReadHandle(h).TrimEnd('\r','\n')!=expected) return false; DeleteHandle(h); return true; } }
  /// <summary>
  /// Creation mode 1 fails if the name exists; share 0 keeps other openers out while writing.
  /// </summary>
  public void WriteNew(string name,string text){ using(SafeFileHandle h=Open(Path.Combine(channel,name),0x40000000u,0u,1u,false)) using(SafeFileHandle copy=new SafeFileHandle(h.DangerousGetHandle(),false)) using(FileStream s=new FileStream(copy,FileAccess.Write)){ var b=Encoding.ASCII.GetBytes(text); s.Write(b,0,b.Length); s.Flush(true);} }
  public void AtomicNew(string name,string text){ WriteAtomic(name,text); }
  Info WriteAtomic(string name,string text){
    string temp=name+".tmp";
    using(SafeFileHandle h=Open(Path.Combine(channel,temp),0x40000000u|0x00010000u,1u,1u,false))
    try{
      using(SafeFileHandle copy=new SafeFileHandle(h.DangerousGetHandle(),false)) using(FileStream s=new FileStream(copy,FileAccess.Write)){ var b=Encoding.ASCII.GetBytes(text); s.Write(b,0,b.Length); s.Flush(true); }
      byte[] bytes=Encoding.Unicode.GetBytes(Path.Combine(channel,name));
      // FILE_RENAME_INFO layout: the flag at offset 0 stays zero, so an existing target is never
      // replaced. The root handle sits at rootOffset, the name length at lengthOffset and the name at
      // nameOffset: on 64-bit 8, 16 and 20. For a 10-character path, size = 20 + 20 + 2 = 42, with
      // the last two zero bytes as terminator.
      int rootOffset=IntPtr.Size; int lengthOffset=rootOffset+IntPtr.Size; int nameOffset=lengthOffset+4; int size=nameOffset+bytes.Length+2;
      IntPtr p=Marshal.AllocHGlobal(size);
      try{
        for(int i=0;i<size;i++) Marshal.WriteByte(p,i,0);
        Marshal.WriteIntPtr(p,rootOffset,IntPtr.Zero); Marshal.WriteInt32(p,lengthOffset,bytes.Length); Marshal.Copy(bytes,0,IntPtr.Add(p,nameOffset),bytes.Length);
        // Class 3 renames the open temp file in place. Errors 32 and 33 (sharing or lock
        // conflicts) are retried up to 200 times at 25 ms, about 5 s; any other error fails at
        // once.
        for(int i=0;;i++){ if(SetFileInformationByHandle(h,3,p,(uint)size)) break; int err=Marshal.GetLastWin32Error(); if((err==32 || err==33) && i<199){ Thread.Sleep(25); continue; } throw new IOException("Atomic new-file rename refused (Win32 "+err+")"); }
      } finally { Marshal.FreeHGlobal(p); }
      return Identity(h);
    } catch { try{DeleteHandle(h);}catch{} throw; } }
  public void PublishReceipt(string name,string text){ receiptInfo=WriteAtomic(name,text); receiptName=name; receipt=Open(Path.Combine(channel,name),0x80000000u,5u,3u,false); if(!Same(Identity(receipt),receiptInfo)) throw new IOException("Receipt identity changed"); }
  public bool ReceiptAvailable(bool delete){ bool available=LeafAvailable(receiptName,receiptInfo,delete); if(available && delete){ receipt.Dispose(); receipt=null; } return available; }
  /// <summary>
  /// The identity is checked first with attribute-only access, then again under a delete-access
  /// handle. Sharing violation 32 on that second open means another opener conflicts, and is
  /// reported as not available rather than as an error.
  /// </summary>
  bool LeafAvailable(string name,Info expected,bool delete){ using(SafeFileHandle p=Open(Path.Combine(channel,name),0x00000080u,5u,3u,false)) if(!Same(Identity(p),expected)) throw new IOException("Lease file identity changed");
    SafeFileHandle h=CreateFile(Path.Combine(channel,name),0x00010000u,5u,IntPtr.Zero,3u,0x00200000u,IntPtr.Zero);
    if(h.IsInvalid){ int e=Marshal.GetLastWin32Error(); h.Dispose(); if(e==32) return false; Error("Receipt lease probe refused"); }
    // A directory, a reparse point or an extra link here also counts as a changed identity.
    using(h){ Info i=Identity(h); if((i.Attr&0x410u)!=0u || i.Links!=1u || !Same(i,expected)) throw new IOException("Lease file identity changed"); if(delete) DeleteHandle(h); } return true; }
  /// <summary>
  /// Identity is volume serial plus file index; timestamps and size are ignored.
  /// </summary>
  static bool Same(Info a,Info b){ return a.Vol==b.Vol&&a.IndexHigh==b.IndexHigh&&a.IndexLow==b.IndexLow; }
  public void PrepareFinish(){ if(finalOwner!=null) return; if(ownerText==null) throw new IOException("No owner lease");
    SafeFileHandle d=Open(channel,0x80000000u,1u,3u,true); if(!Same(Identity(d),channelInfo)){ d.Dispose(); throw new IOException("Channel identity changed"); } dirs[dirs.Count-1].Dispose(); dirs[dirs.Count-1]=d;
    if(owner!=null){owner.Dispose();owner=null;}
    // The owner file is reopened with delete access. Both its identity and its exact text must
    // match what Own read, so a replaced or edited record stops the finish.
    try{ finalOwner=Open(Path.Combine(channel,"owner.txt"),0x80010000u,1u,3u,false); if(!Same(Identity(finalOwner),ownerInfo) || ReadHandle(finalOwner)!=ownerText) throw new IOException("Owner identity/content changed"); UnsealNamespace(); }catch{ if(finalOwner!=null){finalOwner.Dispose();finalOwner=null;} throw; }
  }
  /// <summary>
  /// The owner file goes first so the directory is empty. The lease's own channel handle is closed
  /// before the directory is reopened for deletion.
  /// </summary>
  public void Finish(){ PrepareFinish(); DeleteHandle(finalOwner); finalOwner.Dispose(); finalOwner=null; dirs[dirs.Count-1].Dispose(); dirs.RemoveAt(dirs.Count-1);
    using(SafeFileHandle h=Open(channel,0x00010000u,1u,3u,true)){ if(!Same(Identity(h),channelInfo)) throw new IOException("Channel identity changed"); DeleteHandle(h); }
  }
  public void ReleaseFiles(){ foreach(SafeFileHandle h in files) h.Dispose(); files.Clear(); }
  public void Dispose(){ ReleaseFiles(); if(input!=null){input.Dispose();input=null;} if(receipt!=null){receipt.Dispose();receipt=null;} if(finalOwner!=null){finalOwner.Dispose();finalOwner=null;} if(owner!=null){owner.Dispose();owner=null;} for(int i=dirs.Count-1;i>=0;i--)dirs[i].Dispose(); dirs.Clear(); }
}
public static class PriledexHostedPipe {
  public static string ReadDescriptor(Process child, int timeoutMs){
    if(child==null || timeoutMs<1 || timeoutMs>30000) throw new ArgumentException("Invalid child descriptor deadline");
    Stream s=child.StandardOutput.BaseStream; Stopwatch clock=Stopwatch.StartNew(); StringBuilder b=new StringBuilder(); byte[] one=new byte[1];
    // One deadline covers every byte read, not each read. Reading stops after 1024 bytes.
    for(int n=0;n<1024;n++){ int remaining=timeoutMs-(int)clock.ElapsedMilliseconds; if(remaining<=0) throw new TimeoutException("Hosted child descriptor timed out"); Task<int> read=s.ReadAsync(one,0,1); if(!read.Wait(remaining)) throw new TimeoutException("Hosted child descriptor timed out"); if(read.Result==0) throw new IOException("Hosted child ended before its descriptor");
      // The line ends at LF and a trailing CR is dropped. Only printable ASCII 32 to 126 is kept.
      if(one[0]=='\n') return b.ToString().TrimEnd('\r'); if(one[0]!='\r' && (one[0]<32 || one[0]>126)) throw new IOException("Hosted descriptor is not ASCII JSON"); b.Append((char)one[0]); }
    throw new IOException("Hosted child descriptor exceeds 1024 bytes");
  }
}
