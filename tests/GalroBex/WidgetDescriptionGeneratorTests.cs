using GalroBex.Attribute;
using Xunit;

namespace DGUS.Tests.GalroBex
{
    public class WidgetDescriptionGeneratorTests
    {
        [Fact]
        public void ListsEachPropertyWithItsSummaryFromGalroBexXml()
        {
            // Summaries are emitted as /// lines above each property, with the property type
            // written as String.
            string text = WidgetDescriptionGenerator.Generate<DQrCodeWidgetAttrExtends>("QrCode");

            Assert.StartsWith("【QrCode】", text);
            Assert.Contains("/// 序号N", text);
            Assert.Contains("public String ND { get; set; }", text);
        }
    }
}
