/*
 * Tests stamp reading from a ROM file and from a zip made by compress, and what uncompress writes
 * or refuses. Each test gets a new temp folder that Dispose removes. The stamp is $ASUSAMI$, one
 * flag byte, then model, version and date split by NUL bytes; the reader is expected to give the
 * model padded with NUL to 20 chars and the version and date as written.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace BIOS.Tests
{
    public class ZipTests : IDisposable
    {
        private readonly string folder = Directory.CreateTempSubdirectory("bios").FullName;
        private readonly Bios bios = new Bios();
        private string model = "", version = "", date = "";

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        // a ROM image with the $ASUSAMI$ stamp at the given offset
        private static byte[] rom(int offset)
        {
            // The stamp is 33 bytes: 9 for $ASUSAMI$, 1 flag byte, 7 model, 4 version, 10 date and
            // 2 NULs between fields, so at offset 5000 it covers bytes 5000 to 5032.
            byte[] stamp = Encoding.ASCII.GetBytes("$ASUSAMI$\u0001P5Q-PRO\u00000801\u00002008/07/01");
            // The array is zero everywhere but the stamp, so zero bytes follow the date.
            byte[] data = new byte[offset + stamp.Length + 64];
            stamp.CopyTo(data, offset);
            return data;
        }

        private void assertStamp()
        {
            // "P5Q-PRO" is 7 chars, so 13 NULs are added to reach 20.
            Assert.Equal(("P5Q-PRO".PadRight(20, '\0'), "0801", "2008/07/01"), (model, version, date));
        }

        /// <summary>
        /// Both offsets run the same checks on the ROM file and then on the zip compressed from it.
        /// </summary>
        [Theory]
        [InlineData(5000)] // the stamp inside one 2048-byte block
        [InlineData(2000)] // the header ends in one block, its data runs into the next
        public void readStampFromRomAndCompressedZip(int offset)
        {
            string romFile = Path.Combine(folder, "P5Q.ROM");
            string zipFile = Path.Combine(folder, "P5Q0801.zip");
            File.WriteAllBytes(romFile, rom(offset));

            Assert.True(bios.getRomBiosInfo(romFile, ref model, ref version, ref date));
            assertStamp();
            // Reset so the zip read must fill the values itself and can't pass on those left by
            // the ROM read.
            model = version = date = "";
            Assert.True(bios.compress(romFile, zipFile));
            Assert.True(bios.getZipBiosInfo(zipFile, ref model, ref version, ref date));
            assertStamp();
        }

        [Fact]
        public void uncompressWritesOnlyRomAndCap()
        {
            string zipFile = Path.Combine(folder, "P5Q0801.zip");
            string target = Path.Combine(folder, "out");
            using (ZipArchive zip = ZipFile.Open(zipFile, ZipArchiveMode.Create))
            {
                foreach (string name in new[] { "P5Q.ROM", "P5Q.cap", "readme.txt" })
                {
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry(name).Open()))
                        writer.Write(name + new string('x', 3000));
                }
            }

            Assert.True(bios.uncompress(zipFile, target));
            // Only the .ROM and .cap entries may be written, readme.txt not; the names are sorted
            // so extraction order does not matter.
            Assert.Equal(new[] { "P5Q.cap", "P5Q.ROM" }, Directory.GetFiles(target).Select(Path.GetFileName).Order());
            Assert.Equal("P5Q.ROM" + new string('x', 3000), File.ReadAllText(Path.Combine(target, "P5Q.ROM")));
        }

        [Fact]
        public void failedUncompressKeepsFilesOutsideTarget()
        {
            string target = Path.Combine(folder, "out");
            string outside = Path.Combine(folder, "zip", "evil.ROM");
            string zipFile = Path.Combine(folder, "zip", "P5Q0801.zip");
            Directory.CreateDirectory(Path.GetDirectoryName(zipFile));
            // This entry name climbs out of target "out" into the zip's own folder; uncompress
            // must fail and write nothing there.
            using (ZipArchive zip = ZipFile.Open(zipFile, ZipArchiveMode.Create))
                zip.CreateEntry("../zip/evil.ROM");
            Assert.False(bios.uncompress(zipFile, target));
            Assert.False(File.Exists(outside));

            // a stored entry whose data no longer matches its CRC
            string rom = Path.Combine(folder, "zip", "P5Q.ROM");
            File.WriteAllText(rom, "source");
            File.Delete(zipFile);
            using (ZipArchive zip = ZipFile.Open(zipFile, ZipArchiveMode.Create))
            {
                using (StreamWriter writer = new StreamWriter(zip.CreateEntry("P5Q.ROM", CompressionLevel.NoCompression).Open()))
                    writer.Write(new string('x', 5000));
            }
            // With no compression the 5000 x's are stored as is, so changing the byte 4000 after
            // the first x alters the data but not its stored CRC.
            byte[] bytes = File.ReadAllBytes(zipFile);
            bytes[Array.IndexOf(bytes, (byte)'x') + 4000] = (byte)'y';
            File.WriteAllBytes(zipFile, bytes);
            Assert.False(bios.uncompress(zipFile, target));
            // The file of the same name beside the zip must survive, and no partial copy may be
            // left in target.
            Assert.True(File.Exists(rom));
            Assert.False(File.Exists(Path.Combine(target, "P5Q.ROM")));

            // A missing zip is expected to give false rather than throw.
            Assert.False(bios.uncompress(Path.Combine(folder, "missing.zip"), target));
        }

        [Fact]
        public void noStampOrWrongFileGivesFalse()
        {
            string plain = Path.Combine(folder, "P5Q.ROM");
            string other = Path.Combine(folder, "P5Q.BIN");
            File.WriteAllBytes(plain, new byte[5000]);
            File.WriteAllBytes(other, rom(100));

            // A file of zeros has no stamp, and a .BIN file is expected to be refused even though
            // it holds a valid stamp.
            Assert.False(bios.getRomBiosInfo(plain, ref model, ref version, ref date));
            Assert.False(bios.getRomBiosInfo(other, ref model, ref version, ref date));
            Assert.False(bios.getZipBiosInfo(Path.Combine(folder, "missing.zip"), ref model, ref version, ref date));
        }
    }
}
