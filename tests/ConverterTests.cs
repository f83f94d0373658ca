/*
 * Checks that the converter factory picks a converter type by file extension, with the same
 * en-to-fr languages and no filter for each file, and returns null when no converter matches the
 * extension.
 */
using TELTATRO.XliffKit;
using Xunit;

namespace XliffKit.Tests
{
    public class ConverterTests
    {
        [Fact]
        public void GetConverterForFileChoosesByExtension()
        {
            using (var files = new TestFiles())
            {
                Assert.IsType<PlainTextConverter>(Converter.GetConverterForFile(files.Write("a.txt", "Hello."), "en", "fr", null));
                Assert.IsType<JavaPropertiesConverter>(Converter.GetConverterForFile(files.Write("a.properties", "k=v"), "en", "fr", null));
                Assert.IsType<TOCConverter>(Converter.GetConverterForFile(files.Write("a.fltoc", "<CatapultToc />"), "en", "fr", null));
                Assert.Null(Converter.GetConverterForFile(files.Write("a.unknown", "x"), "en", "fr", null));
            }
        }
    }
}
