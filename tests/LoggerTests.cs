/*
 * Checks that Logger writes timestamped lines to hourly files under DebugLog in the working
 * directory. Each test rebuilds the expected file name with LogFile and reads the file back. Every
 * test uses a fresh GUID as its text, and the first test also uses a fresh log name, so lines left
 * in the same hour's file cannot satisfy the checks.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace BKScope.Tests
{
    // Logger keeps backslash paths under the working directory; the expected names are built the
    // same way.
    public class LoggerTests
    {
        private readonly Logger logger = new Logger();
        private readonly string text = Guid.NewGuid().ToString();

        private static string LogFile(string suffix)
        {
            return Environment.CurrentDirectory + "\\DebugLog\\" + DateTime.Now.ToString("yyyyMMdd-HH") + suffix + ".log";
        }

        private static bool HasLine(string file, string text)
        {
            // A GUID string holds only hex digits and hyphens, which match themselves, so the text
            // is spliced into the pattern unescaped. The anchors demand a whole line made of a
            // two-digit-triplet stamp, one space and the text.
            return File.Exists(file) && Array.Exists(File.ReadAllLines(file), l => Regex.IsMatch(l, @"^\d\d:\d\d:\d\d " + text + "$"));
        }

        [Fact]
        public void WriteAppendsTimedLinesToTheNamedHourlyFile()
        {
            string name = Guid.NewGuid().ToString("N");
            logger.SetLogName(name);
            logger.Write(text + "-1");
            logger.Write(text + "-2");

            string[] lines = File.ReadAllLines(LogFile("-" + name));
            Assert.Equal(2, lines.Length);
            Assert.Matches(@"^\d\d:\d\d:\d\d " + text + "-1$", lines[0]);
            Assert.Matches(@"^\d\d:\d\d:\d\d " + text + "-2$", lines[1]);
        }

        [Fact]
        public void WriteWithPositivePortFeedsTheSharedAndThePortFile()
        {
            logger.Write(5, text);

            Assert.True(HasLine(LogFile(""), text));
            Assert.True(HasLine(LogFile("_5"), text));
        }

        [Fact]
        public void WriteWithPortZeroFeedsOnlyThePortFile()
        {
            logger.Write(0, text);

            Assert.False(HasLine(LogFile(""), text));
            Assert.True(HasLine(LogFile("_0"), text));
        }
    }
}
