/*
 * Runs small /bin/sh children with redirected stdout and checks how
 * PriledexHostedPipe.ReadDescriptor takes their first line. Deadlines of 0 or 30001 ms and a null
 * process give ArgumentException, and silence past the deadline gives TimeoutException. Bad output
 * gives IOException.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;
public class HostedPipeTests {
  static Process Child(string script){ return Process.Start(new ProcessStartInfo("/bin/sh", new[]{"-c",script}){ RedirectStandardOutput=true }); }
  /// <summary>
  /// Given "first\r\nrest\n", the CRLF is dropped from the result and "rest\n" is still unread, so
  /// the reader consumes nothing past the LF.
  /// </summary>
  [Fact] public void ReadsFirstLineAndLeavesTheRest(){ using(Process p=Child("printf 'first\\r\\nrest\\n'")){ Assert.Equal("first",PriledexHostedPipe.ReadDescriptor(p,5000)); Assert.Equal("rest\n",p.StandardOutput.ReadToEnd()); } }
  [Fact] public void RefusesBadDeadlineOrNoChild(){ using(Process p=Child("true")){ Assert.Throws<ArgumentException>(()=>PriledexHostedPipe.ReadDescriptor(p,0)); Assert.Throws<ArgumentException>(()=>PriledexHostedPipe.ReadDescriptor(p,30001)); }
    Assert.Throws<ArgumentException>(()=>PriledexHostedPipe.ReadDescriptor(null,1000)); }
  /// <summary>
  /// Kill(true) ends the sleeping shell and its descendants so no child outlives the test.
  /// </summary>
  [Fact] public void SilentChildTimesOut(){ using(Process p=Child("sleep 5")){ Assert.Throws<TimeoutException>(()=>PriledexHostedPipe.ReadDescriptor(p,200)); p.Kill(true); } }
  // A child that ends before a line, a byte outside printable ASCII, and 1024 bytes with no LF.
  [Theory, InlineData("printf 'abc'","ended"), InlineData("printf 'a\\001b\\n'","ASCII"), InlineData("printf '%01024d' 0; sleep 5","1024")]
  public void RefusesBadOutput(string script,string why){ using(Process p=Child(script)){ Assert.Contains(why,Assert.Throws<IOException>(()=>PriledexHostedPipe.ReadDescriptor(p,3000)).Message); p.Kill(true); } }
}
