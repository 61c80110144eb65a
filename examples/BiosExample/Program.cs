/*
 * Command-line example that checks the FTP source can be reached, asks for the newest version of a
 * file tag in a model folder with its size, downloads that zip into the local folder, unzips it
 * there and reads the stamp from the zip. Exit code 2 means a wrong argument count, 1 means the
 * source or a version was missing, and 0 means all steps ran; download and unzip results are only
 * printed, not checked.
 */
using System;
using System.IO;
using BIOS;

namespace BiosExample
{
    // finds the newest BIOS of a model on an FTP source, downloads, unzips and reads it
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.WriteLine("usage: BiosExample <ftp source host:port/folder/> <model folder/> <file tag> <local folder>");
                return 2;
            }

            Bios bios = new Bios();
            bios.BriveriaFtp = args[0];
            if (!bios.ftpExist(bios.BriveriaFtp))
            {
                Console.WriteLine("The FTP source " + args[0] + " can't be reached.");
                return 1;
            }

            string version = "";
            UInt32 size = 0;
            if (!bios.latestBiosInfo(args[1], args[2], ref version, ref size))
            {
                Console.WriteLine("No version of " + args[2] + " was found in " + args[1] + ".");
                return 1;
            }
            Console.WriteLine("Newest version: " + version + ", size: " + size + " bytes");

            Directory.CreateDirectory(args[3]);
            Console.WriteLine("Downloaded: " + bios.downloadBios(args[3], args[1], args[2], version) + "%");
            // The path is built with getFileName so it names the zip that downloadBios wrote; the
            // tests show tag P5Q and version 0801 giving P5Q0801.zip.
            string zipFile = Path.Combine(args[3], bios.getFileName(args[2], version));
            Console.WriteLine("Unzipped: " + bios.uncompress(zipFile, args[3]));

            string model = "", stampVersion = "", date = "";
            Console.WriteLine("Stamp read: " + bios.getZipBiosInfo(zipFile, ref model, ref stampVersion, ref date));
            // The model comes back padded with NUL characters to 20 chars, as ZipTests expect, so
            // the padding is trimmed before printing.
            Console.WriteLine("Model: " + model.TrimEnd('\0') + ", version: " + stampVersion + ", date: " + date);
            return 0;
        }
    }
}
