// Stand-in for the FTP client library that iDoctorFTPHelper imports (namespace iDoctorFTP).
// Only the members that the program calls; the FTP work is handed on to the NuGet package FluentFTP.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Authentication;
using System.Net.Sockets;
using FluentFTP;

namespace iDoctorFTP
{
    /// <summary>
    /// Maps the client calls onto FluentFTP. Connect builds an FtpClient from the properties: a
    /// port of 0 gives 990 for implicit TLS and 21 otherwise. It sends FluentFTP's log through Log
    /// to Output, and while GetListing runs, it also writes the "Listing:" lines to the caller's
    /// listener. The casts to FtpEncryptionMode and FtpDataType depend on these enums having
    /// FluentFTP's numbers. Streams from OpenRead and OpenWrite are wrapped so that disposing one
    /// closes the transfer.
    /// </summary>
    public enum EncryptMode { None = 0, Implicit = 1, Explicit = 2 }
    public enum FTPConnectionType { Active, Passive }
    public enum TransferType { ASCII = 0, Binary = 1 }
    public enum ListMethod { MLSD }

    public class SSLValidationEventArgs : EventArgs
    {
        public SslPolicyErrors PolicyErrors { get; internal set; }
        public bool Accept { get; set; }
    }

    public delegate void SSLValidationEventHandler(Control control, SSLValidationEventArgs e);

    // The program's trace: every line goes to every listener and is flushed at once.
    public static class Output
    {
        private static readonly List<TraceListener> s_listeners = new List<TraceListener>();

        public static void AddListener(TraceListener listener)
        {
            lock (s_listeners)
            {
                s_listeners.Add(listener);
            }
        }

        public static void WriteLine(string line)
        {
            lock (s_listeners)
            {
                foreach (TraceListener listener in s_listeners)
                {
                    listener.WriteLine(line);
                    listener.Flush();
                }
            }
        }

        // Flushes and closes every listener; the console's goes on, as Console.Out outlives it.
        public static void Close()
        {
            lock (s_listeners)
            {
                foreach (TraceListener listener in s_listeners)
                {
                    listener.Flush();
                    listener.Close();
                }
                s_listeners.RemoveAll(listener => !(listener is ConsoleTraceListener));
            }
        }
    }

    public class Control : IDisposable
    {
        private FtpClient m_client;
        private TraceListener m_listing;

        public NetworkCredential Credentials { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public EncryptMode EncryptionMode { get; set; }
        public SslProtocols SslProtocols { get; set; }
        public FTPConnectionType DataConnectionType { get; set; }
        public bool IsConnected
        {
            get { return m_client != null && m_client.IsConnected; }
        }

        public event SSLValidationEventHandler ValidateCertificate;

        public void Connect()
        {
            int port = Port != 0 ? Port : EncryptionMode == EncryptMode.Implicit ? 990 : 21;
            m_client = new FtpClient(Host, Credentials, port);
            m_client.Config.EncryptionMode = (FtpEncryptionMode)EncryptionMode;
            m_client.Config.SslProtocols = SslProtocols;
            m_client.Config.DataConnectionType = DataConnectionType == FTPConnectionType.Active ? FtpDataConnectionType.AutoActive : FtpDataConnectionType.AutoPassive;
            m_client.Config.LogHost = true;
            m_client.Config.LogUserName = true;
            m_client.LegacyLogger = Log;
            m_client.ValidateCertificate += (client, e) =>
            {
                SSLValidationEventArgs args = new SSLValidationEventArgs { PolicyErrors = e.PolicyErrors };
                ValidateCertificate?.Invoke(this, args);
                e.Accept = args.Accept;
                if (!e.Accept)
                {
                    Output.WriteLine("Status:   Certificate not accepted: " + e.PolicyErrors);
                }
            };
            m_client.Connect();
        }

        private void Log(FtpTraceLevel level, string message)
        {
            if (m_listing != null && message.StartsWith("Listing:"))
            {
                m_listing.WriteLine(message.Substring("Listing:".Length).TrimStart());
            }
            Output.WriteLine(message);
        }

        public void Execute(string command)
        {
            m_client.Execute(command);
        }

        public Stream OpenRead(string path, TransferType type)
        {
            return new TransferStream((FtpDataStream)m_client.OpenRead(path, (FtpDataType)type));
        }

        public Stream OpenWrite(string path, TransferType type)
        {
            return new TransferStream((FtpDataStream)m_client.OpenWrite(path, (FtpDataType)type));
        }

        public void ChangeDirectory(string path)
        {
            m_client.SetWorkingDirectory(path);
        }

        // Writes the listing of path to listener, one line an entry as the server sent it, then closes the listener.
        public void GetListing(string path, ListMethod method, TraceListener listener)
        {
            m_listing = listener;
            try
            {
                m_client.GetListing(path);
            }
            finally
            {
                m_listing = null;
                listener.Flush();
                listener.Close();
            }
        }

        public void Dispose()
        {
            if (m_client != null)
            {
                m_client.Dispose();
                m_client = null;
            }
        }

        // A data stream that finishes its transfer, reading the server's reply, when it is disposed.
        private class TransferStream : Stream
        {
            private readonly FtpDataStream m_data;
            private bool m_closed;

            public TransferStream(FtpDataStream data)
            {
                m_data = data;
            }

            public override bool CanRead => m_data.CanRead;
            public override bool CanSeek => false;
            public override bool CanWrite => m_data.CanWrite;
            public override long Length => m_data.Length;
            public override long Position
            {
                get { return m_data.Position; }
                set { throw new NotSupportedException(); }
            }

            public override void Flush() => m_data.Flush();
            public override int Read(byte[] buffer, int offset, int count) => m_data.Read(buffer, offset, count);
            public override void Write(byte[] buffer, int offset, int count) => m_data.Write(buffer, offset, count);
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();

            protected override void Dispose(bool disposing)
            {
                if (disposing && !m_closed)
                {
                    m_closed = true;
                    if (m_data.CanWrite && m_data.IsEncrypted)
                    {
                        // A TLS 1.3 server sends session tickets after the handshake, which an upload never reads, and a
                        // socket closed with unread data is reset: the server loses the end of the file. Read them first,
                        // with a receive timeout of 1 ms (the option's true).
                        m_data.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, true);
                        try
                        {
                            m_data.Read(new byte[1], 0, 1);
                        }
                        catch (IOException)
                        {
                        }
                    }
                    m_data.Close();
                }
                base.Dispose(disposing);
            }
        }
    }
}
