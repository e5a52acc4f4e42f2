/*
 * Declares static P/Invoke bindings that start and stop a server inside the native
 * LocalWebServer.dll.
 */
namespace TormeRio.HttpServer
{
    using System.Runtime.InteropServices;

    public class LocalWebServer
    {
        [DllImport("LocalWebServer.dll")]
        public static extern void StartLocalWebServer();

        [DllImport("LocalWebServer.dll")]
        public static extern void StopLocalWebServer();
    }
}
