/*
 * Runs a batch of FTP actions from the command line. Main reads nine or ten positional arguments
 * into static fields, builds an FTPHelper and passes it to ProcessFile. ProcessFile connects, then
 * carries out each comma-separated line of an action file in order: download, upload, script,
 * listing, directory change, raw command or quit. FTPHelper holds the host, credentials,
 * encryption and TLS settings until Connect creates and configures a Control client, and its
 * transfer and command methods use that client. In keep-alive mode Main calls ProcessFile every 10
 * ms, and the action file is deleted after each pass so that a new file means new work, until an
 * Exit line sets m_quit.
 */
using System;
using System.IO;
using System.Net;
using iDoctorFTP;
using System.Net.Security;
using System.Security.Authentication;
using System.Threading.Tasks;
using System.Threading;
using System.Text.RegularExpressions;

namespace iDoctorFTPHelper
{
    /// <summary>
    /// Wraps one Control client. DownloadFile, UploadFile, ChangeDir, Execute and Connection all
    /// use m_cl directly, so they need a successful Connect first; before that m_cl is null.
    /// </summary>
    class FTPHelper : IDisposable
    {
        #region Fields
        protected string m_host;
        private int m_port;
        protected string m_user;
        protected string m_password;
        /// <summary>
        /// The parameterless constructor keeps this Tls12 default, while the five-argument
        /// constructor always overwrites it.
        /// </summary>
        protected SslProtocols m_sslProtocols = SslProtocols.Tls12;
        /// <summary>
        /// Besides being handed to the client, a value other than None makes Connect attach the
        /// certificate validation handler.
        /// </summary>
        protected EncryptMode m_mode;

        protected FTPConnectionType m_dataConnectionType;
        /// <summary>
        /// Created by Connect and reused for as long as it reports IsConnected.
        /// </summary>
        protected Control m_cl;
        #endregion
        #region Properties
        public string Host
        {
            get { return m_host; }
            set { m_host = value; }
        }
        public int Port
        {
            get { return m_port; }
            set { m_port = value; }
        }
        public string User
        {
            get { return m_user; }
            set { m_user = value; }
        }
        public string Password
        {
            get { return m_password; }
            set { m_password = value; }
        }
        public FTPConnectionType DataConnectionType
        {
            get { return m_dataConnectionType; }
            set { m_dataConnectionType = value; }
        }
        /// <summary>
        /// Read-only so callers can reach client features the helper does not wrap, such as
        /// GetListing in ProcessFile; it is null until Connect has run.
        /// </summary>
        public Control Connection
        {
            get { return m_cl; }
        }
        #endregion

        #region Constructor/Destructor
        public FTPHelper()
        {
        }
        /// <summary>
        /// protocol is the decimal value of an SslProtocols member as text, for example "768" gives
        /// Tls11. Any string not listed, including "0", null or one with spaces, gives
        /// SslProtocols.None.
        /// </summary>
        public FTPHelper(string host, string user, string password, EncryptMode mode, string protocol)
        {
            Host = host;
            User = user;
            Password = password;
            m_mode = mode;
            if (protocol == "12")
            {
                m_sslProtocols = SslProtocols.Ssl2;
            }
            else if (protocol == "48")
            {
                m_sslProtocols = SslProtocols.Ssl3;
            }
            else if (protocol == "192")
            {
                m_sslProtocols = SslProtocols.Tls;
            }
            else if (protocol == "768")
            {
                m_sslProtocols = SslProtocols.Tls11;
            }
            else if (protocol == "3072")
            {
                m_sslProtocols = SslProtocols.Tls12;
            }
            else
            {
                m_sslProtocols = SslProtocols.None;
            }
        }
        /// <summary>
        /// The finalizer reaches Dispose, so the client is released even when the helper is not
        /// used in a using block.
        /// </summary>
        ~FTPHelper()
        {
            Dispose();
        }
        #endregion

        #region Connect
        /// <summary>
        /// Returns false without a network attempt when Host, User or Password is null or empty.
        /// Any exception while building, connecting or sending the name-format command is logged
        /// and turned into false, so callers only see the boolean.
        /// </summary>
        public bool Connect()
        {
            if (string.IsNullOrEmpty(Host) || string.IsNullOrEmpty(User) || string.IsNullOrEmpty(Password))
            {
                return false;
            }
            try
            {
                // When a live client already exists, nothing is rebuilt and true is returned, so
                // changes to Host, Port or credentials made after the first connect take effect
                // only once the client disconnects.
                if (m_cl == null || !m_cl.IsConnected)
                {
                    m_cl = new Control();
                    m_cl.Credentials = new NetworkCredential(User, Password);
                    m_cl.Host = Host;
                    m_cl.Port = Port;
                    m_cl.EncryptionMode = m_mode;
                    m_cl.SslProtocols = m_sslProtocols;
                    // Without encryption there is no certificate to check, so the handler is
                    // attached only for the encrypted modes.
                    if (m_mode != EncryptMode.None)
                    {
                        m_cl.ValidateCertificate += OnValidateCertificate;
                    }
                    // DataConnectionType is copied at creation time; the Program sets it before
                    // the first Connect for this reason.
                    m_cl.DataConnectionType = DataConnectionType;
                    m_cl.Connect();
                    // Set name format is to be able to specify library or folder name when doing a GetListing
                    m_cl.Execute("SITE NAMEFMT 1");
                }
            }
            catch (Exception ex)
            {
                Output.WriteLine(ex.ToString());
                return false;
            }
            return true;
        }
        #endregion
        #region OnValidateCertificate
        private static void OnValidateCertificate(Control control, SSLValidationEventArgs e)
        {
            // How to validate the certificate is specific to your needs.
            // Here we accept it only when the platform's chain and host name checks report no errors.
            e.Accept = e.PolicyErrors == SslPolicyErrors.None;
        }
        #endregion

        #region Download
        /// <summary>
        /// type must be the integer value of a TransferType as text; a non-numeric value makes
        /// int.Parse throw FormatException. File.Create truncates an existing local file. The
        /// remote stream is copied in 8 KB chunks until Read returns 0. Nothing is caught here, so
        /// a failure propagates to the caller, and a normal return is always true.
        /// </summary>
        public bool DownloadFile(string localfile, string remotefile, string type)
        {
            using (Stream stream = m_cl.OpenRead(remotefile, (TransferType)int.Parse(type)))
            {
                using (FileStream fs = File.Create(localfile))
                {
                    byte[] buffer = new byte[8 * 1024];
                    int count;
                    while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        fs.Write(buffer, 0, count);
                    }
                    fs.Flush();
                    stream.Flush();
                }
            }
            return true;
        }
        #endregion
        #region Upload
        /// <summary>
        /// The method has no await, so it runs synchronously. Exceptions from parsing type or
        /// opening either stream are not caught below and surface only when the caller reads
        /// Result, wrapped in an AggregateException. FileShare.None keeps other processes from
        /// opening the local file during the copy.
        /// </summary>
        public async Task<bool> UploadFile(string localFile, string remotefile, string type)
        {
            using FileStream fs = new FileStream(localFile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.None, 8 * 1024, true);
            using (Stream s = m_cl.OpenWrite(remotefile, (TransferType)int.Parse(type)))
            {
                try
                {
                    Task t = fs.CopyToAsync(s);
                    // Wait blocks until the copy ends and rethrows a copy failure, which the catch
                    // below logs before returning false.
                    t.Wait();
                    while (t.Status != TaskStatus.RanToCompletion)
                    {
                        Thread.Sleep(10);
                    }
                    t.Dispose();
                    s.Flush();
                    fs.Flush();
                    s.Dispose();
                    fs.Dispose();
                }
                catch (Exception ex)
                {
                    Output.WriteLine(ex.ToString());
                    return false;
                }
                return true;
            }
        }
        #endregion

        #region Dispose
        /// <summary>
        /// Does nothing when Connect never created a client, so calling it on an unconnected helper
        /// does not throw.
        /// </summary>
        public void Dispose()
        {
            if (m_cl != null)
            {
                m_cl.Dispose();
            }
        }
        #endregion

        #region ChangeDir
        public void ChangeDir(string path)
        {
            // Relative paths resolve against the client's current remote directory, which persists
            // between calls on the same connection.
            m_cl.ChangeDirectory(path);
        }
        #endregion

        #region Execute
        public void Execute(string cmd)
        {
            // Sends cmd as a raw command over the open connection; ProcessFile uses this for both
            // script lines and the Execute action.
            m_cl.Execute(cmd);
        }
        #endregion
    }

    /// <summary>
    /// Keeps all parsed arguments and action-line parameters in static fields shared by Main and
    /// ProcessFile.
    /// </summary>
    class Program
    {
        #region Fields
        static string m_host;
        static int m_port;
        static string m_user;
        static string m_pass;
        static string m_logfile;
        /// <summary>
        /// "0" selects an active data connection; any other value, including "1", selects passive.
        /// </summary>
        static string m_passive;
        /// <summary>
        /// Kept as text and passed unchanged to the FTPHelper constructor, which maps it to an
        /// SslProtocols value.
        /// </summary>
        static string m_sslProtocol;
        static string m_actionfile;
        static string m_localfile;
        static string m_remotefile;
        static string m_script;
        static string m_path;
        static string m_outputFile;
        static string m_cmd;
        /// <summary>
        /// Action-line fields persist across lines and passes. A line that omits a field reuses the
        /// previous line's value, or null on the first line, in which case int.Parse(null) in the
        /// transfer methods throws.
        /// </summary>
        static string m_transferType;

        static EncryptMode m_encryptMode = EncryptMode.None;
        static FTPAction m_action = FTPAction.DownloadFile;
        /// <summary>
        /// Only the exact string "1" turns keep-alive on; with nine arguments it stays null and
        /// every comparison against "1" is false.
        /// </summary>
        static string m_keepAlive;

        /// <summary>
        /// Set only by the Exit action, which ends the keep-alive loop in Main.
        /// </summary>
        static bool m_quit = false;
        #endregion

        #region Main
        /// <summary>
        /// Any failure, from bad arguments to a failed pass, ends up in the single catch at the
        /// bottom, so the process logs the exception and returns normally rather than crashing.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                // Added before argument checking so that the usage text and errors reach the
                // console.
                Output.AddListener(new System.Diagnostics.ConsoleTraceListener());

                // Arguments are positional: host, port, user, password, log file, encrypt mode,
                // passive flag, SSL protocol and action file, with an optional tenth keep-alive
                // flag.
                if (args.Length == 9 || args.Length == 10)
                {
                    int count = 0;
                    m_host = args[count++];
                    // A non-numeric port or encrypt mode makes int.Parse throw, which reaches the
                    // outer catch like any other argument error.
                    m_port = int.Parse(args[count++]);
                    m_user = args[count++];
                    m_pass = args[count++];
                    m_logfile = args[count++];
                    m_encryptMode = (EncryptMode)int.Parse(args[count++]);
                    m_passive = args[count++];
                    m_sslProtocol = args[count++];
                    m_actionfile = args[count++];
                    if (args.Length == 10)
                    {
                        m_keepAlive = args[count++];
                    }
                }
                else
                {
                    string error = "Incorrect parameters supplied. Expected: <hostname> <port> <user> <password> <logfile> <encryptmode> <passive> <sslprotocol> <inputfile> <keepalive - optional>";
                    Output.WriteLine(error);
                    Output.WriteLine("<hostname> system name or IP address");
                    Output.WriteLine("<port> 0 to automatically determine based on encryptmode or the actual port number");
                    Output.WriteLine("<user> user name");
                    Output.WriteLine("<password> password for the user");
                    Output.WriteLine("<logfile> results of the FTP transaction");
                    Output.WriteLine("<encryptmode> 0=none, 1=implicit, 2=explicit (doesn't work on IBM i)");
                    Output.WriteLine("<passive> 0=active(not recommended), 1=passive");
                    Output.WriteLine("<sslprotocol> 0=none, 12=Ssl2, 48=Ssl3, 192=Tls, 768=Tls11, 3072=Tls12");
                    Output.WriteLine("<inputfile> This text file shall contain the following format on each line:");
                    Output.WriteLine("<action> <actionparms>");
                    Output.WriteLine("0=DownloadFile,<localfile>,<remotefile>,<transfer type>");
                    Output.WriteLine("1=UploadFile,<localfile>,<remotefile>,<transfer type>");
                    Output.WriteLine("2=ValidateConnection");
                    Output.WriteLine("3=RunScript,<scriptfile>");
                    Output.WriteLine("4=GetListing,<path>,<outputfile>");
                    Output.WriteLine("5=CWD,<path>");
                    Output.WriteLine("6=Execute,<command to execute>");
                    Output.WriteLine("99=quit (if using keep alive mode)");
                    Output.WriteLine("<keepalive - optional> 0 or 1 if keep alive mode is to be used.  This keeps the connection active until the inputfile is modified to contains 99");
                    // Thrown after printing the usage so the outer catch logs it and Main ends.
                    throw new InvalidOperationException(error);
                }

                // A missing action file at start-up is an error, unlike inside ProcessFile, where
                // a missing file just means there is nothing to do.
                if (!File.Exists(m_actionfile))
                {
                    string error = "Inputfile not found!";
                    Output.WriteLine(error);
                    throw new InvalidOperationException(error);
                }

                // The using block disposes the helper, and with it the client, on both normal and
                // exceptional exit.
                using (FTPHelper ftp = new FTPHelper(m_host, m_user, m_pass, m_encryptMode, m_sslProtocol))
                {
                    ftp.Port = m_port;
                    if (m_passive == "0")
                    {
                        ftp.DataConnectionType = FTPConnectionType.Active;
                    }
                    else
                    {
                        ftp.DataConnectionType = FTPConnectionType.Passive;
                    }
                    // The first pass must succeed even in keep-alive mode; a failed connect or
                    // upload aborts the run.
                    if (!ProcessFile(ftp))
                    {
                        string error = "Connection failed or process file error!";
                        Output.WriteLine(error);
                        throw new InvalidOperationException(error);
                    }
                    if (m_keepAlive == "1")
                    {
                        // ProcessFile returns true at once while no action file exists, so this
                        // loop polls every 10 ms until the caller writes a new file or an Exit
                        // line sets m_quit.
                        do
                        {
                            // Thread.Sleep to conserve CPU
                            Thread.Sleep(10);
                            if (!ProcessFile(ftp))
                            {
                                string error = "Connection failed or process file error!";
                                Output.WriteLine(error);
                                throw new InvalidOperationException(error);
                            }
                        } while (!m_quit);
                    }
                }
            }
            catch (Exception ex)
            {
                // In keep-alive mode the action file is deleted here so its absence signals the
                // failure to whoever writes it; a failed delete is logged and followed by a
                // one-second pause.
                Output.WriteLine(ex.ToString());
                if (m_keepAlive == "1")
                {
                    try
                    {
                        // Only delete action file if there was an error so the iSeries knows something is wrong.
                        // On next call by the iSeries it will restart the connection.
                        File.Delete(m_actionfile);
                    }
                    catch (Exception ex2)
                    {
                        Output.WriteLine("156-Can't delete " + m_actionfile + ex2.ToString());
                        Thread.Sleep(1000);
                    }
                }
            }
        }
        #endregion

        #region ProcessFile
        /// <summary>
        /// Returns true when there is no action file, after a full pass, or after an Exit line.
        /// Returns false when Connect fails, the action file cannot be opened within the retry
        /// limit, or an upload fails. Other exceptions, such as a bad action code or a failed
        /// download, propagate to Main.
        /// </summary>
        static private bool ProcessFile(FTPHelper ftp)
        {
            // Check if the ActionFile exists
            if (!File.Exists(m_actionfile))
            {
                return true;
            }

            // Generate log file for FTP results
            Stream ls = File.Create(m_logfile);
            if (ls != null) Output.AddListener(new System.Diagnostics.TextWriterTraceListener(ls));
            Output.WriteLine("iDoctorFTPHelper log file");

            if (ftp.Connect())
            {
                string line;
                // Each match is one CSV field, optionally preceded by its comma; a quoted field
                // may contain commas and doubled quotes. For 0,"C:\a,b.txt",/x/y,1 the matches
                // clean up to 0, C:\a,b.txt, /x/y and 1. An empty line yields one empty field,
                // which int.Parse rejects.
                Regex r = new Regex("(?:^|,)(\"(?:[^\"]+|\"\")*\"|[^,]*)", RegexOptions.Compiled);
                StreamReader sr = null;
                int openCount = 0;
                // The file may still be locked by its writer, so opening is retried every 5 ms.
                // openCount counts nominal milliseconds and passes 60000 after 12001 failures, so
                // the give-up point is at least 60 seconds.
                while (true)
                {
                    try
                    {
                        sr = new StreamReader(m_actionfile);
                    }
                    catch (Exception ex)
                    {
                        Thread.Sleep(5);
                        openCount += 5;
                        if (openCount > 60000)
                        {
                            Output.WriteLine("Failed to read inputFile" + ex.ToString());
                            return false;
                        }
                        continue;
                    }
                    break;
                }

                try
                {
                    while ((line = sr.ReadLine()) != null)
                    {
                        int pcount = 0;
                        foreach (Match match in r.Matches(line))
                        {
                            string parm = match.Value.TrimStart(new char[] { ',' });
                            // Every quote character is removed, so a doubled quote inside a field
                            // disappears rather than becoming a single quote.
                            parm = parm.Replace("\"", string.Empty).Trim();
                            // parm now cleaned up and ready to process
                            if (pcount == 0)
                            {
                                // The first field selects the action; an undefined number still
                                // casts and then matches no branch below, so its line does
                                // nothing.
                                m_action = (FTPAction)int.Parse(parm);
                            }
                            else
                            {
                                // Fields beyond the count each action uses are read but ignored.
                                if (m_action == FTPAction.UploadFile || m_action == FTPAction.DownloadFile)
                                {
                                    if (pcount == 1)
                                    {
                                        m_localfile = parm;
                                    }
                                    else if (pcount == 2)
                                    {
                                        m_remotefile = parm;
                                    }
                                    else
                                    {
                                        if (pcount == 3)
                                        {
                                            m_transferType = parm;
                                        }
                                    }
                                }
                                else if (m_action == FTPAction.RunScript)
                                {
                                    if (pcount == 1)
                                    {
                                        m_script = parm;
                                    }
                                }
                                else if (m_action == FTPAction.GetListing)
                                {
                                    if (pcount == 1)
                                    {
                                        m_path = parm;
                                    }
                                    else if (pcount == 2)
                                    {
                                        m_outputFile = parm;
                                    }
                                }
                                else if (m_action == FTPAction.ChangeDirectory)
                                {
                                    if (pcount == 1)
                                    {
                                        m_path = parm;
                                    }
                                }
                                else if (m_action == FTPAction.Execute)
                                {
                                    if (pcount == 1)
                                    {
                                        m_cmd = parm;
                                    }
                                }
                            }
                            pcount++;
                        }
                        // Dispatch happens only after every field of the line has been parsed.
                        if (m_action == FTPAction.DownloadFile)
                        {
                            // The boolean result is not checked; a failure surfaces only as an
                            // exception, which leaves ProcessFile with the reader closed by the
                            // finally below.
                            ftp.DownloadFile(m_localfile, m_remotefile, m_transferType);
                        }
                        else if (m_action == FTPAction.UploadFile)
                        {
                            // Result blocks until the upload finishes. False stops the pass at
                            // once, so later lines in the file are not run.
                            if (!ftp.UploadFile(m_localfile, m_remotefile, m_transferType).Result)
                            {
                                return false;
                            }
                        }
                        else if (m_action == FTPAction.ValidateConnection)
                        {
                            // Actually did this above.  We got here and stayed connected!
                        }
                        else if (m_action == FTPAction.RunScript)
                        {
                            // Each line of the script file is sent as a raw command in file order;
                            // an exception on any line stops the rest.
                            foreach (string cmd in File.ReadAllLines(m_script))
                            {
                                ftp.Execute(cmd);
                            }
                        }
                        else if (m_action == FTPAction.GetListing)
                        {
                            // Delete the outputfile to keep from appending to an already existing output file
                            while (true)
                            {
                                // File.Delete does not throw for a missing file, so this loop
                                // repeats only while the output file is locked, and it retries
                                // every 10 ms with no limit.
                                try
                                {
                                    File.Delete(m_outputFile);
                                    break;
                                }
                                catch
                                {
                                    Output.WriteLine("275-Can't delete " + m_outputFile);
                                    Thread.Sleep(10);
                                }
                            }
                            // The MLSD listing is written through a trace listener opened on the
                            // output file path.
                            ftp.Connection.GetListing(m_path, ListMethod.MLSD, new System.Diagnostics.TextWriterTraceListener(m_outputFile));
                        }
                        else if (m_action == FTPAction.ChangeDirectory)
                        {
                            ftp.ChangeDir(m_path);
                        }
                        else if (m_action == FTPAction.Execute)
                        {
                            ftp.Execute(m_cmd);
                        }
                        else if (m_action == FTPAction.Exit)
                        {
                            // The reader is closed first so the action file is no longer held open
                            // by this process when it is deleted. Deletion is retried without
                            // limit, and the early return skips the directory reset and disposal
                            // below; the finally still closes the reader again.
                            m_quit = true;
                            sr.Close();
                            while (true)
                            {
                                try
                                {
                                    File.Delete(m_actionfile);
                                    break;
                                }
                                catch
                                {
                                    Output.WriteLine("243-Can't delete " + m_actionfile);
                                    Thread.Sleep(10);
                                }
                            }
                            return true;
                        }
                    }
                    // The remote directory is reset to the root so the next pass on a kept-alive
                    // connection starts from a known location.
                    ftp.ChangeDir("/");
                    if (m_keepAlive != "1")
                    {
                        ftp.Dispose();
                    }
                }
                finally
                {
                    // Runs on every exit from the loop above, including the early returns for a
                    // failed upload and for Exit.
                    sr.Close();
                }
                Output.Close();
                // After a kept-alive pass the file is deleted so the next poll finds nothing until
                // a new one is written. A failed delete is only logged, which means the same file
                // is processed again on the next poll.
                if (m_keepAlive == "1")
                {
                    try
                    {
                        File.Delete(m_actionfile);
                    }
                    catch
                    {
                        Output.WriteLine("303-Can't delete " + m_actionfile);
                    }
                }
            }
            else
            {
                // Main treats this as fatal for both the first pass and keep-alive passes.
                return false;
            }
            return true;
        }
        #endregion
    }
}
