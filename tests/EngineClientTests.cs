/*
 * Checks EngineClient's guards without a running engine: Start with an engine path that does not
 * exist, Send before any start, and the escaping done by QuoteArgument.
 */
using System;
using System.IO;
using OceanoDrop.Desktop;
using Xunit;

namespace OceanoDrop.Tests {
    public class EngineClientTests {
        /// <summary>
        /// A path under the temp folder that the tests expect to be absent, so Start can only fail
        /// on its argument checks or on the missing file.
        /// </summary>
        static readonly string Missing = Path.Combine(Path.GetTempPath(), "oceanodrop-sem-motor", "oceanodrop-cli.exe");

        [Fact]
        public void StartRefusesBlankAliasPortOutOfRangeAndMissingEngine() {
            using (EngineClient client = new EngineClient()) {
                // xUnit's Assert.Throws matches the exact type, so a blank alias must raise
                // ArgumentException itself and not ArgumentOutOfRangeException; since the path is
                // missing too, the alias check has to come before the file check.
                Assert.Throws<ArgumentException>(() => client.Start(Missing, " ", Path.GetTempPath(), null));
                // 0 and 65536 lie just outside the TCP port range of 1 to 65535.
                Assert.Throws<ArgumentOutOfRangeException>(() => client.Start(Missing, "Mesa", Path.GetTempPath(), 0));
                Assert.Throws<ArgumentOutOfRangeException>(() => client.Start(Missing, "Mesa", Path.GetTempPath(), 65536));
                // 53317 is in range, so the missing file is the only fault left, and its path must
                // come back in FileName.
                FileNotFoundException missing = Assert.Throws<FileNotFoundException>(() => client.Start(Missing, "Mesa", Path.GetTempPath(), 53317));
                Assert.Equal(Missing, missing.FileName);
            }
        }

        [Fact]
        public void SendWithoutEngineThrows() {
            using (EngineClient client = new EngineClient()) {
                // Send needs a started engine, and before Start it throws.
                Assert.Throws<InvalidOperationException>(() => client.Send(new { type = "refresh" }));
            }
        }

        [Fact]
        public void QuoteArgumentEscapesForTheWindowsCommandLine() {
            // Backslashes before a quote are doubled and one more escapes the quote.
            Assert.Equal("\"x\\\\\\\"\"", EngineClient.QuoteArgument("x\\\""));
            // Other backslashes stay literal; trailing ones are doubled to keep the closing quote.
            Assert.Equal("\"--destination=C:\\Dados\\Recebidos\\\\\"", EngineClient.QuoteArgument("--destination=C:\\Dados\\Recebidos\\"));
            Assert.Throws<ArgumentException>(() => EngineClient.QuoteArgument("a\0b"));
        }
    }
}
