/*
 * Defines Jce-serializable messages that describe zip packages to download: a container holding a
 * list of items, each carrying a URL, save path, extract path and file MD5. ReadFrom and WriteTo
 * map each field to a fixed numeric tag, so both ends must agree on the tag numbers.
 */
namespace TormeRio.LocalProtocol
{
    using System.Collections.Generic;
    using Wup.Jce;

    /// <summary>
    /// zip解压包信息
    /// </summary>
    public class ZipPackageDownloadInfo : JceStruct
    {
        /// <summary>
        /// 下载列表
        /// </summary>
        public List<ZipDownloadItem> vDownloadList { get; set; }

        public override void ReadFrom(JceInputStream _is)
        {
            // The list uses tag 0 and is not required; the current list is passed in as the
            // starting value for the read.
            this.vDownloadList = (List<ZipDownloadItem>)_is.Read<List<ZipDownloadItem>>(this.vDownloadList, 0, false);
        }

        public override void WriteTo(JceOutputStream _os)
        {
            _os.Write(this.vDownloadList, 0);
        }
    }

    public class ZipDownloadItem : JceStruct
    {
        public ZipDownloadItem()
        {
        }

        /// <summary>
        /// Zip下载地址
        /// </summary>
        public string sUrl { get; set; } = "";

        /// <summary>
        /// 下载保存路径
        /// </summary>
        public string sSavePath { get; set; } = "";

        /// <summary>
        /// 解压目标路径
        /// </summary>
        public string sExtractPath { get; set; } = "";

        /// <summary>
        /// 文件Md5码
        /// </summary>
        public string sFileMd5 { get; set; } = "";

        public override void ReadFrom(JceInputStream _is)
        {
            // Tags 0 to 3 must match those written in WriteTo, because the stream locates each
            // field by its tag.
            this.sUrl = _is.Read(this.sUrl, 0, false);
            this.sSavePath = _is.Read(this.sSavePath, 1, false);
            this.sExtractPath = _is.Read(this.sExtractPath, 2, false);
            this.sFileMd5 = _is.Read(this.sFileMd5, 3, false);
        }

        public override void WriteTo(JceOutputStream _os)
        {
            _os.Write(this.sUrl, 0, false);
            _os.Write(this.sSavePath, 1, false);
            _os.Write(this.sExtractPath, 2, false);
            _os.Write(this.sFileMd5, 3, false);
        }
    }
}
