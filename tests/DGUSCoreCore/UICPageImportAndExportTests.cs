using System.Text;
using DGUS.Tests.VeldeZaTools;
using DGUSCore.Core;
using DGUSUtility;
using Xunit;

namespace DGUS.Tests.DGUSCoreCore
{
    public class UICPageImportAndExportTests
    {
        private static readonly byte[] PageJson = Encoding.UTF8.GetBytes("{\"Background\":\"1.jpg\",\"Widgets\":[]}");

        [Fact]
        public void ExportedPageImportsWithTheSameKey()
        {
            byte[] jpeg = TestData.TinyJpeg();
            Assert.Equal(0, UICPageImportAndExport.Export(0, PageJson, jpeg, "k3y", out byte[] raw));

            Assert.Equal(0, UICPageImportAndExport.Import(0, raw, "k3y", out byte[] json, out byte[] image));
            Assert.Equal(PageJson, json);
            Assert.Equal(jpeg, image);
        }

        [Fact]
        public void WrongKeyDamageOrOtherKindIsRefused()
        {
            // A UIC font package (kind 2) without image, as ExportUICFont writes it.
            Assert.Equal(0, UICPageImportAndExport.Export(2, PageJson, new byte[0], "k3y", out byte[] raw));
            int decryptFailure = (int)Errors.ErrorDecryptFailure;

            Assert.Equal(decryptFailure, UICPageImportAndExport.Import(2, raw, "other", out byte[] json, out byte[] image));
            Assert.Null(json);
            Assert.Null(image);

            byte[] damaged = (byte[])raw.Clone();
            damaged[45] ^= 0x01;
            Assert.Equal(decryptFailure, UICPageImportAndExport.Import(2, damaged, "k3y", out json, out image));

            // The kind field is authenticated too, so changing it reads as damage.
            byte[] rekinded = (byte[])raw.Clone();
            rekinded[5] = 1;
            Assert.Equal(decryptFailure, UICPageImportAndExport.Import(1, rekinded, "k3y", out json, out image));

            // An intact package of another kind (a keyboard import of a UIC font file).
            Assert.Equal((int)Errors.Error, UICPageImportAndExport.Import(1, raw, "k3y", out json, out image));
            Assert.Null(json);
        }
    }
}
