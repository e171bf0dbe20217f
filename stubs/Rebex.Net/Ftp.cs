// Replacement for the Rebex.Net FTP client (a paid library) with only the members that Galrelia's
// Update.cs calls. It hands the work on to System.Net.FtpWebRequest: connect, login, change
// directory, list, binary or ASCII download with progress events and an asynchronous begin/end
// pair, abort and disconnect. A failing server call raises FtpException. File sizes come from the
// LIST line, because Mono's FtpWebRequest cannot ask for them (SIZE is sent in ASCII mode).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Rebex.Net
{
    public enum FtpState { Disconnected, Connected, Ready }

    public enum FtpTransferType { Ascii, Binary }

    public enum FtpTransferState { None, Downloading }

    public class FtpException : Exception
    {
        public FtpException(string message, Exception inner) : base(message, inner) { }
    }

    public class FtpTransferProgressEventArgs : EventArgs
    {
        public FtpTransferState State { get; internal set; }
        public long BytesTransfered { get; internal set; }
    }

    public delegate void FtpTransferProgressEventHandler(object sender, FtpTransferProgressEventArgs e);

    public class FtpItem
    {
        public string Name { get; internal set; }
        public long Size { get; internal set; }
        public bool IsFile { get; internal set; }
    }

    public class FtpList
    {
        private readonly List<FtpItem> _items = new List<FtpItem>();
        public int Count { get { return _items.Count; } }
        public FtpItem this[int index] { get { return _items[index]; } }
        internal void Add(FtpItem item) { _items.Add(item); }
    }

    public class Ftp
    {
        private string _host;
        private int _port;
        private NetworkCredential _credential;
        private string _path = "";
        private bool _binary;
        private volatile FtpWebRequest _transfer;

        public event FtpTransferProgressEventHandler TransferProgress;

        /// <summary>Timeout of each server call, in milliseconds.</summary>
        public int Timeout { get; set; } = 60000;

        public FtpState State { get; private set; }

        public void Connect(string host, int port)
        {
            try
            {
                // This only probes that the port accepts TCP and then closes it again. Unlike
                // Rebex, no FTP control session stays open, and each later call opens its own
                // connection because KeepAlive is off.
                using (TcpClient client = new TcpClient())
                {
                    if (!client.ConnectAsync(host, port).Wait(Timeout))
                        throw new TimeoutException("No answer from " + host);
                }
            }
            catch (Exception e)
            {
                throw new FtpException("Cannot connect to " + host + ":" + port, e);
            }
            _host = host;
            _port = port;
            _path = "";
            State = FtpState.Connected;
        }

        public void Login(string user, string password)
        {
            // Unlike a Rebex login, the user and password are checked by one PWD request on a
            // fresh connection and then sent again with every later request.
            _credential = new NetworkCredential(user, password);
            Call(Request("", WebRequestMethods.Ftp.PrintWorkingDirectory));
            State = FtpState.Ready;
        }

        public void ChangeDirectory(string directory)
        {
            // Unlike Rebex, no CWD command is sent: the new path is only tested by listing it and
            // is kept on this side, so "dir" after "a/" becomes "a/dir/".
            string path = _path + directory + "/";
            Call(Request(path, WebRequestMethods.Ftp.ListDirectory));
            _path = path;
        }

        public FtpList GetList()
        {
            FtpList list = new FtpList();
            string text = Call(Request(_path, WebRequestMethods.Ftp.ListDirectoryDetails));
            foreach (string line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // -rw-r--r-- 1 owner group 204800 Dec 14 10:04 name
                string[] f = line.Split(new[] { ' ' }, 9, StringSplitOptions.RemoveEmptyEntries);
                long size;
                // Only Unix-style lines with nine fields and a numeric fifth field become items,
                // so listings in other formats give an empty list.
                if (f.Length == 9 && long.TryParse(f[4], out size))
                    list.Add(new FtpItem { Name = f[8], Size = size, IsFile = f[0].StartsWith("-") });
            }
            return list;
        }

        public void SetTransferType(FtpTransferType type)
        {
            _binary = type == FtpTransferType.Binary;
        }

        public IAsyncResult BeginGetFile(string remotePath, string localPath, AsyncCallback callback, object state)
        {
            FtpWebRequest request = Request(_path + remotePath, WebRequestMethods.Ftp.DownloadFile);
            request.UseBinary = _binary;
            _transfer = request;
            Task<long> task = Task.Factory.StartNew(s => Download(request, localPath), state);
            if (callback != null)
                task.ContinueWith(t => callback(t));
            return task;
        }

        public long EndGetFile(IAsyncResult asyncResult)
        {
            try
            {
                return ((Task<long>)asyncResult).Result;
            }
            catch (AggregateException e)
            {
                throw e.InnerException is FtpException ? (FtpException)e.InnerException : new FtpException("Download failed", e.InnerException);
            }
        }

        /// <summary>Waits at most the given time for a running transfer to end.</summary>
        public void Flush(int timeout)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeout);
            while (_transfer != null && DateTime.Now < end)
                System.Threading.Thread.Sleep(10);
        }

        public void Abort()
        {
            FtpWebRequest transfer = _transfer;
            if (transfer != null)
                transfer.Abort();
        }

        public void Disconnect()
        {
            Abort();
            State = FtpState.Disconnected;
        }

        private long Download(FtpWebRequest request, string localPath)
        {
            long total = 0;
            try
            {
                using (WebResponse response = request.GetResponse())
                using (Stream input = response.GetResponseStream())
                using (FileStream output = File.Create(localPath))
                {
                    byte[] buffer = new byte[8192];
                    int n;
                    while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, n);
                        total += n;
                        if (TransferProgress != null)
                            TransferProgress(this, new FtpTransferProgressEventArgs { State = FtpTransferState.Downloading, BytesTransfered = total });
                    }
                }
            }
            catch (Exception e)
            {
                throw new FtpException("Download of " + request.RequestUri + " failed", e);
            }
            finally
            {
                _transfer = null;
            }
            if (TransferProgress != null)
                TransferProgress(this, new FtpTransferProgressEventArgs { State = FtpTransferState.None, BytesTransfered = total });
            return total;
        }

        private FtpWebRequest Request(string path, string method)
        {
            if (_host == null)
                throw new FtpException("Not connected", null);
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create("ftp://" + _host + ":" + _port + "/" + path);
            request.Method = method;
            request.Credentials = _credential;
            request.Timeout = Timeout;
            request.ReadWriteTimeout = Timeout;
            request.KeepAlive = false;
            return request;
        }

        private static string Call(FtpWebRequest request)
        {
            try
            {
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    return reader.ReadToEnd();
            }
            catch (Exception e)
            {
                throw new FtpException(request.Method + " " + request.RequestUri + " failed", e);
            }
        }
    }
}
