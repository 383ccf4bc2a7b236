using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace iDoctorFTPHelper.Tests
{
    public class CommandLineTests
    {
        [Fact]
        public void WrongNumberOfArgumentsPrintsTheUsage()
        {
            // Only two arguments, where a full run gives nine, so the helper prints its usage
            // text.
            string output = Programs.Helper("127.0.0.1", "21");
            Assert.Contains("Incorrect parameters supplied", output);
            Assert.Contains("4=GetListing,<path>,<outputfile>", output);
        }

        [Fact]
        public void MissingActionFileIsReported()
        {
            // The order is host, port, user, password, log file, encrypt, passive, ssl and action
            // file, as StandInServer.Run passes them.
            string output = Programs.Helper("127.0.0.1", "21", "u", "p", "ftp.log", "0", "1", "0", "/no/such/actions.txt");
            Assert.Contains("Inputfile not found!", output);
        }
    }

    public class PlainFtpTests : IClassFixture<StandInServer>
    {
        private const string Failed = "Connection failed or process file error!";
        private readonly StandInServer m_server;

        public PlainFtpTests(StandInServer server)
        {
            m_server = server;
        }

        /// <summary>
        /// Paths into the server's root folder, so a test can put files on the server or check them
        /// without going through FTP.
        /// </summary>
        private string Remote(string name) => Path.Combine(m_server.Root, name);

        private string Local(string name) => m_server.WorkFile(name);

        private static byte[] RandomBytes(int count)
        {
            byte[] bytes = new byte[count];
            Random.Shared.NextBytes(bytes);
            return bytes;
        }

        [Fact]
        public void ValidateConnectionLogsTheConversation()
        {
            // An action file with only action 2 makes the helper connect and log in without any
            // other work.
            m_server.Run("2");
            string log = m_server.Log;
            Assert.StartsWith("iDoctorFTPHelper log file", log);
            Assert.Contains("USER " + StandInServer.User, log);
            Assert.Contains("PASS ***", log);
            Assert.Contains("SITE NAMEFMT 1", log);
            Assert.DoesNotContain(StandInServer.Password, log);
        }

        [Fact]
        public void WrongOrEmptyPasswordFails()
        {
            // 530 is FTP's reply for a failed login. An empty password must fail as well.
            Assert.Contains(Failed, m_server.Run("2", password: "wrong"));
            Assert.Contains("530", m_server.Log);
            Assert.Contains(Failed, m_server.Run("2", password: ""));
        }

        [Fact]
        public void DownloadKeepsTheRemoteBytesInAsciiAndBinary()
        {
            File.WriteAllText(Remote("text.txt"), "first line\nsecond line\n");
            File.WriteAllBytes(Remote("data.bin"), RandomBytes(100000));
            // Each line is action, local path, remote path and transfer type (0 for ASCII, 1 for
            // binary). The second line quotes its local path and gives an absolute remote path, so
            // both forms are checked. Even the ASCII download must keep the "\n" bytes unchanged.
            m_server.Run($"0,{Local("text.txt")},text.txt,0\n0,\"{Local("data.bin")}\",/data.bin,1");
            Assert.Equal(File.ReadAllBytes(Remote("text.txt")), File.ReadAllBytes(Local("text.txt")));
            Assert.Equal(File.ReadAllBytes(Remote("data.bin")), File.ReadAllBytes(Local("data.bin")));
        }

        [Fact]
        public void UploadPutsTheLocalBytesOnTheServer()
        {
            File.WriteAllBytes(Local("up.bin"), RandomBytes(100000));
            m_server.Run($"1,{Local("up.bin")},up.bin,1");
            Assert.Equal(File.ReadAllBytes(Local("up.bin")), File.ReadAllBytes(Remote("up.bin")));
            // A local file that does not exist makes the helper print the exception's name.
            Assert.Contains("FileNotFoundException", m_server.Run($"1,{Local("no-up.bin")},no-up.bin,1"));
        }

        [Fact]
        public void ListingWritesOneMlsdLineAnEntryAndReplacesTheLastOne()
        {
            Directory.CreateDirectory(Remote("first"));
            File.WriteAllText(Remote("first/old.txt"), "x");
            Directory.CreateDirectory(Remote("second"));
            File.WriteAllText(Remote("second/new.txt"), "xyz");
            // Both listings write to the same file, so after the run it must hold only the second
            // folder's entries.
            m_server.Run($"4,/first,{Local("list.txt")}\n4,/second,{Local("list.txt")}");
            string[] lines = File.ReadAllLines(Local("list.txt"));
            Assert.Contains(lines, l => l.StartsWith("perm=") && l.Contains("size=3;type=file;") && l.EndsWith("; new.txt"));
            Assert.DoesNotContain(lines, l => l.Contains("old.txt"));
            // Every line must be an entry, so no status text may be mixed into the listing file.
            Assert.All(lines, l => Assert.Contains("type=", l));
        }

        [Fact]
        public void ChangeDirectoryResolvesLaterRelativePaths()
        {
            Directory.CreateDirectory(Remote("cwd"));
            File.WriteAllText(Remote("cwd/where.txt"), "in cwd");
            File.WriteAllText(Remote("where.txt"), "at the root");
            // After action 5, the relative name where.txt must resolve in /cwd and not in the
            // root, whose file has other text.
            m_server.Run($"5,/cwd\n0,{Local("where.txt")},where.txt,1");
            Assert.Equal("in cwd", File.ReadAllText(Local("where.txt")));
        }

        [Fact]
        public void ExecuteSendsTheCommandAndLogsTheReply()
        {
            // Action 6 sends the rest of the line as a raw command; 257 is the server's reply to a
            // successful MKD.
            m_server.Run("6,MKD made");
            Assert.True(Directory.Exists(Remote("made")));
            Assert.Contains("257 \"/made\"", m_server.Log);
        }

        [Fact]
        public void RunScriptSendsEachLineOrReportsAMissingScript()
        {
            File.WriteAllLines(Local("script.txt"), new[] { "MKD scripted1", "MKD scripted2" });
            // Action 3 sends each line of the script file as a command, in order.
            m_server.Run($"3,{Local("script.txt")}");
            Assert.True(Directory.Exists(Remote("scripted1")) && Directory.Exists(Remote("scripted2")));
            Assert.Contains("\"/scripted2\" created", m_server.Log);

            Assert.Contains("FileNotFoundException", m_server.Run($"3,{Local("no-script.txt")}"));
        }

        [Fact]
        public void ActiveDataConnectionsTransferAndList()
        {
            Directory.CreateDirectory(Remote("active"));
            File.WriteAllBytes(Remote("active/a.bin"), RandomBytes(5000));
            // Passive "0" asks for active data connections; the EPRT in the log shows that the
            // server connected back to the client.
            m_server.Run($"0,{Local("a.bin")},/active/a.bin,1\n4,/active,{Local("active.txt")}", passive: "0");
            Assert.Equal(File.ReadAllBytes(Remote("active/a.bin")), File.ReadAllBytes(Local("a.bin")));
            Assert.Contains(File.ReadAllLines(Local("active.txt")), l => l.EndsWith("; a.bin"));
            Assert.Contains("EPRT", m_server.Log);
        }

        [Fact]
        public void KeepAliveRunsEachNewActionFileUntilALineOf99()
        {
            string actions = Local("keep.txt");
            string log = Local("keep.log");
            File.WriteAllText(Remote("keep.txt"), "kept");
            File.WriteAllText(Local("keep-up.txt"), "uploaded");
            File.WriteAllText(actions, $"0,{Local("keep-down.txt")},keep.txt,1");
            // The tenth argument "1" keeps the helper running: it deletes each action file after
            // running it and waits for the next one. Standard output is read so that a full pipe
            // cannot block the helper.
            using (Process p = Programs.Start("src", "iDoctorFTPHelper.dll", new[] { "127.0.0.1", m_server.Port, StandInServer.User, StandInServer.Password, log, "0", "1", "0", actions, "1" }))
            {
                p.StandardOutput.ReadToEndAsync();
                WaitUntilDeleted(actions);
                Assert.Equal("kept", File.ReadAllText(Local("keep-down.txt")));

                WriteWhole(actions, $"1,{Local("keep-up.txt")},keep-up.txt,1");
                WaitUntilDeleted(actions);
                Assert.Equal("uploaded", File.ReadAllText(Remote("keep-up.txt")));
                Assert.Contains("STOR keep-up.txt", File.ReadAllText(log));
                // The log, read after the second file, must hold the STOR but no RETR from the
                // first file.
                Assert.DoesNotContain("RETR", File.ReadAllText(log));

                WriteWhole(actions, "99");
                // Waits up to 30 s for the "99" line to end the helper, and kills it otherwise so
                // that no process is left behind.
                bool ended = p.WaitForExit(30000);
                if (!ended)
                {
                    p.Kill();
                }
                Assert.True(ended);
                Assert.False(File.Exists(actions));
            }
        }

        private static void WriteWhole(string path, string text)
        {
            // Writing to a .tmp file and then moving it means the helper never reads a
            // half-written action file. The move works only because WaitUntilDeleted has already
            // seen the old file removed.
            File.WriteAllText(path + ".tmp", text);
            File.Move(path + ".tmp", path);
        }

        private static void WaitUntilDeleted(string path)
        {
            // Polls up to 300 times, 100 ms apart, so about 30 s in all.
            for (int i = 0; i < 300 && File.Exists(path); i++)
            {
                Thread.Sleep(100);
            }
            Assert.False(File.Exists(path));
        }
    }

    public class TlsTests
    {
        // Over 64 KiB: a TLS 1.3 upload closed with unread session tickets loses its end.
        private static readonly byte[] s_bytes = Enumerable.Range(0, 100000).Select(i => (byte)(i * 7)).ToArray();

        private static void UploadAndDownload(string mode, string encrypt, string ssl)
        {
            using (StandInServer server = new StandInServer(mode))
            {
                File.WriteAllBytes(server.WorkFile("up.bin"), s_bytes);
                // Uploads the data and then downloads the same remote file. The server's PEM is
                // passed on as SSL_CERT_FILE, so the helper can accept the self-signed
                // certificate.
                server.Run($"1,{server.WorkFile("up.bin")},tls.bin,1\n0,{server.WorkFile("down.bin")},tls.bin,1", encrypt, ssl: ssl, certFile: server.CertFile);
                Assert.Equal(s_bytes, File.ReadAllBytes(Path.Combine(server.Root, "tls.bin")));
                Assert.Equal(s_bytes, File.ReadAllBytes(server.WorkFile("down.bin")));
                Assert.Contains("PROT P", server.Log);
            }
        }

        [Fact]
        public void ImplicitTlsTransfers()
        {
            UploadAndDownload("implicit", "1", "3072");
        }

        [Fact]
        public void ExplicitTlsTransfers()
        {
            UploadAndDownload("explicit", "2", "0");
        }

        [Fact]
        public void CertificateThePlatformDoesNotTrustIsRefused()
        {
            using (StandInServer server = new StandInServer("explicit"))
            {
                // No certificate file is passed here, so the self-signed certificate fails
                // validation and the stub logs the chain error it was given.
                Assert.Contains("Connection failed or process file error!", server.Run("2", "2"));
                Assert.Contains("Certificate not accepted: RemoteCertificateChainErrors", server.Log);
            }
        }
    }
}
