using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace BIOS.Tests
{
    // vsftpd on 127.0.0.1 and a free port, serving the folder Root to anonymous users
    public sealed class FtpServer : IDisposable
    {
        private readonly string work = Directory.CreateTempSubdirectory("ftp").FullName;
        private readonly Process process;
        public readonly string Root;
        public readonly int Port = freePort();

        public FtpServer()
        {
            Root = Directory.CreateDirectory(Path.Combine(work, "root")).FullName;
            // An empty folder handed to vsftpd as its secure_chroot_dir.
            string empty = Directory.CreateDirectory(Path.Combine(work, "empty")).FullName;
            string conf = Path.Combine(work, "vsftpd.conf");
            File.WriteAllText(conf, "listen=YES\n");

            process = Process.Start("/usr/sbin/vsftpd", new[] { conf, "-olisten_address=127.0.0.1", "-olisten_port=" + Port,
                "-oanonymous_enable=YES", "-oanon_root=" + Root, "-osecure_chroot_dir=" + empty });
            // Polls up to 100 times with 100 ms waits, about 10 seconds, retrying on each refused
            // connection.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", Port))
                        return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            // A throwing constructor gets no Dispose from the caller, so the process and folder
            // are cleaned up here first.
            Dispose();
            throw new InvalidOperationException("vsftpd did not start");
        }

        // a port that nothing listens on
        public static int freePort()
        {
            // Port 0 makes the OS pick a free port; the listener is stopped again so the port can
            // be bound by the caller.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree, and WaitForExit lets the folder be deleted
            // after.
            process.Kill(true);
            process.WaitForExit();
            Directory.Delete(work, true);
        }
    }
}
