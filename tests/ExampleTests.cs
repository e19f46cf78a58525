/*
 * Runs the example host in-process with its console redirected. Each of two bad inputs must return
 * 1 with a message naming the path. A file of 50 plain frames then 50 patch frames must return 0
 * after one session that raises an alarm of type 2.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace SmokeFireAnalyze.Tests
{
    public class ExampleTests
    {
        [Fact]
        public void ExampleRunsOneSessionOverAFileAndRefusesABadOne()
        {
            string path = Path.GetTempFileName();
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            byte[] plain = AnalyzeTests.Frame(false, false);
            byte[] patch = AnalyzeTests.Frame(true, false);
            try
            {
                // 28800 + 100 bytes is not a whole number of 160 x 120 frames.
                File.WriteAllBytes(path, plain.Concat(patch.Take(100)).ToArray());
                Assert.Equal(1, Example.Program.Main(new string[] { path, "160", "120" }));
                Assert.Equal(1, Example.Program.Main(new string[] { path + ".missing" }));

                File.WriteAllBytes(path, Enumerable.Repeat(plain, 50).Concat(Enumerable.Repeat(patch, 50)).SelectMany(f => f).ToArray());
                Assert.Equal(0, Example.Program.Main(new string[] { path, "160", "120" }));
            }
            finally
            {
                Console.SetOut(console);
                File.Delete(path);
            }
            string[] lines = output.ToString().Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(2, lines.Count(l => l.Contains(path)));
            Assert.StartsWith("begin ", lines[3]);
            Assert.Contains(lines, l => l.StartsWith("alarm ") && l.EndsWith(" type 2"));
            Assert.StartsWith("end ", lines.Last());
        }
    }
}
