/*
 * Checks the colon-separated text form of ChibimoSettings. A full value round-trips unchanged. A
 * short or malformed value keeps the fields parsed before the fault, gives defaults for the rest,
 * and in each case shown ends with an empty rectangle.
 */
using ctlwincs;
using Xunit;

namespace ctlwincs.Tests
{
    public class ChibimoSettingsTests
    {
        [Fact]
        public void SerializedStringRoundTrips()
        {
            var cms = new ChibimoSettings();
            cms.lcdtype = ChibimoSettings.LCDType.LS027B4DH01;
            cms.sourceDisplayIndex = 1;
            cms.sourceDisplayArea = ChibimoSettings.SourceDisplayArea.Specified;
            cms.quantizerType = ChibimoSettings.ColorQuantizerType.NoQuantization;
            cms.sourceDisplayRect = new System.Drawing.Rectangle(10, 20, 200, 120);

            Assert.Equal("LS027B4DH01:1:Specified:NoQuantization:10,20,200,120", cms.SerializedString);

            var back = new ChibimoSettings(cms.SerializedString);
            Assert.Equal(cms.SerializedString, back.SerializedString);
        }

        [Theory]
        [InlineData("LS027B4DH01:2:TopLeft", "LS027B4DH01:2:TopLeft:Binary:0,0,0,0")]
        [InlineData("LS027B4DH01:3:Specified:FloydSteinberg:1,2,x,4", "LS027B4DH01:3:Specified:FloydSteinberg:0,0,0,0")]
        [InlineData("Bogus:1:TopLeft:Binary:1,2,3,4", "Unknown:0:EntireDisplayArea:Binary:0,0,0,0")]
        public void BadStringKeepsWhatWasParsedAndAnEmptyRectangle(string stored, string expected)
        {
            // An unknown panel type in the first field resets everything to its default, including
            // the index and the area.
            Assert.Equal(expected, new ChibimoSettings(stored).SerializedString);
        }
    }
}
