/*
 * Extracts, creates and inspects BIOS zip archives, and scans raw image files for version data.
 * Only zip entries or files whose names end in ROM or CAP, in any case, are considered. Two
 * metadata layouts are read. In the first, a header flag is located and the 50-byte block after it
 * is parsed into model, version and date. In the second, a ten-byte flag marks an embedded PE
 * image; the image is written to a temporary DLL, loaded beside a helper DLL copied from
 * extractPath, and queried through its exported string symbols. Methods log failures and report
 * them as false.
 */
using System;
using System.Text;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using DbgLib;
using System.Runtime.InteropServices;


namespace BIOS
{
    public partial class Bios
    {
        /// <summary>
        /// Chunk size shared with downloadBios in Bios.cs and with the header scans below; the
        /// scans' offsets assume a chunk of this length.
        /// </summary>
        private const int BUFSIZE = 2048;

        /// <summary>
        /// Compared against the last three characters of a name after ToUpper, so "bios.rom" and
        /// "BIOS.Cap" both qualify.
        /// </summary>
        const string ExtName = "ROM";
        const string ExtName2 = "CAP";

        //all methods related to cab file reading and writing should be implemented in class Bios , 
        //for the cab file is bios file. 
        //method : uncompress()
        //description : uncompress zipped bios file and rename bios file before save
        //paramenter:
        //      zipFileName - the filepathName of zipped bios file
        //       targetPath - the path where the zipped bios file to be uncompressed
        //return type : bool
        //      true for success , false for uncompress fail
        public bool uncompress(string zipFileName, string targetPath)
        {
            AswmEntDebug.WriteLine("Ziped BIOS Path : " + zipFileName, DebugSource.Function);
            string zipName = Path.GetFileName(zipFileName);
            AswmEntDebug.WriteLine("<zipName >" + zipName, DebugSource.Function);

            string errorName = string.Empty;
            try
            {
                // ZipInputStream reads entries sequentially; the using block closes the archive
                // file on every path, including the return inside it.
                using (ZipInputStream s = new ZipInputStream(File.OpenRead(zipFileName)))
                {
                    DirectoryInfo directoryInfo = new DirectoryInfo(targetPath);
                    // The target folder is created on demand so extraction into a new folder
                    // works.
                    if (!directoryInfo.Exists) directoryInfo.Create();

                    ZipEntry theEntry;
                    int size = BUFSIZE;
                    byte[] data = new byte[BUFSIZE];

                    // Entries that are not ROM/CAP are never read; GetNextEntry moves past their
                    // data.
                    while ((theEntry = s.GetNextEntry()) != null)
                    {
                        // An entry name shorter than three characters makes Substring throw, which
                        // ends the whole extraction with false.
                        if (theEntry.Name.Substring(theEntry.Name.Length - 3, 3).ToUpper() == ExtName
                            || theEntry.Name.Substring(theEntry.Name.Length - 3, 3).ToUpper() == ExtName2)
                        {
                            AswmEntDebug.WriteLine(string.Format("UnCompress Full Name : {0} , Entry Name : {1}", directoryInfo.FullName, theEntry.Name), DebugSource.Function);
                            string entryPath = Path.GetFullPath(Path.Combine(directoryInfo.FullName, theEntry.Name));
                            // The prefix check appends a separator before comparing, so a target
                            // "C:\out" does not admit a resolved path such as "C:\out2\x.rom", and
                            // names like "..\x.rom" are rejected.
                            if (!entryPath.StartsWith(Path.GetFullPath(directoryInfo.FullName + Path.DirectorySeparatorChar), StringComparison.Ordinal))
                                throw new IOException("Entry outside the target folder : " + theEntry.Name);
                            using (FileStream streamWriter = new FileStream(entryPath, FileMode.Create))
                            {
                                // Set once the output file exists, so the catch can delete a
                                // partially written file; only the most recent file is tracked.
                                errorName = entryPath;
                                while (true)
                                {
                                    // Read returns decompressed bytes of the current entry only,
                                    // and 0 when that entry is exhausted.
                                    size = s.Read(data, 0, data.Length);
                                    if (size <= 0)
                                        break;

                                    streamWriter.Write(data, 0, size);
                                }
                            }
                        }

                    }

                    // Returns true even when no ROM/CAP entry was present.
                    return true;
                }
            }
            catch (Exception e)
            {
                AswmEntDebug.WriteLine("<uncompress>: " + e.Message, DebugSource.Function);
                AswmEntDebug.WriteLine("delete " + errorName, DebugSource.Function);
                if (File.Exists(errorName))
                    File.Delete(errorName);
                return false;
            }

        }

        /// <summary>
        /// Writes romFile as a single entry named after its file name, at compression level 9, the
        /// library's highest.
        /// </summary>
        public bool compress(string romFile, string zipFile)
        {
            byte[] buffer = new byte[4096]; //缓冲区大小
            try
            {
                using (ZipOutputStream s = new ZipOutputStream(File.Create(zipFile)))
                {
                    s.Password = string.Empty;
                    s.SetLevel(9);
                    ZipEntry entry = new ZipEntry(Path.GetFileName(romFile));
                    // The entry's timestamp is the time of compression, not the source file's
                    // modification time.
                    entry.DateTime = DateTime.Now;

                    s.PutNextEntry(entry);

                    using (FileStream fs = File.OpenRead(romFile))
                    {
                        int sourceBytes;

                        while ((sourceBytes = fs.Read(buffer, 0, buffer.Length)) > 0)
                            s.Write(buffer, 0, sourceBytes);
                    }

                    // Finish writes the archive's central directory; without it the zip could not
                    // be listed or extracted.
                    s.Finish();
                    s.Close();

                }
                return true;
            }
            catch (Exception e)
            {
                AswmEntDebug.WriteLine("<compress>: " + e.Message, DebugSource.Function);
                return false;
            }

        }


        /// <summary>
        /// Scans the first ROM/CAP entry's bytes in BUFSIZE chunks for the header flag and copies
        /// the block that follows it into pBuf. The block is then parsed into model, version and
        /// date. Returns whether the header was found. model, version and date change only in that
        /// case.
        /// </summary>
        public bool getZipBiosInfo(string zipFileName, ref string model, ref string version, ref string date)
        {
            bool bFindHeader = false;
            bool bFindData = false;
            string zipName = Path.GetFileName(zipFileName);
            AswmEntDebug.WriteLine("<zipName >" + zipName, DebugSource.Function);
            int size = BUFSIZE;
            byte[] data = new byte[BUFSIZE];

            // Each data byte is compared with these characters through implicit byte-to-char
            // widening, so only single-byte ASCII values can match.
            char[] szFlag = { '$', 'A', 'S', 'U', 'S', 'A', 'M', 'I', '$' };

            byte[] szModel = new byte[20];
            byte[] szVersion = new byte[4];
            byte[] szDate = new byte[10];

            // Length of the block copied after the flag (0x32 = 50 bytes); it is reduced when the
            // block straddles two chunks.
            int iUSize = 0x32;
            byte[] pBuf = new byte[iUSize];

            int i = 0;
            int iSize1 = 0, iSize2 = 0;

            try
            {
                using (ZipInputStream s = new ZipInputStream(File.OpenRead(zipFileName)))
                {
                    ZipEntry theEntry;

                    while ((theEntry = s.GetNextEntry()) != null)
                    {
                        if (theEntry.Name.Substring(theEntry.Name.Length - 3, 3).ToUpper() == ExtName
                           || theEntry.Name.Substring(theEntry.Name.Length - 3, 3).ToUpper() == ExtName2)
                        {
                            // Reads chunks until the block is complete or the entry runs out; the
                            // condition uses a non-short-circuit OR, which gives the same result
                            // here.
                            do
                            {
                                size = s.Read(data, 0, data.Length);
                                if (size > 0)
                                {
                                    // Reached only on the chunk after the header was found near
                                    // the end of the previous one; the remaining bytes are taken
                                    // from the start of this chunk.
                                    if (bFindHeader)
                                    {
                                        for (iSize1 = 0; iSize1 < iUSize; iSize1++)
                                        {
                                            pBuf[iSize1 + iSize2] = data[iSize1];
                                        }
                                        bFindData = true;
                                        break;
                                    }
                                    else
                                    {
                                        for (i = 0; i < size; i++)
                                        {
                                            // iSize1 counts consecutive matching bytes; any
                                            // mismatch resets it, and the mismatching byte is not
                                            // retried as a new start.
                                            if (data[i] == szFlag[iSize1])//check the header flag
                                                iSize1++;
                                            else
                                                iSize1 = 0;

                                            // A match is declared once eight consecutive bytes
                                            // equal the first eight flag characters.
                                            if (iSize1 == 8)
                                            {
                                                bFindHeader = true;
                                                AswmEntDebug.WriteLine("<getBiosInfo>: " + i.ToString() + " found", DebugSource.Function);
                                                // Copying starts three bytes past the eighth matched
                                                // byte; e.g. a match ending at index 100 starts the
                                                // copy at 103.
                                                i += 3;
                                                // With the match at 100, 2048 - 103 = 1945 bytes
                                                // remain, so all 50 are copied at once; a match at
                                                // 2040 leaves 5 bytes, handled by the branch below.
                                                if (size - i >= iUSize)
                                                {
                                                    iSize2 = 0;
                                                    for (; iSize2 < iUSize; iSize2++)
                                                    {
                                                        pBuf[iSize2] = data[i + iSize2];
                                                    }
                                                    bFindData = true;
                                                    break;
                                                }
                                                else
                                                {
                                                    iSize2 = 0;
                                                    for (; iSize2 < (size - i); iSize2++)
                                                    {
                                                        pBuf[iSize2] = data[i + iSize2];
                                                    }
                                                    // In the 2040 example, 5 bytes are copied and iUSize
                                                    // becomes 45, the amount still owed from the next
                                                    // chunk.
                                                    iUSize = iUSize - (size - i);
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                            } while (!(size <= 0 | bFindData));
                        }
                    }
                    if (bFindHeader)
                    {
                        i = 0;
                        iSize2 = 0;

                        // The model runs from the start of the block up to the first zero byte,
                        // into a 20-byte array.
                        while (pBuf[i] != 0)
                        {
                            szModel[iSize2] = pBuf[i];
                            i++;
                            iSize2++;
                        }
                        // GetString decodes all 20 bytes, so a shorter model keeps trailing '\0'
                        // characters, e.g. a two-letter model plus 18 zero characters.
                        model = System.Text.Encoding.UTF8.GetString(szModel);

                        iSize2 = 0;
                        i++;
                        // The version starts after the model's terminator and ends at the next
                        // zero byte, into a 4-byte array.
                        while (pBuf[i] != 0)
                        {
                            szVersion[iSize2] = pBuf[i];
                            i++;
                            iSize2++;
                        }

                        version = System.Text.Encoding.UTF8.GetString(szVersion);

                        iSize2 = 0;
                        i++;

                        // The date is a fixed 10 bytes taken directly after the version's
                        // terminator, with no terminator checked.
                        while (iSize2 < 10)
                        {
                            szDate[iSize2] = pBuf[i];
                            i++;
                            iSize2++;
                        }
                        date = System.Text.Encoding.UTF8.GetString(szDate);
                    }

                    return bFindHeader;
                }
            }
            catch (Exception e)
            {
                AswmEntDebug.WriteLine("<getBiosInfo>: " + e.Message, DebugSource.Function);
                return false;
            }

        }

        /// <summary>
        /// Locates an embedded PE image inside each ROM/CAP entry and writes it out as a DLL. It
        /// loads the DLL together with a helper DLL from extractPath and reads four exported
        /// strings into the ref parameters. Both temporary files are removed afterwards. Returns
        /// true once the ten-byte flag has been found in some entry.
        /// </summary>
        public bool getZipPEBiosInfo(string extractPath, string zipFileName, ref string model, ref string version, ref string date, ref string systemflag)
        {
            bool bFindData = false;
            string zipName = Path.GetFileName(zipFileName);
            AswmEntDebug.WriteLine("<zipName >" + zipName, DebugSource.Function);
            int size = BUFSIZE;
            byte[] data;

            char[] szFlag = { '$', 'A', 'S', 'E', 'X', 'F', 'I', 'R', 'M', '$' };
            // Paths are built by plain concatenation, so extractPath must end with a separator;
            // the fresh GUID in each name gives every call its own pair of files.
            string szFullPEdllPath = extractPath + Guid.NewGuid().ToString() + PEFileDLL;
            string szFullASIOdllPath = extractPath + Guid.NewGuid().ToString() + "AsIO.dll";

            AswmEntDebug.WriteLine("<FullPEdllPath> " + szFullPEdllPath, DebugSource.Function);
            AswmEntDebug.WriteLine("<FullASIOdllPath> " + szFullASIOdllPath, DebugSource.Function);
            try
            {
                using (ZipInputStream s = new ZipInputStream(File.OpenRead(zipFileName)))
                {
                    ZipEntry theEntry;

                    while ((theEntry = s.GetNextEntry()) != null)
                    {
                        string checkExtension = theEntry.Name.Substring(theEntry.Name.Length - 3, 3).ToUpper();
                        if (checkExtension == ExtName || checkExtension == ExtName2)
                        {
                            // The whole entry is requested in one Read call; size is the count
                            // actually returned, and only those bytes are scanned.
                            data = new byte[theEntry.Size];
                            size = s.Read(data, 0, (int)theEntry.Size);

                            if (size > 0)
                            {
                                int i = 0;
                                int iSize1 = 0;
                                IntPtr hwndASIO = IntPtr.Zero;
                                IntPtr hwndDLL = IntPtr.Zero;
                                int flagLength = 0;

                                for (i = 0; i < size; i++)
                                {
                                    // flagLength indexes the flag character expected next, and
                                    // iSize1 counts matches; both move together and reset
                                    // together.
                                    if (data[i] == szFlag[flagLength])//check the embedded PE flag
                                    {
                                        iSize1++;
                                        flagLength++;
                                    }
                                    else
                                    {
                                        iSize1 = 0;
                                        flagLength = 0;
                                    }

                                    if (iSize1 == szFlag.Length)
                                    {
                                        bFindData = true;
                                        FileStream output = new FileStream(szFullPEdllPath, FileMode.Create);
                                        // Moves i back from the flag's last byte to its first,
                                        // e.g. a match completing at 1009 gives 1009 - 10 + 1 =
                                        // 1000.
                                        i = i - szFlag.Length + 1;

                                        if (output != null)
                                        {
                                            // Writes from 80 bytes before the flag start to the
                                            // end of the data, e.g. flag start 1000 and size 5000
                                            // write 5000 - 920 = 4080 bytes beginning at index
                                            // 920.
                                            for (int a = 0; a < size - (i - 80); a++)
                                            {
                                                output.WriteByte(data[i - 80 + a]);
                                            }
                                            output.Close();
                                        }
                                        else
                                        {
                                            output.Close();
                                            break;
                                        }

                                        // The helper DLL must already be in extractPath; it is
                                        // copied to its own GUID name before being loaded.
                                        if (File.Exists(extractPath + "AsIO.dll"))
                                        {
                                            File.Copy(extractPath + "AsIO.dll", szFullASIOdllPath, true);
                                        }
                                        else
                                        {
                                            AswmEntDebug.WriteLine("GetAMIPEBIOSInfoFromFile() can't find AsIO.dll", DebugSource.Function);
                                            return false;
                                        }


                                        // The helper is loaded first, then the extracted image,
                                        // and each handle is checked to be non-zero.
                                        hwndASIO = LoadLibrary(szFullASIOdllPath);
                                        hwndDLL = LoadLibrary(szFullPEdllPath);
                                        AswmEntDebug.WriteLine("asio=" + hwndASIO.ToString() + ", pe=" + hwndDLL.ToString(), DebugSource.Function);
                                        if (hwndASIO != System.IntPtr.Zero && hwndDLL != System.IntPtr.Zero)
                                        {
                                            // With both modules loaded, the scan stops and the
                                            // exports below are read.
                                            break;
                                        }
                                        else
                                        {
                                            AswmEntDebug.WriteLine("GetAMIPEBIOSInfoFromFile() load" + szFullPEdllPath + "fail!", DebugSource.Function);
                                            return false;
                                        }
                                    }

                                }

                                try
                                {
                                    IntPtr pMajor, pMinor, pDate, pModelString, pSysFlag;
                                    // The exports are treated as data, and each address is read by
                                    // PtrToStringAnsi as a null-terminated ANSI string.
                                    pMajor = GetProcAddress(hwndDLL, "ASEX_major_version");
                                    pMinor = GetProcAddress(hwndDLL, "ASEX_minor_version");
                                    pDate = GetProcAddress(hwndDLL, "ASEX_date");
                                    pModelString = GetProcAddress(hwndDLL, "ASEX_Model_String");
                                    pSysFlag = GetProcAddress(hwndDLL, "ASEX_systemflag");

                                    // Major and minor parts are concatenated with no separator,
                                    // e.g. "3" and "01" become "301".
                                    version = Marshal.PtrToStringAnsi(pMajor) + Marshal.PtrToStringAnsi(pMinor);
                                    date = Marshal.PtrToStringAnsi(pDate);
                                    model = Marshal.PtrToStringAnsi(pModelString);
                                    systemflag = Marshal.PtrToStringAnsi(pSysFlag);
                                    AswmEntDebug.WriteLine("<getZipPEBiosInfo> version/date/model/systemflag=" + version + "/" + date + "/" + model + "/" + systemflag, DebugSource.Debug);


                                }
                                catch (System.Exception e)
                                {
                                    AswmEntDebug.WriteLine("Call Embedded fail! Errorcode=" + Marshal.GetLastWin32Error().ToString() + "stack=" + e.StackTrace.ToString(), DebugSource.Function);
                                    FreeLibrary(hwndDLL);
                                    FreeLibrary(hwndASIO);
                                }




                                // After each entry is processed, both modules are released and
                                // both temporary DLLs are deleted, so nothing stays in
                                // extractPath.
                                FreeLibrary(hwndDLL);
                                FreeLibrary(hwndASIO);
                                if (File.Exists(szFullPEdllPath))
                                    File.Delete(szFullPEdllPath);

                                if (File.Exists(szFullASIOdllPath))
                                    File.Delete(szFullASIOdllPath);

                            }//End if(size >0)
                        }//end if
                    }//End while

                }
            }
            catch (Exception e)
            {
                // Exceptions from the archive or file handling end up here, and the current
                // bFindData is returned.
                AswmEntDebug.WriteLine("GetAMIPEBIOSInfoFromFile()::Exception::" + e.StackTrace.ToString(), DebugSource.Function);
            }

            return bFindData;
        }

        /// <summary>
        /// Performs the same header scan and 50-byte block parse as getZipBiosInfo, reading a raw
        /// ROM/CAP file from disk in BUFSIZE chunks instead of a zip entry. Returns false for a
        /// missing file or a different extension.
        /// </summary>
        public bool getRomBiosInfo(string romFile, ref string model, ref string version, ref string date)
        {
            bool bFindHeader = false;
            bool bFindData = false;

            int size = BUFSIZE;
            byte[] data = new byte[BUFSIZE];

            char[] szFlag = { '$', 'A', 'S', 'U', 'S', 'A', 'M', 'I', '$' };

            byte[] szModel = new byte[20];
            byte[] szVersion = new byte[4];
            byte[] szDate = new byte[10];

            int iUSize = 0x32;
            byte[] pBuf = new byte[iUSize];

            int i = 0;
            int iSize1 = 0, iSize2 = 0;
            if (System.IO.File.Exists(romFile))
            {
                if (romFile.Substring(romFile.Length - 3, 3).ToUpper() == ExtName
                    || romFile.Substring(romFile.Length - 3, 3).ToUpper() == ExtName2)
                {
                    try
                    {
                        // With ASCII encoding, PeekChar decodes one byte, so -1 means the end of
                        // the file.
                        using (System.IO.BinaryReader br = new System.IO.BinaryReader(System.IO.File.OpenRead(romFile), Encoding.ASCII))
                        {
                            #region "ZipRom"
                            do
                            {
                                if (br.PeekChar() == -1)
                                {
                                    AswmEntDebug.WriteLine("br.PeekChar() ", DebugSource.Function);
                                    break;
                                }
                                // ReadBytes returns fewer than BUFSIZE bytes at the end of the
                                // file, and the scan loop covers only the bytes returned.
                                data = br.ReadBytes(data.Length);
                                if (bFindHeader)
                                {
                                    for (iSize1 = 0; iSize1 < iUSize; iSize1++)
                                    {
                                        pBuf[iSize1 + iSize2] = data[iSize1];
                                    }
                                    bFindData = true;
                                    break;
                                }
                                else
                                {
                                    for (i = 0; i < data.Length; i++)
                                    {
                                        if (data[i] == szFlag[iSize1])//check the header flag
                                            iSize1++;
                                        else
                                            iSize1 = 0;

                                        if (iSize1 == 8)
                                        {
                                            bFindHeader = true;
                                            AswmEntDebug.WriteLine("<getBiosInfo>: " + i.ToString() + " found", DebugSource.Function);
                                            // As in getZipBiosInfo, copying starts three bytes
                                            // past the eighth matched flag byte, and offsets are
                                            // measured against a full BUFSIZE chunk.
                                            i += 3;
                                            if (size - i >= iUSize)
                                            {
                                                iSize2 = 0;
                                                for (; iSize2 < iUSize; iSize2++)
                                                {
                                                    pBuf[iSize2] = data[i + iSize2];
                                                }
                                                bFindData = true;
                                                break;
                                            }
                                            else
                                            {
                                                iSize2 = 0;
                                                for (; iSize2 < (size - i); iSize2++)
                                                {
                                                    pBuf[iSize2] = data[i + iSize2];
                                                }
                                                iUSize = iUSize - (size - i);
                                                break;
                                            }
                                        }
                                    }
                                }
                                // size stays BUFSIZE here, so the loop ends when the block is
                                // complete, at PeekChar's end of file, or on an exception.
                                if (size <= 0 | bFindData)
                                {
                                    break;
                                }
                                else
                                {
                                    continue;
                                }

                            } while (true);

                            #endregion
                        }
                        if (bFindHeader)
                        {
                            i = 0;
                            iSize2 = 0;

                            while (pBuf[i] != 0)
                            {
                                szModel[iSize2] = pBuf[i];
                                i++;
                                iSize2++;
                            }
                            // Decoded from the full 20-byte array, so unused positions appear as
                            // '\0' characters.
                            model = System.Text.Encoding.UTF8.GetString(szModel);

                            iSize2 = 0;
                            i++;
                            while (pBuf[i] != 0)
                            {
                                szVersion[iSize2] = pBuf[i];
                                i++;
                                iSize2++;
                            }

                            version = System.Text.Encoding.UTF8.GetString(szVersion);

                            iSize2 = 0;
                            i++;

                            while (iSize2 < 10)
                            {
                                szDate[iSize2] = pBuf[i];
                                i++;
                                iSize2++;
                            }
                            // The date is always the ten bytes after the version terminator.
                            date = System.Text.Encoding.UTF8.GetString(szDate);
                        }

                        return bFindHeader;
                    }
                    catch (Exception e)
                    {
                        AswmEntDebug.WriteLine("getRomBiosInfo() " + e.Message, DebugSource.Function);
                        return false;
                    }
                }
            }

            // Reached when the file does not exist or its extension is neither ROM nor CAP.
            return false;
        }

        /// <summary>
        /// Performs the same embedded-PE extraction and export reading as getZipPEBiosInfo, on a
        /// raw ROM/CAP file read whole into memory. Returns true once the flag is found and both
        /// DLLs have loaded.
        /// </summary>
        public bool getRomPEBiosInfo(string extractPath, string romFile, ref string model, ref string version, ref string date, ref string systemflag)
        {
            bool bFindData = false;
            FileInfo romFileInfo = new FileInfo(romFile);
            // The file length is taken before opening; a missing file gives 0 and is rejected by
            // the existence check below.
            int size = romFileInfo.Exists ? (int)romFileInfo.Length : 0;
            byte[] data;

            char[] szFlag = { '$', 'A', 'S', 'E', 'X', 'F', 'I', 'R', 'M', '$' };
            string szFullPEdllPath = extractPath + Guid.NewGuid().ToString() + PEFileDLL;
            string szFullASIOdllPath = extractPath + Guid.NewGuid().ToString() + "AsIO.dll";

            AswmEntDebug.WriteLine("<getRomPEBiosInfo> FullPEdllPath=" + szFullPEdllPath, DebugSource.Debug);
            AswmEntDebug.WriteLine("<getRomPEBiosInfo> FullASIOdllPath=" + szFullASIOdllPath, DebugSource.Debug);

            if (System.IO.File.Exists(romFile))
            {
                if (romFile.Substring(romFile.Length - 3, 3).ToUpper() == ExtName
                    || romFile.Substring(romFile.Length - 3, 3).ToUpper() == ExtName2)
                {
                    try
                    {
                        using (System.IO.BinaryReader br = new System.IO.BinaryReader(System.IO.File.OpenRead(romFile), Encoding.ASCII))
                        {
                            #region "ZipRom"
                            // An empty file returns false before any buffer is read.
                            if (br.PeekChar() == -1)
                            {
                                return false;//檔案完結
                            }
                            // The whole file is read in one call, so the flag can be found
                            // anywhere without chunk-boundary handling.
                            data = br.ReadBytes(size);

                            if (size > 0)
                            {
                                int i = 0;
                                int iSize1 = 0;
                                IntPtr hwndASIO = IntPtr.Zero;
                                IntPtr hwndDLL = IntPtr.Zero;
                                int flagLength = 0;

                                for (i = 0; i < size; i++)
                                {
                                    if (data[i] == szFlag[flagLength])//check the embedded PE flag
                                    {
                                        iSize1++;
                                        flagLength++;
                                    }
                                    else
                                    {
                                        iSize1 = 0;
                                        flagLength = 0;
                                    }

                                    if (iSize1 == szFlag.Length)
                                    {
                                        AswmEntDebug.WriteLine("<getRomPEBiosInfo> PE DLL Found", DebugSource.Debug);
                                        bFindData = true;
                                        FileStream output = new FileStream(szFullPEdllPath, FileMode.Create);
                                        // Same step back to the flag's first byte as in
                                        // getZipPEBiosInfo, e.g. a match ending at 1009 gives
                                        // 1000.
                                        i = i - szFlag.Length + 1;

                                        if (output != null)
                                        {
                                            // Byte count written: everything from 80 bytes before
                                            // the flag to the end of the file, e.g. 8192 - 920 =
                                            // 7272 for flag start 1000.
                                            int iLength = size - (i - 80);
                                            AswmEntDebug.WriteLine("<getRomPEBiosInfo> k < iBIOSSize - (offset - 0x50)" + iLength.ToString(), DebugSource.Debug);
                                            try
                                            {
                                                for (int a = 0; a < size - (i - 80); a++)
                                                {
                                                    output.WriteByte(data[i - 80 + a]);
                                                }
                                                output.Close();
                                            }
                                            catch (Exception t)
                                            {
                                                System.Console.WriteLine(t.StackTrace.ToString());
                                            }
                                        }
                                        else
                                        {
                                            output.Close();
                                            return false;
                                        }

                                        // Without the helper DLL in extractPath the method returns
                                        // false; the extracted PE file is left in place.
                                        if (File.Exists(extractPath + "AsIO.dll"))
                                        {
                                            File.Copy(extractPath + "AsIO.dll", szFullASIOdllPath, true);
                                        }
                                        else
                                        {
                                            return false;
                                        }

                                        hwndASIO = LoadLibrary(szFullASIOdllPath);
                                        AswmEntDebug.WriteLine("<getRomPEBiosInfo> hwndASIO=" + hwndASIO.ToString(), DebugSource.Debug);
                                        hwndDLL = LoadLibrary(szFullPEdllPath);
                                        AswmEntDebug.WriteLine("<getRomPEBiosInfo> hwndPE=" + hwndDLL.ToString(), DebugSource.Debug);

                                        if (hwndASIO != System.IntPtr.Zero && hwndDLL != System.IntPtr.Zero)
                                        {
                                            break;
                                        }
                                        else
                                        {
                                            return false;
                                        }
                                    }
                                }

                                try
                                {
                                    IntPtr pMajor, pMinor, pDate, pModelString, pSysFlag;
                                    // Each export name is resolved in the extracted module, and
                                    // each address is read as an ANSI string below.
                                    pMajor = GetProcAddress(hwndDLL, "ASEX_major_version");
                                    pMinor = GetProcAddress(hwndDLL, "ASEX_minor_version");
                                    pDate = GetProcAddress(hwndDLL, "ASEX_date");
                                    pModelString = GetProcAddress(hwndDLL, "ASEX_Model_String");
                                    pSysFlag = GetProcAddress(hwndDLL, "ASEX_systemflag");

                                    version = Marshal.PtrToStringAnsi(pMajor) + Marshal.PtrToStringAnsi(pMinor);
                                    date = Marshal.PtrToStringAnsi(pDate);
                                    model = Marshal.PtrToStringAnsi(pModelString);
                                    systemflag = Marshal.PtrToStringAnsi(pSysFlag);
                                    AswmEntDebug.WriteLine("<getRomPEBiosInfo> version/date/model/systemflag=" + version + "/" + date + "/" + model + "/" + systemflag, DebugSource.Debug);

                                }
                                catch (System.Exception e)
                                {
                                    AswmEntDebug.WriteLine("getRomPEBiosInfo()::Exception::" + e.StackTrace.ToString(), DebugSource.Function);
                                    FreeLibrary(hwndDLL);
                                    FreeLibrary(hwndASIO);
                                }

                                // Both modules are released and the GUID-named files deleted once
                                // the exports have been read.
                                FreeLibrary(hwndDLL);
                                FreeLibrary(hwndASIO);
                                if (File.Exists(szFullPEdllPath))
                                    File.Delete(szFullPEdllPath);

                                if (File.Exists(szFullASIOdllPath))
                                    File.Delete(szFullASIOdllPath);

                            }

                            #endregion
                        }
                    }
                    catch (Exception e)
                    {
                        AswmEntDebug.WriteLine("getRomPEBiosInfo()::Exception::" + e.StackTrace.ToString(), DebugSource.Function);
                    }
                    // true only when the flag was found and both modules loaded; a load failure
                    // returns false earlier.
                    return bFindData;
                }
            }
            return false;
        }
    }
}
