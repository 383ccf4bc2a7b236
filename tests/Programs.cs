/*
 * Finds the repository root by walking up from the test binary folder to the one whose src folder
 * holds iDoctorFTPHelper.csproj. It expects each project's build output to sit at the same
 * relative path as the tests' own, and starts each dll through "dotnet" with standard output
 * redirected. StandInServer uses this to start the server, waits for its "listening" line, and
 * then runs the helper with nine arguments against it through Run. Dispose kills the server and
 * deletes both temporary folders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace iDoctorFTPHelper.Tests
{
    // Starts the built helper and the stand-in FTP server as processes, as their users start them.
    static class Programs
    {
        static readonly string s_root = FindRoot();
        /// <summary>
        /// The output path relative to the tests project, for example bin/Debug/&lt;framework&gt;,
        /// which is then reused under each project's folder.
        /// </summary>
        static readonly string s_output = Path.GetRelativePath(Path.Combine(s_root, "tests"), AppContext.BaseDirectory);

        static string FindRoot()
        {
            DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "src", "iDoctorFTPHelper.csproj")))
            {
                dir = dir.Parent;
            }
            return dir.FullName;
        }

        public static Process Start(string project, string dll, IEnumerable<string> args, string certFile = null)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(s_root, project, s_output, dll));
            foreach (string arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            // An SSL_CERT_FILE inherited from the test run is removed, so the only extra
            // certificate is the one passed in certFile.
            info.Environment.Remove("SSL_CERT_FILE");
            if (certFile != null)
            {
                info.Environment["SSL_CERT_FILE"] = certFile;
            }
            return Process.Start(info);
        }

        // Runs the helper to its end and returns what it printed.
        public static string Helper(params string[] args)
        {
            return Helper(null, args);
        }

        public static string Helper(string certFile, string[] args)
        {
            using (Process p = Start("src", "iDoctorFTPHelper.dll", args, certFile))
            {
                // The output is read asynchronously before waiting, so that a full pipe cannot
                // stop the child before it exits.
                Task<string> output = p.StandardOutput.ReadToEndAsync();
                // After 90 s the helper is killed, and whatever it printed up to then is returned.
                if (!p.WaitForExit(90000))
                {
                    p.Kill();
                }
                return output.Result;
            }
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port. The listener is stopped before the port is
            // returned, so the server binds it later.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    // The stand-in FTP server on a free port of 127.0.0.1, serving a new temporary folder.
    public sealed class StandInServer : IDisposable
    {
        public const string User = "tester";
        public const string Password = "s3cret";
        /// <summary>
        /// Field initializers run before the constructor body, so Port, Root and Work already hold
        /// values when the arguments are built.
        /// </summary>
        public readonly string Port = Programs.FreePort().ToString();
        public readonly string Root = Directory.CreateTempSubdirectory("ftproot").FullName;
        public readonly string Work = Directory.CreateTempSubdirectory("ftpwork").FullName;
        public readonly string CertFile;
        private readonly Process m_process;

        public StandInServer() : this(null)
        {
        }

        internal StandInServer(string tlsMode)
        {
            List<string> args = new List<string> { Port, User, Password, Root };
            if (tlsMode != null)
            {
                CertFile = Path.Combine(Work, "server.pem");
                args.Add(tlsMode);
                args.Add(CertFile);
            }
            m_process = Programs.Start("stubs/FtpServer", "FtpServer.dll", args);
            // Waits up to 60 s for the first line. A process that exits first gives null, and a
            // timeout throws through Result.
            string line = m_process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60)).Result;
            if (line == null || !line.Contains("listening"))
            {
                throw new InvalidOperationException("The stand-in server did not start");
            }
        }

        public string WorkFile(string name) => Path.Combine(Work, name);

        // Writes the action file and runs the helper on it; returns what it printed.
        public string Run(string actions, string encrypt = "0", string passive = "1", string ssl = "0", string password = Password, string certFile = null)
        {
            // Each run reuses actions.txt and ftp.log in the work folder, so Log reads the log
            // written by the latest run.
            File.WriteAllText(WorkFile("actions.txt"), actions);
            return Programs.Helper(certFile, new[] { "127.0.0.1", Port, User, password, WorkFile("ftp.log"), encrypt, passive, ssl, WorkFile("actions.txt") });
        }

        public string Log => File.ReadAllText(WorkFile("ftp.log"));

        public void Dispose()
        {
            // The server is stopped before the folders are deleted, so it no longer holds any of
            // their files.
            m_process.Kill();
            m_process.WaitForExit();
            m_process.Dispose();
            Directory.Delete(Root, true);
            Directory.Delete(Work, true);
        }
    }
}
