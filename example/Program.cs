/*
 * Makes a channel directory named from the first eight hex digits of a fresh 32-digit token, under
 * the first argument or the temp folder. It writes an owner record holding that token, then drives
 * one lease over the channel and prints each step.
 */
using System;
using System.IO;
// Takes one channel through its life: owner record, lease, ownership, a receipt published and taken, finish.
string token=Guid.NewGuid().ToString("N"), channel=Path.Combine(Path.GetFullPath(args.Length>0 ? args[0] : Path.GetTempPath()),"priledex-"+token.Substring(0,8));
Directory.CreateDirectory(channel); File.WriteAllText(Path.Combine(channel,"owner.txt"),"ACS-PRILEDEX-OWNER-1|"+token+"|example|1|1");
Console.WriteLine("made channel "+channel);
using(PriledexLease lease=new PriledexLease(channel)){
  Console.WriteLine("leased");
  lease.Own(token); Console.WriteLine("owned with token "+token);
  lease.PublishReceipt("receipt.txt","done"); Console.WriteLine("published receipt.txt");
  Console.WriteLine("read back: "+lease.Read("receipt.txt"));
  Console.WriteLine("receipt available: "+lease.ReceiptAvailable(false));
  // Passing true takes the receipt, which the tests show removes the file, while the false call
  // above only checks for it.
  Console.WriteLine("receipt taken: "+lease.ReceiptAvailable(true));
  lease.Finish(); Console.WriteLine("finished, channel left behind: "+Directory.Exists(channel));
}
