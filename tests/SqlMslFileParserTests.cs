/*
 * Checks that parsing a temporary file with one line outside the msl format throws a plain
 * Exception reporting the failed match. The file is deleted before the message is checked.
 */
using System;
using System.IO;
using Xunit;

namespace ZalteTra.Tests
{
    public class SqlMslFileParserTests
    {
        [Fact]
        public void ParseRejectsALineOutsideTheMslFormat()
        {
            string msl = Path.GetTempFileName();
            File.WriteAllText(msl, "this is no msl line\n");
            var parser = new MslFileParser(msl);
            var e = Assert.Throws<Exception>(() => parser.Parse());
            File.Delete(msl);
            Assert.Contains("Failed to match string from msl file", e.Message);
        }
    }
}
