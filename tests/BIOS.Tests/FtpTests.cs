/*
 * Tests the Bios FTP calls against one FtpServer shared by all tests of the class through
 * IClassFixture. The constructor, run before each test, points BriveriaFtp at the server and
 * writes four files into its P5Q folder. The tests expect the newest version of a tag to be picked
 * by version, an empty string or false for a missing folder, size 0 for a missing file, and a
 * download result of 100 or 0 percent.
 */
using System;
using System.IO;
using Xunit;

namespace BIOS.Tests
{
    public class FtpTests : IClassFixture<FtpServer>, IDisposable
    {
        private readonly FtpServer server;
        private readonly Bios bios = new Bios();
        private readonly string local = Directory.CreateTempSubdirectory("download").FullName;

        public FtpTests(FtpServer server)
        {
            this.server = server;
            // The same host:port/ form as the example's usage line, ending in a slash.
            bios.BriveriaFtp = "127.0.0.1:" + server.Port + "/";

            // three versions of one tag, sizes apart, and a higher version of another tag
            string folder = Directory.CreateDirectory(Path.Combine(server.Root, "P5Q")).FullName;
            // Seed 1 gives the same file contents each time the constructor rewrites them.
            Random random = new Random(1);
            // P5Q0701 is written after P5Q0801, so writing order can't pick the newest, and
            // P5K1001 has a higher version but another tag, so it must be ignored.
            foreach ((string name, int size) in new[] { ("P5Q0605.zip", 4000), ("P5Q0801.zip", 5000), ("P5Q0701.zip", 4500), ("P5K1001.zip", 3000) })
            {
                byte[] data = new byte[size];
                random.NextBytes(data);
                File.WriteAllBytes(Path.Combine(folder, name), data);
            }
        }

        public void Dispose()
        {
            Directory.Delete(local, true);
        }

        [Fact]
        public void ftpExistAnswersOnlyForAServer()
        {
            Assert.True(bios.ftpExist(bios.BriveriaFtp));
            // A port freed just now has no server, so this must give false.
            Assert.False(bios.ftpExist("127.0.0.1:" + FtpServer.freePort() + "/"));
        }

        [Fact]
        public void latestBiosVerPicksHighestOfTag()
        {
            Assert.Equal("0801", bios.latestBiosVer("P5Q/", "P5Q"));
            Assert.Equal("", bios.latestBiosVer("missing/", "P5Q"));
        }

        [Fact]
        public void latestBiosInfoGivesVersionAndSize()
        {
            string version = "";
            UInt32 size = 0;

            Assert.True(bios.latestBiosInfo("P5Q/", "P5Q", ref version, ref size));
            Assert.Equal(("0801", 5000u), (version, size));
            Assert.False(bios.latestBiosInfo("missing/", "P5Q", ref version, ref size));
        }

        [Fact]
        public void getBiosSizeGivesZeroForMissingFile()
        {
            Assert.Equal(4500u, bios.getBiosSize("P5Q/", "P5Q", "0701"));
            Assert.Equal(0u, bios.getBiosSize("P5Q/", "P5Q", "0999"));
        }

        [Fact]
        public void downloadBiosWritesTheZipInsideTheFolder()
        {
            Assert.Equal("P5Q0801.zip", bios.getFileName("P5Q", "0801"));
            Assert.Equal(100, bios.downloadBios(local, "P5Q/", "P5Q", "0801"));
            // The downloaded zip must match the served one byte for byte.
            Assert.Equal(File.ReadAllBytes(Path.Combine(server.Root, "P5Q", "P5Q0801.zip")), File.ReadAllBytes(Path.Combine(local, "P5Q0801.zip")));
            // A version with no file on the server gives 0 percent.
            Assert.Equal(0, bios.downloadBios(local, "P5Q/", "P5Q", "0999"));
        }
    }
}
