using System;
using System.IO;
using System.Linq;
using Xunit;

namespace VeldeRelLab.Tests {
  public class SelfTest {
    // The job behind --self-test FOLDER: every check passes and tests.txt is written.
    [Fact] public void RunWritesPassingReport() { var folder=Path.Combine(Path.GetTempPath(),"velderel-"+Guid.NewGuid().ToString("N"));try{VeldeRel.Tests.Run(folder);var lines=File.ReadAllLines(Path.Combine(folder,"tests.txt"));Assert.Contains(lines,l=>l.StartsWith("PASS: "));Assert.DoesNotContain(lines,l=>l.StartsWith("FAIL"));}finally{Directory.Delete(folder,true);} }
  }
}
