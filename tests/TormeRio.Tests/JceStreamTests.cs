/*
 * Tests JceOutputStream and JceInputStream together through ZipPackageDownloadInfo. A two-item
 * list must round-trip field by field. A list whose first element comes from a newer writer, with
 * missing and extra tags, must still decode both elements. The newer element is written by a local
 * JceStruct whose ReadFrom does nothing, since only its writing side is used.
 */
using System.Collections.Generic;
using TormeRio.LocalProtocol;
using Wup.Jce;
using Xunit;

namespace TormeRio.Tests
{
    public class JceStreamTests
    {
        // An item of a newer writer: no tags 1 and 2, and a field at tag 20 that ZipDownloadItem does not read.
        private class NewerItem : JceStruct
        {
            public override void WriteTo(JceOutputStream _os)
            {
                // The test later finds tags 0 and 3 in sUrl and sFileMd5; tags 1 and 2 are left
                // out.
                _os.Write("http://127.0.0.1/new.zip", 0, false);
                _os.Write("abc", 3, false);
                // Tag 20 is above 14, so it takes a two-byte head, and its payload is a nested
                // list of structs that the reader must skip whole.
                _os.Write((object)new List<ZipDownloadItem> { new ZipDownloadItem { sUrl = "nested" } }, 20);
            }

            public override void ReadFrom(JceInputStream _is)
            {
            }
        }

        private static ZipPackageDownloadInfo Read(byte[] bytes)
        {
            ZipPackageDownloadInfo info = new ZipPackageDownloadInfo();
            info.ReadFrom(new JceInputStream(bytes));
            return info;
        }

        [Fact]
        public void RoundTripKeepsEveryField()
        {
            ZipDownloadItem first = new ZipDownloadItem { sUrl = "http://127.0.0.1/a.zip", sSavePath = "/tmp/a.zip", sExtractPath = "/tmp/a", sFileMd5 = "0123" };
            // One hundred 路 characters encode to 300 UTF-8 bytes, which forces the four-byte
            // STRING4 length.
            ZipDownloadItem second = new ZipDownloadItem { sUrl = "http://127.0.0.1/b.zip", sSavePath = "/tmp/b.zip", sExtractPath = new string('路', 100), sFileMd5 = "4567" };
            JceOutputStream os = new JceOutputStream();
            new ZipPackageDownloadInfo { vDownloadList = new List<ZipDownloadItem> { first, second } }.WriteTo(os);

            List<ZipDownloadItem> read = Read(os.ToByteArray()).vDownloadList;

            Assert.Equal(2, read.Count);
            foreach ((ZipDownloadItem expected, ZipDownloadItem actual) in new[] { (first, read[0]), (second, read[1]) })
            {
                Assert.Equal(expected.sUrl, actual.sUrl);
                Assert.Equal(expected.sSavePath, actual.sSavePath);
                Assert.Equal(expected.sExtractPath, actual.sExtractPath);
                Assert.Equal(expected.sFileMd5, actual.sFileMd5);
            }
        }

        [Fact]
        public void UnknownAndAbsentFieldsAreSkipped()
        {
            JceOutputStream os = new JceOutputStream();
            ZipDownloadItem known = new ZipDownloadItem { sUrl = "u", sSavePath = "s", sExtractPath = "e", sFileMd5 = "m" };
            // Written as a bare list at tag 0, which the test reads back as vDownloadList.
            os.Write((object)new List<JceStruct> { new NewerItem(), known }, 0);

            List<ZipDownloadItem> read = Read(os.ToByteArray()).vDownloadList;

            Assert.Equal("http://127.0.0.1/new.zip", read[0].sUrl);
            Assert.Equal("abc", read[0].sFileMd5);
            // Fields absent from the newer item are expected to come back as empty strings rather
            // than null.
            Assert.Equal("", read[0].sSavePath);
            Assert.Equal("", read[0].sExtractPath);
            // The second element decoding fully shows that the unknown tag 20 field and the first
            // element's end marker were both consumed.
            Assert.Equal(new[] { "u", "s", "e", "m" }, new[] { read[1].sUrl, read[1].sSavePath, read[1].sExtractPath, read[1].sFileMd5 });
        }
    }
}
