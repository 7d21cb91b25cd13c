/*
 * Tests PriledexLease on real directories: each test makes a channel holding an owner record,
 * opens one or two leases on it, and checks which reads, writes, deletes and finishes succeed or
 * throw IOException. A second lease on the same channel shows whether one lease's pins block or
 * claim files for the other. Dispose deletes every channel the tests made.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;
public class LeaseTests : IDisposable {
  const string Token = "0123456789abcdef0123456789abcdef";
  [DllImport("libc")] static extern int link(string from, string to);
  /// <summary>
  /// Every directory Channel creates, so Dispose can remove it even after a failed assert; Dispose
  /// skips any that no longer exist, such as after Finish.
  /// </summary>
  List<string> made = new List<string>();
  // Makes a channel with an owner record and gives its path with '\' separators, walked as on Windows.
  string Channel(string parent=null, string owner="ACS-PRILEDEX-OWNER-1|"+Token+"|test|1|1"){
    string d=Path.Combine(parent==null ? Path.GetTempPath() : parent.Replace('\\','/'), "priledex-"+Guid.NewGuid().ToString("N"));
    // Only separators after the first character are turned: "/tmp/priledex-ab" comes back as
    // "/tmp\priledex-ab".
    Directory.CreateDirectory(d); made.Add(d); File.WriteAllText(Path.Combine(d,"owner.txt"),owner); return "/"+d.Substring(1).Replace('/','\\'); }
  /// <summary>
  /// Turns a channel path back to '/' form for direct file checks; with an empty name it gives the
  /// channel directory itself.
  /// </summary>
  static string At(string channel,string name){ return Path.Combine(channel.Replace('\\','/'),name); }
  public void Dispose(){ foreach(string d in made) if(Directory.Exists(d)) Directory.Delete(d,true); }

  [Fact] public void LeasesAndDisposes(){ string c=Channel(); using(PriledexLease l=new PriledexLease(c)) l.Own(Token);
    using(PriledexLease other=new PriledexLease(c)) other.Delete("owner.txt"); // Dispose let the owner record go
    Assert.Throws<IOException>(()=>new PriledexLease(c+"\\missing")); }
  /// <summary>
  /// For "/tmp\priledex-ab" the expected result is "Z:\tmp\priledex-ab".
  /// </summary>
  [Fact] public void CanonicalDirectoryIsTheDrivePath(){ string c=Channel(); Assert.Equal("Z:"+c.Replace('/','\\'),PriledexLease.CanonicalDirectory(c)); }
  [Fact] public void OwnPinsTheOwnerRecord(){ string c=Channel(); using(PriledexLease l=new PriledexLease(c)) using(PriledexLease other=new PriledexLease(c)){ l.Own(Token); Assert.Throws<IOException>(()=>other.Delete("owner.txt")); } }
  /// <summary>
  /// The child channel is made inside the parent, and both paths reach the leases in '/' form.
  /// </summary>
  [Fact] public void AllowNamespaceChangesUnsealsTheParent(){ string p=Channel().Replace('\\','/'), c=Channel(p).Replace('\\','/');
    using(PriledexLease parent=new PriledexLease(p)) using(PriledexLease child=new PriledexLease(c)){
      // The parent refuses until the child lease has called Own; afterwards the parent can create
      // a.txt.
      Assert.Throws<IOException>(()=>parent.AllowNamespaceChanges(child)); child.Own(Token); parent.AllowNamespaceChanges(child); parent.AtomicNew("a.txt","x"); }
    Assert.Equal("x",File.ReadAllText(At(p,"a.txt"))); }
  [Fact] public void ReadAndPinRead(){ string c=Channel(); File.WriteAllText(At(c,"in.txt"),"hello");
    using(PriledexLease l=new PriledexLease(c)) using(PriledexLease other=new PriledexLease(c)){
      // PinRead keeps in.txt held so the other lease cannot delete it until ReleaseFiles lets go.
      Assert.Equal("hello",l.Read("in.txt")); l.PinRead("in.txt"); Assert.Throws<IOException>(()=>other.Delete("in.txt")); l.ReleaseFiles(); other.Delete("in.txt"); }
    Assert.False(File.Exists(At(c,"in.txt"))); }
  [Fact] public void PinInputIsNotClaimedWhileOnlyThisLeaseHoldsIt(){ string c=Channel(); File.WriteAllText(At(c,"in.txt"),"x");
    // Before any pin InputClaimed reports true; once only this lease pins in.txt it reports false.
    using(PriledexLease l=new PriledexLease(c)){ Assert.True(l.InputClaimed()); l.PinInput("in.txt"); Assert.False(l.InputClaimed()); } }
  [Fact] public void DeleteAndDeleteIfText(){ string c=Channel(); File.WriteAllText(At(c,"a.txt"),"a"); File.WriteAllText(At(c,"b.txt"),"done\r\n"); File.WriteAllText(At(c,"c.txt"),"other");
    // b.txt holds "done\r\n" yet matches "done", so a trailing CRLF is accepted; c.txt does not
    // match, so the call returns false and keeps it.
    using(PriledexLease l=new PriledexLease(c)){ l.Delete("a.txt"); Assert.True(l.DeleteIfText("b.txt","done")); Assert.False(l.DeleteIfText("c.txt","done")); }
    Assert.False(File.Exists(At(c,"a.txt"))); Assert.False(File.Exists(At(c,"b.txt"))); Assert.Equal("other",File.ReadAllText(At(c,"c.txt"))); }
  [Fact] public void WriteNewAndAtomicNew(){ string c=Channel();
    using(PriledexLease l=new PriledexLease(c)){ l.Own(Token); l.WriteNew("w.txt","one"); l.AtomicNew("a.txt","two"); }
    Assert.Equal("one",File.ReadAllText(At(c,"w.txt"))); Assert.Equal("two",File.ReadAllText(At(c,"a.txt"))); Assert.False(File.Exists(At(c,"a.txt.tmp"))); }
  [Fact] public void PublishReceiptAndTakeIt(){ string c=Channel();
    // The false call only checks; the true call takes the receipt, which is why r.txt is gone
    // afterwards.
    using(PriledexLease l=new PriledexLease(c)){ l.Own(Token); l.PublishReceipt("r.txt","done"); Assert.True(l.ReceiptAvailable(false)); Assert.Equal("done",File.ReadAllText(At(c,"r.txt")));
      Assert.True(l.ReceiptAvailable(true)); }
    Assert.False(File.Exists(At(c,"r.txt"))); }
  [Fact] public void FinishRemovesTheChannel(){ string c=Channel(); using(PriledexLease l=new PriledexLease(c)){ l.Own(Token); l.PrepareFinish(); l.Finish(); } Assert.False(Directory.Exists(At(c,""))); }

  [Fact] public void OwnRefusesWrongTokenOrBadRecord(){
    using(PriledexLease l=new PriledexLease(Channel())) Assert.Throws<IOException>(()=>l.Own("ffffffffffffffffffffffffffffffff"));
    // The fourth field here is 0 rather than 1, and Own refuses the record.
    using(PriledexLease l=new PriledexLease(Channel(owner:"ACS-PRILEDEX-OWNER-1|"+Token+"|test|0|1"))) Assert.Throws<IOException>(()=>l.Own(Token));
    using(PriledexLease l=new PriledexLease(Channel(owner:"ACS-PRILEDEX-OWNER-1|"+Token+"|test|1|1"+new string(' ',300)))) Assert.Throws<IOException>(()=>l.Own(Token)); }
  [Fact] public void LinkedLeavesAreRefused(){ string c=Channel(); File.WriteAllText(At(c,"f.txt"),"x"); link(At(c,"f.txt"),At(c,"hard.txt")); File.CreateSymbolicLink(At(c,"sym.txt"),At(c,"f.txt"));
    // dir is a symbolic link back to the channel, so opening a lease through it must fail.
    Directory.CreateSymbolicLink(At(c,"dir"),At(c,""));
    using(PriledexLease l=new PriledexLease(c)){ Assert.Throws<IOException>(()=>l.Read("hard.txt")); Assert.Throws<IOException>(()=>l.Read("sym.txt")); }
    Assert.Throws<IOException>(()=>new PriledexLease(c+"\\dir")); }
  [Fact] public void NewFilesNeverReplaceAName(){ string c=Channel(); File.WriteAllText(At(c,"a.txt"),"old");
    // Neither writer replaces an existing name; the old text stays and no .tmp file is left.
    using(PriledexLease l=new PriledexLease(c)){ l.Own(Token); Assert.Throws<IOException>(()=>l.WriteNew("a.txt","new")); Assert.Throws<IOException>(()=>l.AtomicNew("a.txt","new")); }
    Assert.Equal("old",File.ReadAllText(At(c,"a.txt"))); Assert.False(File.Exists(At(c,"a.txt.tmp"))); }
  [Fact] public void AtomicNewIsRefusedWhileSealed(){ string c=Channel();
    // A lease that has not owned the channel cannot create a.txt this way, and the failure names
    // Win32 error 32.
    using(PriledexLease l=new PriledexLease(c)) Assert.Contains("Win32 32",Assert.Throws<IOException>(()=>l.AtomicNew("a.txt","x")).Message);
    Assert.False(File.Exists(At(c,"a.txt"))); Assert.False(File.Exists(At(c,"a.txt.tmp"))); }
  [Fact] public void FilesHeldByAnotherLeaseAreClaimed(){ string c=Channel(); File.WriteAllText(At(c,"in.txt"),"x");
    using(PriledexLease l=new PriledexLease(c)){ l.Own(Token); l.PinInput("in.txt"); l.PublishReceipt("r.txt","done");
      using PriledexLease other=new PriledexLease(c); other.PinRead("in.txt"); other.PinRead("r.txt");
      // While the other lease pins both files, the input counts as claimed and the receipt cannot
      // be taken; after ReleaseFiles both results turn around.
      Assert.True(l.InputClaimed()); Assert.False(l.ReceiptAvailable(true)); other.ReleaseFiles(); Assert.False(l.InputClaimed()); Assert.True(l.ReceiptAvailable(true)); } }
  [Fact] public void EditedOwnerRecordStopsTheFinish(){ string c=Channel();
    // Changing the record's last field after Own makes Finish throw, and the record is left in
    // place.
    using(PriledexLease l=new PriledexLease(c)){ l.Own(Token); File.WriteAllText(At(c,"owner.txt"),"ACS-PRILEDEX-OWNER-1|"+Token+"|test|1|2"); Assert.Throws<IOException>(()=>l.Finish()); }
    Assert.True(File.Exists(At(c,"owner.txt"))); }
  [Fact] public void FinishIsRefusedWhileAFileRemains(){ string c=Channel(); File.WriteAllText(At(c,"left.txt"),"x");
    // A file left in the channel stops Finish with a message naming Win32 error 145, and the
    // directory stays.
    using(PriledexLease l=new PriledexLease(c)){ l.Own(Token); Assert.Contains("Win32 145",Assert.Throws<IOException>(()=>l.Finish()).Message); }
    Assert.True(Directory.Exists(At(c,""))); }
}
