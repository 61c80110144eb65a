using System;
 
//for download
using System.Net;
using System.IO; 

// uncompress
using ICSharpCode.SharpZipLib.Zip;
using DbgLib;

// PE Bios : capsule
using System.Runtime.InteropServices;

namespace BIOS
{
	public partial class Bios
	{
		// Add for load and use dll
		[DllImport("kernel32")]
		public static extern IntPtr LoadLibrary(string libraryName);

		/// <summary>
		/// Releases a module handle obtained from LoadLibrary; the PE-info methods in uncompress.cs
		/// call it once they have read the exported strings.
		/// </summary>
		[DllImport("kernel32")]
		public static extern bool FreeLibrary(IntPtr hLibModule);

		/// <summary>
		/// CharSet.Ansi marshals procedureName as a single-byte string, which is the form
		/// GetProcAddress accepts for export names.
		/// </summary>
		[DllImport("kernel32", CharSet = CharSet.Ansi)]
		public static extern IntPtr GetProcAddress(IntPtr hwnd, string procedureName);

		//Specified the ftp src
        public string BriveriaFtp = "ftp.vendor.example/pub/files/";

        //AMI capsule file tag
        const string PEFileDLL = "PEFile.dll";

		/// <summary>
		/// Joins the tag, version and ".zip" with no separator, e.g. tag "ABC" and version "0401"
		/// give "ABC0401.zip", the same pattern the FTP methods build inline.
		/// </summary>
		public string getFileName(string fileTag, string version)
		{
			string fileName = "";

			fileName += fileTag;
			fileName += version;
			fileName += ".zip";
			
			return fileName;
		}

		//method : latestBiosVer()
		//description : returns the latest bios ver of the model
		//parameter :
		//            path - the path to the model on ftp server
		//return type : string
		//               latest bios vession of the model
		public string latestBiosVer(string path , string filetag)
		{
			// Holds the highest numeric version seen so far; starting at 0 means any match with a
			// larger number wins, and with no match ver stays "".
			ushort ushVersion = 0 ;
			string ver = "";
			string ftpPath = "";

			ftpPath += BriveriaFtp;        
			ftpPath += path;
			
            AswmEntDebug.WriteLine("<getBisoVer> " + ftpPath, DebugSource.Function);

			try
			{
				// ListDirectory returns one entry name per line, which the loop below reads until
				// ReadLine gives null.
				FtpWebRequest req = (FtpWebRequest)WebRequest.Create(new Uri("ftp://" + ftpPath));

				req.UseBinary = true;
				req.KeepAlive = true;
				req.Credentials = new NetworkCredential("anonymous", "user@vendor.example");
				req.Method = WebRequestMethods.Ftp.ListDirectory;
				WebResponse response = req.GetResponse();
				StreamReader streamreader = new System.IO.StreamReader(response.GetResponseStream());

				string FileName = streamreader.ReadLine(); 

				// check latest bios version
				while(FileName != null)
				{           
                    // A line counts if the tag appears anywhere in it, not only at the start.
                    if (FileName.IndexOf(filetag) >= 0)
					{
                        AswmEntDebug.WriteLine("<getBiosVer> " + FileName, DebugSource.Function);
						// Takes the four characters just before ".zip", e.g. "ABC0401.zip" has
						// length 11, so Substring(3,4) gives "0401"; a name shorter than eight
						// characters throws here.
						string strtemp = FileName.Substring(FileName.Length-8,4);
						// A non-numeric four-character field makes ushort.Parse throw, and the
						// catch then returns "" even if an earlier line had already matched.
						if(ushort.Parse(strtemp)>ushVersion)
						{
							ushVersion = ushort.Parse(strtemp);
							ver = strtemp;
						}
					}
					FileName = streamreader.ReadLine();
				}
				
				streamreader.Close();
				response.Close();
                AswmEntDebug.WriteLine("<getBisoVer> " + ver, DebugSource.Function);
				return ver;
			}
			catch(Exception e)
			{
                AswmEntDebug.WriteLine("<BIOS> " + e.Message, DebugSource.Function);
				return "";
			}
		}
		
		/// <summary>
		/// Performs the same listing scan as latestBiosVer, then sends a second request for the
		/// chosen archive's size. Both results go out through ref parameters, and the bool reports
		/// whether both requests succeeded. version_str is written only when a newer match is
		/// found, so with no match it keeps the caller's value.
		/// </summary>
		public bool latestBiosInfo(string path , string fileTag , ref string version_str ,ref UInt32 size)
		{
			ushort ushVersion = 0 ;
			string strSrcPath = "";

			strSrcPath += BriveriaFtp;        
			strSrcPath += path;

			try
			{
				FtpWebRequest req = (FtpWebRequest)WebRequest.Create(new Uri("ftp://" + strSrcPath));
				req.KeepAlive = true;
                req.UseBinary = true;
				req.Credentials = new NetworkCredential("anonymous", "user@vendor.example");
				req.Method = WebRequestMethods.Ftp.ListDirectory;
				FtpWebResponse response = (FtpWebResponse)req.GetResponse();
				StreamReader streamreader = new StreamReader(response.GetResponseStream());

				string strFileName = streamreader.ReadLine(); 

				// check latest bios version
				while(strFileName != null)
				{           
					//parse out bios file and version		
                    if (strFileName.IndexOf(fileTag) >=0)
					{
                        AswmEntDebug.WriteLine("<latestBiosInfo> " + strFileName, DebugSource.Function);
						string strtemp = strFileName.Substring(strFileName.Length-8,4);
						if(ushort.Parse(strtemp)>ushVersion)
						{
							ushVersion = ushort.Parse(strtemp);
							version_str = strtemp;
						}
					}
					strFileName = streamreader.ReadLine();
				}

				streamreader.Close();
				response.Close();
				// lantest bios version
                AswmEntDebug.WriteLine("<latestBiosInfo> version:" + version_str, DebugSource.Function);

				// get latest bios size
				string fileName = fileTag + version_str + ".zip";
        		AswmEntDebug.WriteLine("<latestBiosInfo> fileName:" + fileName, DebugSource.Function);

				// strSrcPath is followed directly by the file name, so path must end with '/' for
				// this address to point inside the directory.
				req = (FtpWebRequest)WebRequest.Create(new Uri("ftp://" + strSrcPath + fileName));
				req.KeepAlive = true;
				req.Method = WebRequestMethods.Ftp.GetFileSize;
				req.Credentials = new NetworkCredential("anonymous", "user@vendor.example");
				// For a GetFileSize request, ContentLength carries the server-reported file size,
				// cast to UInt32.
				size = (UInt32)req.GetResponse().ContentLength;
                AswmEntDebug.WriteLine("<latestBiosInfo> size:" + size.ToString(), DebugSource.Function);

				return true;
			}
			catch(Exception e)
			{
                AswmEntDebug.WriteLine("<latestBiosInfo> " + e.Message, DebugSource.Function);
				return false;
			}
        }

		/// <summary>
		/// Returns the archive size in bytes, or 0 on any failure, so a caller cannot tell a failed
		/// request from an empty file.
		/// </summary>
		public UInt32 getBiosSize(string ftpPath, string fileTag , string version )
		{
			string ftp = "";
			string fileName = fileTag + version + ".zip";
		
			ftp += BriveriaFtp;
			ftp += ftpPath;
			
			try
			{	
				// Get file size
				FtpWebRequest ftpongetsize = (FtpWebRequest)WebRequest.Create(new Uri("ftp://" + ftp + fileName ));
				ftpongetsize.Method = WebRequestMethods.Ftp.GetFileSize;
				ftpongetsize.Credentials = new NetworkCredential("anonymous", "user@vendor.example");
				ftpongetsize.KeepAlive = true;
				UInt32 size = (UInt32)ftpongetsize.GetResponse().ContentLength;
                AswmEntDebug.WriteLine("<downloadBios> size:" + size.ToString(), DebugSource.Function);
				return size;
			}
			catch(Exception e)
			{
                AswmEntDebug.WriteLine("<getBiosSize> " + e.Message, DebugSource.Function);
				return 0;
			}		
		}

		//method : downloadBios()
		//description : downlaod bios from ftp while displaying the progress
		//parameter :
		//             downloadPath - the localpath where the bios file going to be downloaded
		//             version      - bios version name 
		//return type : int
		//            the current percentage of download

		public int downloadBios(string downloadPath , string ftpPath , string fileTag , string version)
		{
			// percent is recomputed after each read and returned at the end; lastPercent only
			// limits logging to changes.
			int percent = 0 ,lastPercent = 0;

			string ftp = "";
			string fileName = fileTag + version + ".zip";
		
			ftp += BriveriaFtp;
			ftp += ftpPath;
            
			try
			{
				double size = 0;
				
				// Get file size
				FtpWebRequest ftpongetsize = (FtpWebRequest)WebRequest.Create(new Uri("ftp://" + ftp + fileName ));
				ftpongetsize.Method = WebRequestMethods.Ftp.GetFileSize;
                ftpongetsize.Credentials = new NetworkCredential("anonymous", "user@vendor.example");
				ftpongetsize.KeepAlive = true;
				int file_size = (int)ftpongetsize.GetResponse().ContentLength;
                AswmEntDebug.WriteLine("<downloadBios> size:" + file_size.ToString(), DebugSource.Function);
				// size is counted in whole BUFSIZE blocks using integer division, e.g. 10240 bytes
				// / 2048 = 5 blocks.
				size = file_size / BUFSIZE ;  

				FtpWebRequest ftpon = (FtpWebRequest)WebRequest.Create(new Uri("ftp://" + ftp + fileName ));
				ftpon.UseBinary = true;
				ftpon.Credentials = new NetworkCredential();
				ftpon.Method = WebRequestMethods.Ftp.DownloadFile;
				FtpWebResponse response = (FtpWebResponse)ftpon.GetResponse() ;

				// FileMode.Create overwrites any existing file of the same name in downloadPath.
				FileStream output = new FileStream(Path.Combine(downloadPath, fileName) , FileMode.Create);
			
				Stream responseStream = response.GetResponseStream();
							
				int readCount = 0;
				byte [] buffer = new byte[BUFSIZE];
			
				long total_size = 0;

				// The first chunk is read before the loop so the loop can write it and then read
				// the next chunk in one pass.
				readCount = responseStream.Read(buffer, 0, BUFSIZE);
				total_size += readCount;
			
				double blocksRead = total_size / BUFSIZE ;
				lastPercent = percent;
				// Uses long division for blocks read, e.g. 4096 bytes gives 2 blocks, and 2 / 5 *
				// 100 = 40 percent.
				percent = (int)(blocksRead / size * 100) ;
			
				if(percent != lastPercent )
				{
					lastPercent = percent;
				}

				while(readCount > 0)						
				{
					output.Write(buffer,0,readCount);
					readCount = responseStream.Read(buffer, 0, BUFSIZE);
					total_size += readCount;
				
					// Same calculation per chunk; e.g. once all 10240 bytes have been read, 5 / 5
					// * 100 = 100.
					percent = (int)(total_size/BUFSIZE/size*100) ;
				
					if(percent != lastPercent)
					{
						AswmEntDebug.WriteLine("<download> percentage " + percent.ToString() , DebugSource.Function);
						lastPercent = percent;					
					}
				}
				
				responseStream.Close();
				output.Close();
				response.Close();
				
				// Returns the last computed percentage, which reaches 100 only when the block
				// counts match as in the example above.
				return percent;
			}
			catch(Exception e)
			{
                AswmEntDebug.WriteLine("<BIOS> " + e.Message, DebugSource.Function);
				return 0;
			}
		}
		//method : ftpExist()
		//description : checks that the ftp src can be reached
		//parameter :
		//            ftp - the ftp src
		//return : true if the connection succeeds, false otherwise

		public bool ftpExist(string ftp)
		{
			try
			{
			    // Sends PWD as a cheap round trip: a response means the server accepted the
			    // anonymous login at that address.
			    FtpWebRequest ftpon = (FtpWebRequest)WebRequest.Create(new Uri("ftp://" + ftp));
			    ftpon.Credentials = new NetworkCredential("anonymous", "user@vendor.example");
			    ftpon.Method = WebRequestMethods.Ftp.PrintWorkingDirectory ;
			    ftpon.GetResponse().Close();
				    
    		    return true;
			}
			catch(Exception e)
			{
                AswmEntDebug.WriteLine("<BIOS >" + e.Message, DebugSource.Function);
    			return false;
			}
		}
	}

}
