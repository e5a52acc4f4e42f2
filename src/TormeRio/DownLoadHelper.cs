/*
 * Queues zip downloads described by encoded config files and works through them one package at a
 * time on a background thread. DoDownLoadZipResource reads a named file from the Service folder
 * under the temp path on a thread-pool thread. It decodes the file from Base64 and then Jce into a
 * ZipPackageDownloadInfo, which it appends to the shared list under objLock. The worker thread
 * started in the constructor takes the oldest package and downloads each item. When the item's MD5
 * matches, it extracts the item with SevenZipExtractor. Errors are swallowed, so a failing item is
 * skipped silently.
 */
using TormeRio.LocalProtocol;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Wup.Jce;

namespace TormeRio
{
    public class DownLoadHelper
    {
        public static DownLoadHelper _instance;
        /// <summary>
        /// Creates the instance lazily on first call, and creating it starts its worker thread.
        /// </summary>
        public static DownLoadHelper Instance()
        {
            if (_instance == null)
            {
                _instance = new DownLoadHelper();
            }
            return _instance;
        }

        //线程同步 
        private Object objLock = new Object();
        /// <summary>
        /// Pending packages in arrival order. Pool threads add to it and the worker removes from
        /// it, always under objLock.
        /// </summary>
        private List<ZipPackageDownloadInfo> vWaitDownLoadList = new List<ZipPackageDownloadInfo>();

        public DownLoadHelper()
        {
            Thread thread = new Thread(() =>
            {
                DoHandleWaitDownLoadList();
            });
            // As a background thread, it does not keep the process alive after the window closes.
            thread.IsBackground = true;
            thread.Start();
        }

        //不停的从等待列表中取出需要进行下载的资源，进行下载
        private void DoHandleWaitDownLoadList()
        {
            try
            {
                // Polls forever. Only an exception escaping to the outer catch would end the
                // worker.
                while (true)
                {
                    //获取第一个
                    ZipPackageDownloadInfo zipPackageDownloadInfo = null;
                    lock (objLock)
                    {
                        if (vWaitDownLoadList.Count > 0)
                        {
                            // Takes the oldest entry first, so packages are handled first in,
                            // first out.
                            zipPackageDownloadInfo = vWaitDownLoadList.First();
                            vWaitDownLoadList.Remove(zipPackageDownloadInfo);
                        }
                    }

                    //处理
                    if (zipPackageDownloadInfo != null)
                    {
                        // Downloads run outside the lock, so new packages can be queued while a
                        // long download is in progress.
                        foreach (var item in zipPackageDownloadInfo.vDownloadList)
                        {
                            DownLoadZipPackage(item);
                            Thread.Sleep(200);//防止过多CPU
                        }
                    }
                    else
                    {
                        Thread.Sleep(10);//防止过多CPU
                    }
                }
            }
            catch { }
        }

        //将默认资源的下载任务添加到列表中（空闲时进行异步下载）
        public void DoDownLoadZipResource(string sCfgFileName)
        {
            // Runs on the thread pool so the caller, which here is the window procedure, returns
            // without waiting for file IO.
            ThreadPool.QueueUserWorkItem((state) =>
            {
                try
                {
                    //获取配置文件
                    string sCfgFilePath = Path.Combine(Path.GetTempPath(), "zenterix_pc\\Service");
                    sCfgFilePath = Path.Combine(sCfgFilePath, sCfgFileName);

                    //配置文件须在Service文件夹中
                    if (Path.GetFileName(sCfgFileName) != sCfgFileName || !File.Exists(sCfgFilePath))
                    {
                        return;
                    }

                    //读取并解析配置文件
                    byte[] ret;
                    using (Stream stream = new FileStream(sCfgFilePath, FileMode.Open, FileAccess.Read))
                    {
                        ret = new BinaryReader(stream).ReadBytes((int)stream.Length);
                    }
                    // The file holds Base64 text. Invalid text makes FromBase64String throw, and
                    // the catch below drops the request.
                    string sCfg = Encoding.ASCII.GetString(ret);
                    JceInputStream inputStream = new JceInputStream(Convert.FromBase64String(sCfg));
                    ZipPackageDownloadInfo zipPackageDownloadInfo = new ZipPackageDownloadInfo();
                    zipPackageDownloadInfo.ReadFrom(inputStream);

                    //需进行下载操作
                    if (zipPackageDownloadInfo.vDownloadList != null && zipPackageDownloadInfo.vDownloadList.Count > 0)
                    {
                        lock (objLock)
                        {
                            vWaitDownLoadList.Add(zipPackageDownloadInfo);
                        }
                    }
                }
                catch { }
            });
        }

        //下载ZIP包并解压
        private void DownLoadZipPackage(ZipDownloadItem item)
        {
            try
            {
                //下载ZIP包
                if (CheckAndDownloadZipPackage(item.sUrl, item.sFileMd5, item.sSavePath))
                {
                    UnCompressZipFile(item.sExtractPath, item.sSavePath);
                }
            }
            catch { }
        }

        //下载ZIP包
        private bool CheckAndDownloadZipPackage(string sUrl, string sMd5, string sLocalPath)
        {
            try
            {
                //参数合法性判断
                if (sUrl == null || sUrl.Length == 0 || !Uri.IsWellFormedUriString(sUrl, UriKind.Absolute))
                {
                    return false;
                }

                if (sLocalPath == null || sLocalPath.Length == 0)
                {
                    return false;
                }

                //如果文件位置已存在,且文件md5值相同,表示文件已经存在,则不需要重新下载
                if (File.Exists(sLocalPath))
                {
                    string s = GetFileMd5(sLocalPath);
                    // An existing file is reused when its MD5 matches, ignoring case, or when no
                    // hash could be computed (""), so the download is skipped.
                    if (s == "" || s.ToLower() == sMd5.ToLower())
                    {
                        return true;
                    }
                }

                //获取文件的文件夹
                string sPath = Path.GetDirectoryName(sLocalPath);
                // GetDirectoryName gives null for a root such as "C:\\", which leaves no folder to
                // create.
                if (string.IsNullOrEmpty(sPath))
                {
                    return false;
                }

                //如果文件夹不存在,则创建文件夹
                if (!Directory.Exists(sPath))
                {
                    Directory.CreateDirectory(sPath);
                }

                //创建链接并进行资源的拉取下载
                using (HttpWebResponse webResponse = (HttpWebResponse)((HttpWebRequest)WebRequest.Create(sUrl)).GetResponse())
                {
                    //长度为-1表示分块传输,长度未知
                    if (webResponse.ContentLength != 0L)
                    {
                        using (Stream responseStream = webResponse.GetResponseStream())
                        using (Stream fileStream = new FileStream(sLocalPath, FileMode.Create))
                        {
                            // Copies in 8 KB blocks until Read returns 0 at end of stream.
                            byte[] buffer = new byte[8192];
                            int count = responseStream.Read(buffer, 0, buffer.Length);
                            while (count > 0)
                            {
                                fileStream.Write(buffer, 0, count);
                                count = responseStream.Read(buffer, 0, buffer.Length);
                            }
                        }
                    }
                }

                //下载的文件存在的情况下,判断下载下来的文件是否与预期的md5相同
                if (File.Exists(sLocalPath))
                {
                    // With no expected MD5, any downloaded file is accepted.
                    if (string.IsNullOrEmpty(sMd5))
                    {
                        return true;
                    }

                    string s = GetFileMd5(sLocalPath);
                    if (s == "" || s.ToLower() == sMd5.ToLower())
                    {
                        return true;
                    }
                    else
                    {
                        //删除文件
                        File.Delete(sLocalPath);
                    }
                }
            }
            catch { }
            return false;
        }

        //解压ZIP文件
        private bool UnCompressZipFile(string sExtractPath, string sZipFilePath)
        {
            try
            {
                //参数合法性判断
                if (sExtractPath == null || sExtractPath.Length == 0 ||
                    sZipFilePath == null || sZipFilePath.Length == 0)
                {
                    return false;
                }

                //解压文件的目标文件不存在
                if (!File.Exists(sZipFilePath))
                {
                    return false;
                }

                //如果解压缩文件夹存在,则检查文件夹中是否存在文件,如果存在则认为已经解压过,则不再进行解压缩
                if (Directory.Exists(sExtractPath))
                {
                    // GetFiles looks only at the top level. A folder holding just subfolders is
                    // extracted again, while one top-level file counts as done.
                    if (new DirectoryInfo(sExtractPath).GetFiles().Length != 0)
                    {
                        return true;
                    }
                }

                //解压到指定文件夹
                using (SevenZip.SevenZipExtractor extractor = new SevenZip.SevenZipExtractor(sZipFilePath))
                {
                    extractor.ExtractArchive(sExtractPath);
                }
                return true;
            }
            catch { }
            return false;
        }

        //获取文件的MD5值,如果获取失败,则返回为空
        private string GetFileMd5(string FilePath)
        {
            try
            {
                //文件不存在,返回为空
                if (!File.Exists(FilePath))
                {
                    return "";
                }

                //判断MD5CSP是否能为空
                byte[] b;
                using (FileStream oFileStream = new FileStream(FilePath, FileMode.Open, FileAccess.Read))
                using (MD5CryptoServiceProvider oMD5 = new MD5CryptoServiceProvider())
                {
                    b = oMD5.ComputeHash(oFileStream);
                }
                if (b == null)
                {
                    return "";
                }

                //字节流转换为字符串
                StringBuilder sMd5 = new StringBuilder();
                for (int i = 0; i < b.Length; i++)
                {
                    // "x2" gives two lowercase hex digits per byte, so a 16-byte MD5 becomes 32
                    // characters, matching the lowercased comparison.
                    sMd5.Append(b[i].ToString("x2"));
                }
                return sMd5.ToString();
            }
            catch { }
            return "";
        }
    }
}
