/*
 * Tests DownLoadHelper end to end against a local HTTP server that runs on a background thread.
 * Each test builds zip archives in memory and registers them in the served map. It then
 * Jce-encodes a ZipPackageDownloadInfo listing them into a Base64 config file and hands that
 * config to the helper. Results are checked by polling up to 30 seconds for extracted files, then
 * comparing saved archives with the served bytes. Dispose stops the server and removes the config
 * and everything under the per-instance root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using TormeRio.LocalProtocol;
using Wup.Jce;
using Xunit;

namespace TormeRio.Tests
{
    public class DownLoadHelperTests : IDisposable
    {
        /// <summary>
        /// A fresh folder per test instance holds every save and extract path, so Dispose can
        /// remove them with one recursive delete.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "tormerio-test-" + Guid.NewGuid().ToString("N"));
        private readonly string cfgName = Guid.NewGuid().ToString("N") + ".cfg";
        /// <summary>
        /// Keyed by URL path without the leading slash; each test fills it through Item before
        /// requesting, and the server thread reads it.
        /// </summary>
        private readonly Dictionary<string, byte[]> served = new Dictionary<string, byte[]>();
        private readonly HttpListener listener = new HttpListener();
        private readonly string baseUrl;

        public DownLoadHelperTests()
        {
            // Binding to port 0 makes the OS pick a free port, which is released so that
            // HttpListener can take it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            baseUrl = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(baseUrl);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            try
            {
                // Loops until GetContext or a write throws, for instance after Dispose closes the
                // listener; the exception then ends the thread quietly.
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    // A missing or empty entry yields a 404 with an empty body.
                    byte[] body = served.GetValueOrDefault(context.Request.Url.AbsolutePath.TrimStart('/'), new byte[0]);
                    context.Response.StatusCode = body.Length > 0 ? 200 : 404;
                    // Paths containing "chunked" are sent with chunked transfer encoding and no
                    // Content-Length.
                    context.Response.SendChunked = context.Request.Url.AbsolutePath.Contains("chunked");
                    if (!context.Response.SendChunked)
                    {
                        context.Response.ContentLength64 = body.Length;
                    }
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }
            catch (Exception) { }
        }

        public void Dispose()
        {
            listener.Close();
            // Removes the config that Request wrote under the same folder and name.
            File.Delete(Path.Combine(Path.Combine(Path.GetTempPath(), "zenterix_pc\\Service"), cfgName));
            Directory.Delete(root, true);
        }

        // serves a zip archive holding one file and returns the item that asks for it
        private ZipDownloadItem Item(string name, string entry, string content)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // The archive is opened with leaveOpen, so disposing it (which writes the zip's
                // central directory) leaves the memory stream usable for ToArray below.
                using (ZipArchive archive = new ZipArchive(ms, ZipArchiveMode.Create, true))
                using (StreamWriter writer = new StreamWriter(archive.CreateEntry(entry).Open()))
                {
                    writer.Write(content);
                }
                served[name] = ms.ToArray();
            }
            // The expected MD5 is the lowercase hex of the exact served bytes, and the save and
            // extract paths are unique per name under root.
            return new ZipDownloadItem
            {
                sUrl = baseUrl + name,
                sSavePath = Path.Combine(root, "save", name),
                sExtractPath = Path.Combine(root, "extract", name),
                sFileMd5 = Convert.ToHexString(MD5.HashData(served[name])).ToLower()
            };
        }

        private static void WriteConfig(string path, params ZipDownloadItem[] items)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            JceOutputStream os = new JceOutputStream();
            new ZipPackageDownloadInfo { vDownloadList = items.ToList() }.WriteTo(os);
            // The config is the Base64 text of the Jce bytes, written as ASCII.
            File.WriteAllText(path, Convert.ToBase64String(os.ToByteArray()), Encoding.ASCII);
        }

        private void Request(params ZipDownloadItem[] items)
        {
            // The file goes into the Service folder under the temp path, but only its name is
            // handed to the helper.
            WriteConfig(Path.Combine(Path.Combine(Path.GetTempPath(), "zenterix_pc\\Service"), cfgName), items);
            DownLoadHelper.Instance().DoDownLoadZipResource(cfgName);
        }

        private static string WaitForFile(string path)
        {
            // Polls every 50 ms for up to 30 seconds. An IOException while the file is still being
            // written just causes a retry, and a null on timeout makes the caller's Assert.Equal
            // fail.
            for (DateTime end = DateTime.Now.AddSeconds(30); DateTime.Now < end; Thread.Sleep(50))
            {
                try
                {
                    if (File.Exists(path) && new FileInfo(path).Length > 0)
                    {
                        return File.ReadAllText(path);
                    }
                }
                catch (IOException) { }
            }
            return null;
        }

        [Fact]
        public void DownloadsChecksAndExtractsEachItem()
        {
            ZipDownloadItem first = Item("first.zip", "readme.txt", "first archive");
            // The name contains "chunked", so this archive is served without a Content-Length.
            ZipDownloadItem second = Item("second-chunked.zip", "data/values.txt", "second archive");

            Request(first, second);

            Assert.Equal("second archive", WaitForFile(Path.Combine(second.sExtractPath, "data", "values.txt")));
            Assert.Equal("first archive", WaitForFile(Path.Combine(first.sExtractPath, "readme.txt")));
            // The saved archives must match the served bytes exactly, not just yield the right
            // extracted text.
            Assert.Equal(served["first.zip"], File.ReadAllBytes(first.sSavePath));
            Assert.Equal(served["second-chunked.zip"], File.ReadAllBytes(second.sSavePath));
        }

        [Fact]
        public void SkipsWrongMd5RelativeUrlAndMissingOrOutsideConfiguration()
        {
            // A config name with no file behind it must not throw, or the test fails here.
            DownLoadHelper.Instance().DoDownLoadZipResource(Guid.NewGuid().ToString("N") + ".cfg");
            ZipDownloadItem outside = Item("outside.zip", "d.txt", "outside");
            // A valid config placed under root instead of the Service folder and passed as a full
            // path; the last assertion expects its item never to be saved.
            WriteConfig(Path.Combine(root, cfgName), outside);
            DownLoadHelper.Instance().DoDownLoadZipResource(Path.Combine(root, cfgName));
            ZipDownloadItem wrongMd5 = Item("wrong.zip", "a.txt", "wrong");
            // Thirty-two zeros have the length of an MD5 hex string, so this differs from the
            // computed hash in value rather than in format.
            wrongMd5.sFileMd5 = new string('0', 32);
            ZipDownloadItem relative = Item("relative.zip", "b.txt", "relative");
            // A URL with no scheme or host, even though the file is served at baseUrl.
            relative.sUrl = "relative.zip";
            ZipDownloadItem last = Item("last.zip", "c.txt", "last");

            Request(wrongMd5, relative, last);

            // Waiting for the last item to be extracted gives the earlier items time to be handled
            // before their absence is checked.
            Assert.Equal("last", WaitForFile(Path.Combine(last.sExtractPath, "c.txt")));
            Assert.False(File.Exists(wrongMd5.sSavePath));
            Assert.False(Directory.Exists(wrongMd5.sExtractPath));
            Assert.False(File.Exists(relative.sSavePath));
            Assert.False(Directory.Exists(relative.sExtractPath));
            Assert.False(File.Exists(outside.sSavePath));
        }
    }
}
