/*
 * Tests that Bios reads model, version, date and system flag from a capsule file, either directly
 * or from a zip holding it. Each test gets a fresh temp folder and a capsule built from the test
 * DLL asex.dll: 3000 zero bytes, then the DLL with $ASEXFIRM$ written at its offset 0x50. Reading
 * needs a copy of the same DLL named AsIO.dll in the extract folder; without it both readers are
 * expected to return false.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace BIOS.Tests
{
    public class CapsuleTests : IDisposable
    {
        /// <summary>
        /// Ends with a separator because file paths below are made by plain string concatenation.
        /// </summary>
        private readonly string extractPath = Directory.CreateTempSubdirectory("capsule").FullName + Path.DirectorySeparatorChar;
        private readonly string dll = Path.Combine(AppContext.BaseDirectory, "asex.dll");
        private readonly string capFile;
        private readonly Bios bios = new Bios();
        private string model = "", version = "", date = "", systemflag = "";

        // a capsule image: other bytes, then the test DLL with $ASEXFIRM$ at its offset 0x50
        public CapsuleTests()
        {
            byte[] image = File.ReadAllBytes(dll);
            Encoding.ASCII.GetBytes("$ASEXFIRM$").CopyTo(image, 0x50);
            capFile = extractPath + "P5Q.CAP";
            // The DLL starts at byte 3000 of the capsule, so its marker sits at 3000 + 0x50 =
            // 3080.
            File.WriteAllBytes(capFile, new byte[3000].Concat(image).ToArray());
        }

        public void Dispose()
        {
            // xUnit builds a new instance for each test, so each test deletes its own folder with
            // all it wrote.
            Directory.Delete(extractPath, true);
        }

        private void assertInfo()
        {
            // The system flag is compared as the string "1".
            Assert.Equal(("P5Q-PRO", "0801", "2008/07/01", "1"), (model, version, date, systemflag));
        }

        [Fact]
        public void getRomPEBiosInfoReadsTheEmbeddedDll()
        {
            File.Copy(dll, extractPath + "AsIO.dll");

            Assert.True(bios.getRomPEBiosInfo(extractPath, capFile, ref model, ref version, ref date, ref systemflag));
            assertInfo();
        }

        [Fact]
        public void getZipPEBiosInfoReadsTheZippedCapsule()
        {
            string zipFile = extractPath + "P5Q0801.zip";
            File.Copy(dll, extractPath + "AsIO.dll");

            Assert.True(bios.compress(capFile, zipFile));
            Assert.True(bios.getZipPEBiosInfo(extractPath, zipFile, ref model, ref version, ref date, ref systemflag));
            assertInfo();
        }

        [Fact]
        public void missingAsIODllGivesFalse()
        {
            string zipFile = extractPath + "P5Q0801.zip";
            bios.compress(capFile, zipFile);

            Assert.False(bios.getRomPEBiosInfo(extractPath, capFile, ref model, ref version, ref date, ref systemflag));
            Assert.False(bios.getZipPEBiosInfo(extractPath, zipFile, ref model, ref version, ref date, ref systemflag));
        }
    }
}
