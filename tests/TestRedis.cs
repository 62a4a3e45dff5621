/*
 * Starts one redis-server child process the first time Port is read and waits until it accepts
 * connections. Point then writes that port into the CacheREDIS node of bin/ConnCfg.xml, creating
 * the file through TestDb.Create if it is missing. TestDb.Create rewrites the whole file, so Point
 * has to run again after each new database for the port to stay in it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;

namespace Norvivia.Tests
{
    /// <summary>
    /// One redis-server on a free port of 127.0.0.1 for the whole run. Point() writes that port into the
    /// CacheREDIS node of bin/ConnCfg.xml (TestDb.Create rewrites the file), so Redis tests are [Collection("Db")].
    /// </summary>
    public static class TestRedis
    {
        public static readonly int Port = Start();

        private static int Start()
        {
            // Binding to port 0 lets the OS pick a free port; the listener is stopped at once so
            // redis-server can bind the same number.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int nPort = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Process p = Process.Start(new ProcessStartInfo("redis-server", "--port " + nPort + " --bind 127.0.0.1 --save '' --daemonize no")
                { UseShellExecute = false, RedirectStandardOutput = true });
            // Kills the server when the domain unloads or the process exits; an exception from a
            // process that has already exited is swallowed.
            EventHandler stop = (s, e) => { try { p.Kill(); } catch { } };
            AppDomain.CurrentDomain.DomainUnload += stop;
            AppDomain.CurrentDomain.ProcessExit += stop;
            // Tries up to 100 connections 50 ms apart, about 5 s in all; if none succeeds the port
            // is still returned.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", nPort)) break;
                }
                catch (SocketException)
                {
                    Thread.Sleep(50);
                }
            }
            return nPort;
        }

        public static void Point()
        {
            TestSite.Init();
            string strFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin/ConnCfg.xml");
            if (!File.Exists(strFile)) TestDb.Create();
            XmlDocument doc = new XmlDocument();
            doc.Load(strFile);
            ((XmlElement)doc.SelectSingleNode("ROOT/CacheREDIS")).SetAttribute("port", Port.ToString());
            doc.Save(strFile);
        }
    }
}
