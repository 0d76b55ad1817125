/*
 * Init binds the listener and starts a background thread that accepts clients. Each client is
 * added to the shared _clients list and then served on its own background thread, and HasClient
 * reads the list's count. _clients is touched only under its own lock. ReceivedEvent and
 * ConnectedEvent handlers run on the client threads, not the thread that called Init.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using PelteTor.Chroma.Models;
using PelteTor.Logger;

namespace PelteTor.Modules
{
    /// <summary>
    /// The command server: TCP on 127.0.0.1, port ProChromSysCfg.ServerPort. One command per line: the code, one space,
    /// then the argument text; each line is answered "OK &lt;code&gt;" once taken. A client connecting or leaving raises
    /// ConnectedEvent with CMssCN.
    /// </summary>
    public class ProServer
    {
        private TcpListener _listener;
        private readonly List<TcpClient> _clients = new List<TcpClient>();

        public event Func<string, object, bool> ReceivedEvent;
        public event Func<string, object, bool> ConnectedEvent;

        public void Init()
        {
            var port = ProChromCfg.GetInstance().SysCfg.ServerPort;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Log.Info($"[ProServer] listening on 127.0.0.1:{port}");
            // Background threads do not keep the process alive after the foreground threads exit.
            new Thread(Accept) { Name = "ProServer", IsBackground = true }.Start();
        }

        public bool HasClient()
        {
            lock (_clients)
            {
                return _clients.Count > 0;
            }
        }

        private void Accept()
        {
            while (true)
            {
                var client = _listener.AcceptTcpClient();
                lock (_clients)
                {
                    _clients.Add(client);
                }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            // Raised before any line is read, on this client's thread.
            ConnectedEvent?.Invoke("CMssCN", "Connected");
            try
            {
                using (var stream = client.GetStream())
                using (var reader = new StreamReader(stream))
                using (var writer = new StreamWriter(stream) { AutoFlush = true })
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        line = line.Trim();
                        if (line.Length == 0)
                        {
                            continue;
                        }
                        // The line is split only at the first space, after trimming: "RUN a b"
                        // gives command "RUN" and argument "a b", and a line with no space gives
                        // an empty argument.
                        var space = line.IndexOf(' ');
                        var cmd = space < 0 ? line : line.Substring(0, space);
                        var arg = space < 0 ? "" : line.Substring(space + 1);
                        // The handler's return value is ignored, so the reply is sent regardless
                        // of what the handler returns.
                        ReceivedEvent?.Invoke(cmd, arg);
                        writer.WriteLine("OK " + cmd);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("[ProServer] " + ex.Message);
            }
            // Runs after a normal close or an exception, so the client leaves the list either way
            // before the disconnect is reported.
            lock (_clients)
            {
                _clients.Remove(client);
            }
            ConnectedEvent?.Invoke("CMssCN", "Disconnected");
        }
    }
}
