/*
 * Starts the site in two child processes, fastcgi-mono-server4 and nginx in front of it, on two
 * distinct loopback ports. The web root is assembled with ln symlinks in a per-instance temp
 * directory. The constructor does all setup and starts both servers; Url is valid as soon as it
 * returns. Send retries while the site is not yet answering. Dispose must be called to stop both
 * processes and remove the temp directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Norvivia.Tests
{
    /// <summary>
    /// The site served as the start command serves it (fastcgi-mono-server4 behind nginx, 127.0.0.1, free
    /// ports), over a temporary web root holding links to every entry of site/ plus the pages of tests/site/.
    /// Given strDb, the site runs on that database file and on the tests' own Config/ (the tests may change it).
    /// </summary>
    public class StartedSite : IDisposable
    {
        /// <summary>
        /// A fresh GUID per instance keeps concurrent or leftover sites from sharing a directory.
        /// </summary>
        private readonly string strRoot = Path.Combine(Path.GetTempPath(), "norvivia-site-" + Guid.NewGuid().ToString("N"));
        private readonly Process pFcgi, pNginx;
        private readonly string strUrl;

        public StartedSite(string strDb = null)
        {
            // Climbs four levels from the test output directory to the repository top, which holds
            // site/ and tests/site/.
            string strTop = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
            string strWeb = Path.Combine(strRoot, "web");
            Directory.CreateDirectory(strWeb);
            foreach (string s in Directory.GetFileSystemEntries(Path.Combine(strTop, "site")))
            {
                // When a database is given, site/App_Data and site/Config are not linked, because
                // replacements are linked below.
                if (strDb == null || Path.GetFileName(s) != "App_Data" && Path.GetFileName(s) != "Config")
                    Process.Start("ln", "-s \"" + s + "\" \"" + strWeb + "\"").WaitForExit();
            }
            if (strDb != null)
            {
                Directory.CreateDirectory(strWeb + "/App_Data");
                // The given database file appears to the site as App_Data/norvivia.db.
                Process.Start("ln", "-s \"" + strDb + "\" \"" + strWeb + "/App_Data/norvivia.db\"").WaitForExit();
                Process.Start("ln", "-s \"" + AppDomain.CurrentDomain.BaseDirectory + "Config\" \"" + strWeb + "\"").WaitForExit();
            }
            // Test pages are copied, not linked, next to the linked site entries.
            foreach (string s in Directory.GetFiles(Path.Combine(strTop, "tests/site")))
                File.Copy(s, Path.Combine(strWeb, Path.GetFileName(s)));

            // Each port is found by a separate bind-and-release, so the loop redraws until the two
            // differ.
            int nPort = FreePort(), nFcgi = FreePort();
            while (nFcgi == nPort) nFcgi = FreePort();
            // Pid, temp and body paths are placed under the temp root, so nginx writes nothing
            // outside it. PATH_INFO is cleared, and SCRIPT_FILENAME is built from the document
            // root.
            File.WriteAllText(strRoot + "/nginx.conf", "master_process off; pid " + strRoot + "/nginx.pid; events { }\n" +
                "http { access_log off; client_body_temp_path " + strRoot + "/body; fastcgi_temp_path " + strRoot + "/fcgi;\n" +
                " server { listen 127.0.0.1:" + nPort + "; root " + strWeb + "; location / { fastcgi_pass 127.0.0.1:" + nFcgi +
                "; include /etc/nginx/fastcgi_params; fastcgi_param PATH_INFO \"\"; fastcgi_param SCRIPT_FILENAME $document_root$fastcgi_script_name; } } }\n");
            ProcessStartInfo fcgi = Quiet("fastcgi-mono-server4", "/applications=/:" + strWeb + "/ /socket=tcp:127.0.0.1:" + nFcgi);
            // MONO_IOMAP=all makes Mono ignore case differences in file paths.
            fcgi.EnvironmentVariables["MONO_IOMAP"] = "all";
            pFcgi = Process.Start(fcgi);
            // With "daemon off" and master_process off, nginx stays the started process, so
            // killing it stops the server.
            pNginx = Process.Start(Quiet("nginx", "-e " + strRoot + "/error.log -c " + strRoot + "/nginx.conf -g \"daemon off;\""));
            strUrl = "http://127.0.0.1:" + nPort;
        }

        public string Url
        {
            get { return strUrl; }
        }

        private static ProcessStartInfo Quiet(string strFile, string strArgs)
        {
            // Output is redirected so server logging does not reach the test console.
            return new ProcessStartInfo(strFile, strArgs) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        }

        private static int FreePort()
        {
            // Binding to port 0 lets the OS pick a free loopback port, which is read and released
            // at once.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int n = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return n;
        }

        /// <summary>
        /// GET, or POST of strBody with the headers "name: value"; waits while the site comes up
        /// </summary>
        public string Send(string strPath, string strBody, params string[] arrHeaders)
        {
            // A new WebClient is built on every attempt, so the headers are added again each time.
            for (int i = 0; ; i++)
            {
                WebClient wc = new WebClient { Encoding = Encoding.UTF8 };
                foreach (string h in arrHeaders) wc.Headers.Add(h);
                try
                {
                    return strBody == null ? wc.DownloadString(strUrl + strPath) : wc.UploadString(strUrl + strPath, strBody);
                }
                catch (WebException ex)
                {
                    HttpWebResponse res = ex.Response as HttpWebResponse;
                    // Retries on failures with no HTTP response (nothing listening yet) and on 502
                    // from nginx before Mono answers. Any other status is rethrown at once, and
                    // the loop gives up after 61 attempts 500 ms apart, about 30 seconds.
                    if (i == 60 || res != null && res.StatusCode != HttpStatusCode.BadGateway) throw;
                    Thread.Sleep(500);
                }
            }
        }

        public void Dispose()
        {
            pNginx.Kill();
            pFcgi.Kill();
            // Both processes are waited on before the temp root is deleted, so their open files
            // are released.
            pNginx.WaitForExit();
            pFcgi.WaitForExit();
            Directory.Delete(strRoot, true);
        }
    }
}
