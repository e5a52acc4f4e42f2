/*
 * Enforces a single running instance and ties the local web server to the application's lifetime.
 * OnStartup checks a named mutex before calling base.OnStartup, and base.OnStartup is what raises
 * Startup, so a duplicate process quits before App_Startup can start the server. App_Exit stops
 * the server when the application ends. Every step swallows its exceptions, so a failure in one
 * step does not stop the others.
 */
using TormeRio.HttpServer;
using System;
using System.Threading;
using System.Windows;

namespace TormeRio
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Held in a field so the named mutex stays referenced and owned for the whole life of the
        /// process, which is what a second instance detects.
        /// </summary>
        Mutex mutex;

        public App()
        {
            try
            {
                //添加入口启动事件监听器和入口退出事件监听器
                this.Startup += new StartupEventHandler(App_Startup);
                this.Exit += new ExitEventHandler(App_Exit);
            }
            catch (Exception)
            {
            }
        }

        //程序入口启动事件，在此处可以启动本地服务器,服务器开始监测端口
        private void App_Startup(object sender, StartupEventArgs e)
        {
            try
            {
                //开启本地服务器,服务器进入运行状态
                LocalWebServer.StartLocalWebServer();
            }
            catch (Exception)
            {

            }
        }

        //程序结束退出事件
        private void App_Exit(object sender, ExitEventArgs e)
        {
            try
            {
                LocalWebServer.StopLocalWebServer();
            }
            catch (Exception)
            {
            }
        }

        // 派生OnStartup方法，处理passedArgs参数（包含通过命令行传进来的参数）
        protected override void OnStartup(StartupEventArgs e)
        {
            try
            {
                bool bNewCreated = false;
                // A false bNewCreated means another process already created this name. This one
                // then shuts down and exits at once, before base.OnStartup runs.
                mutex = new Mutex(true, "TormeRio{AB086927-8A6C-48B7-B845-E46F46C6CB21}", out bNewCreated);
                if (!bNewCreated)
                {
                    App.Current.Shutdown();
                    Environment.Exit(0);
                }
            }
            catch (Exception)
            { }
            base.OnStartup(e);
        }
    }
}
