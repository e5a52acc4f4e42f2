/*
 * Publishes this window's handle through named shared memory and accepts WM_COPYDATA requests that
 * name a download config file. Once the HWND exists, SourceInitialized hooks WndProc, creates the
 * mapping, writes the handle as a 32-bit int at its start, and sets bit 0x80 of the extended
 * style. WndProc forwards copy-data messages whose wParam equals WM_DownloadZip to
 * DoDownloadZipRes. DoDownloadZipRes reads the payload as an ASCII file name and hands it to
 * DownLoadHelper.
 */
namespace TormeRio
{
	using System;
	using System.Runtime.InteropServices;
	using System.Text;
	using System.Windows;
	using System.Windows.Interop;

	/// <summary>
	/// MainWindow.xaml 的交互逻辑
	/// </summary>
	public partial class MainWindow : System.Windows.Window
	{
		
		private HwndSource hWndMain = null;
		const int INVALID_HANDLE_VALUE = -1;
		const int FILE_MAP_WRITE = 2;
		const int PAGE_READWRITE = 0x04;
		/* 定义内存映射文件尺寸 */
		const int iMemoryFileSize = 1024;
		/* 定义内存映射文件名名称 */
		const string sMemoryFileName = "tormerio_{DC88BE8E-89DC-4D23-B0F2-12F46BAE9F27}";
		/// <summary>
		/// False only until the hook sees its first message.
		/// </summary>
		private bool bRegister = false;
		/* 消息类型 */
		enum CopyDataType
		{
			WM_DEFAULT = 0,
			/// <summary>
			/// Equals 1 by enum order. A sender passes this value as wParam.
			/// </summary>
			WM_DownloadZip,
		}

		/// <summary>
		/// The field order and sizes must match the native COPYDATASTRUCT so PtrToStructure reads
		/// lParam correctly.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct COPYDATASTRUCT
		{
			public IntPtr dwData;    // 定义要发送的数据
			public int cbData;      // 定义发送数据大小
			public IntPtr lpData;   // 发送数据指针
		}

		[DllImport("Kernel32.dll")]
		static extern IntPtr CreateFileMapping(IntPtr hFile, uint lpAttributes, uint flProtect, uint dwMaximumSizeHigh, uint dwMaximumSizeLow, string lpName);

		[DllImport("Kernel32.dll")]
		static extern IntPtr MapViewOfFile(IntPtr hFileMappingObject, uint dwDesiredAccess, uint dwFileOffsetHigh, uint dwFileOffsetLow, uint dwNumberOfBytesToMap);

		[DllImport("Kernel32.dll")]
		static extern bool UnmapViewOfFile(IntPtr hFileMappingObject);

		[DllImport("Kernel32.dll")]
		public static extern bool CloseHandle(IntPtr hObject);
		//设置权限
		[DllImport("User32.dll")]
		public static extern bool ChangeWindowMessageFilter(uint message, int dwFlag);

		[DllImport("user32.dll", SetLastError = true)]
		private static extern int SetWindowLong(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

		[DllImport("user32.dll")]
		private static extern IntPtr GetWindowLong(IntPtr hWnd, int nIndex);


		/// <summary>
		/// Exactly one 4-byte int, written at offset 0 of the shared section.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct HandleMemoryWrite
		{
			[MarshalAs(UnmanagedType.I4)]
			public int nhandle;
		}

		/// <summary>
		/// Stays open after a successful setup, so the named section lives as long as this window.
		/// </summary>
		private IntPtr hFileMapping = IntPtr.Zero;
		private uint uWM_COPYDATA = 0x004A;

		public MainWindow()
		{
			this.InitializeComponent();
			this.SourceInitialized += ( s, e ) => {
				try
				{
					hWndMain = PresentationSource.FromVisual((System.Windows.Media.Visual)s) as HwndSource;
					this.hWndMain.AddHook(WndProc);
					// Guards against creating a second mapping if the event runs again.
					if (hFileMapping != IntPtr.Zero)
					{
						return;
					}
					IntPtr hFile = new IntPtr(INVALID_HANDLE_VALUE);
					// With an invalid file handle, the section is backed by the paging file, 2048
					// bytes, under the fixed name.
					hFileMapping = CreateFileMapping(hFile, 0, PAGE_READWRITE, 0, 2048, sMemoryFileName);
					if (hFileMapping == IntPtr.Zero)
					{
						return;
					}
					// A size of 0 maps the whole section.
					IntPtr lpMemory = MapViewOfFile(hFileMapping, FILE_MAP_WRITE, 0, 0, 0);
					if (lpMemory == IntPtr.Zero)
					{
						CloseHandle(hFileMapping);
						hFileMapping = IntPtr.Zero;
						return;
					}

					HandleMemoryWrite tmp = new HandleMemoryWrite
					{
						nhandle = this.hWndMain.Handle.ToInt32()
					};
					Marshal.StructureToPtr(tmp, lpMemory, false);
					UnmapViewOfFile(lpMemory);

					// Reads the extended style at index -20, ORs in 0x80, and writes the result
					// back.
					long WindowStyles = (uint)GetWindowLong(hWndMain.Handle, -20).ToInt32();
					WindowStyles |= 0x80;

					SetWindowLong(hWndMain.Handle, -20, (IntPtr)WindowStyles);
				}
				catch ( System.Exception)
				{
				}
			};
		}

		private IntPtr WndProc(IntPtr hwnd, int msg, System.IntPtr wParam, IntPtr lParam, ref bool handled)
		{
			try
			{
				// The first message only registers WM_COPYDATA with the message filter and is not
				// examined further.
				if (!bRegister)
				{
					//需要管理员运行时才去设置权限。
					ChangeWindowMessageFilter(uWM_COPYDATA, 1);
					bRegister = true;
				}
				else
				{
					if (msg == uWM_COPYDATA && wParam.ToInt32() == (int)CopyDataType.WM_DownloadZip)
					{
						DoDownloadZipRes(lParam);
					}
				}
				
			}
			catch
			{
			}
			// Returns zero without setting handled, so WPF still processes every message normally.
			return IntPtr.Zero;
		}
		

        /// <summary>
        /// 下载zip资源
        /// </summary>
        private void DoDownloadZipRes(IntPtr lParam)
        {
            try
            {
                if (lParam == IntPtr.Zero)
                {
                    return;
                }

                COPYDATASTRUCT tcopydata = (COPYDATASTRUCT)Marshal.PtrToStructure(lParam, typeof(COPYDATASTRUCT));
                if (tcopydata.cbData <= 0)
                {
                    return;
                }

                byte[] byMessage = new byte[tcopydata.cbData];
                // The payload is copied out during the message, because the sender's buffer is
                // only valid until the handler returns.
                Marshal.Copy(tcopydata.lpData, byMessage, 0, tcopydata.cbData);
                string sMessage = Encoding.ASCII.GetString(byMessage);

                if (sMessage.Length > 0)
                {
                    // The helper does its file work on the thread pool, so the window procedure
                    // returns quickly.
                    DownLoadHelper.Instance().DoDownLoadZipResource(sMessage);
                }
            }
            catch
            {
            }
        }

	}
}
