using System;
using System.IO;
using System.Xml;
using TELTATRO.CoreKit;
using TELTATRO.XliffKit;
using TELTATRO.XmlKit;
using Xunit;

namespace XliffKit.Tests
{
    public class FilterTests
    {
        /// <summary>Points the user's application data folder into the test's folder.</summary>
        private static TestFiles FilesWithOwnSettings()
        {
            var files = new TestFiles();
            // Every test that saves, lists or deletes filters goes through this first, so the
            // filters it writes land in the disposable test folder rather than in the user's own
            // settings.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", files.Folder);
            return files;
        }

        private static XmlDocument TitleFilter(FilterController controller, string name)
        {
            XmlDocument filter = controller.GetTemplateDocument(name, true);
            // The filter references the DTD by a full URL while the book below names it by the
            // bare file name book.dtd, and the lookup is still expected to match.
            filter.DocumentElement.InnerXml = "<settings><dtdOrSchema referencedFile=\"http://example.com/dtd/book.dtd\" /><nodes>"
                + "<node name=\"title\" translatableTag=\"true\"><nodeAttributes /></node></nodes></settings>";
            controller.UpdateFilter(name, filter);
            return filter;
        }

        [Fact]
        public void FilterChosenForAnXmlFileIsRecordedAndFoundAgain()
        {
            using (var files = FilesWithOwnSettings())
            {
                var controller = new FilterController("xml");
                XmlDocument filter = TitleFilter(controller, "books");
                Assert.Equal(new[] { "books" }, controller.ExistingFilters);
                // Filters are kept per file type, so an "xml" filter must not appear in a "docx"
                // controller's list.
                Assert.Empty(new FilterController("docx").ExistingFilters);

                files.Write("book.dtd", "<!ELEMENT book ANY>");
                var book = files.Write("book.xml", "<!DOCTYPE book SYSTEM \"book.dtd\"><book><title>Title</title><p>Not this</p></book>");
                Assert.Equal("books", controller.FindFilterForXmlDocument(book, null));

                XliffFile xliff = XliffFile.GetXliff(book, "en", "fr", filter);
                Assert.Equal(new[] { "Title" }, TestFiles.Sources(xliff));
                // The recorded name carries the "XML_" file-type prefix, while ExistingFilters
                // lists the bare name.
                Assert.Equal("XML_books", xliff.Filter);
                XmlDocument found = FilterController.GetFilterForExistingXliff(book, "fr");
                Assert.Equal("XML_books", found.DocumentElement.GetTorbeTraAttributeString("file-filter"));

                controller.DeleteFilter("books");
                Assert.Empty(controller.ExistingFilters);
            }
        }

        [Fact]
        public void FilterSearchSkipsAFilterWithoutSettings()
        {
            using (var files = FilesWithOwnSettings())
            {
                var controller = new FilterController("xml");
                controller.UpdateFilter("draft", controller.GetTemplateDocument("draft", true));
                controller.UpdateFilter("menu-1", controller.GetTemplateDocument("menu-1", true));
                // The test picks whichever name is listed second instead of assuming the listing
                // order of "draft" and "menu-1".
                string second = controller.ExistingFilters[1];
                TitleFilter(controller, second);
                var book = files.Write("book.xml", "<!DOCTYPE book SYSTEM \"book.dtd\"><book><title>Title</title></book>");
                Assert.Equal(second, controller.FindFilterForXmlDocument(book, null));

                string first = controller.ExistingFilters[0];
                XmlDocument unreferenced = controller.GetTemplateDocument(first, true);
                // An empty dtdOrSchema must be skipped rather than match every document, so the
                // search below still returns the second filter.
                unreferenced.DocumentElement.InnerXml = "<settings><dtdOrSchema /></settings>";
                controller.UpdateFilter(first, unreferenced);
                Assert.Equal(second, controller.FindFilterForXmlDocument(book, null));
            }
        }

        [Fact]
        public void BrokenFilterIsRecreatedFromTheTemplate()
        {
            using (var files = FilesWithOwnSettings())
            {
                var controller = new FilterController("txt");
                // This writes an unparsable file under the name the "txt" controller uses for
                // "broken", with the "Text_" prefix. LoadFilter must then rebuild it from the
                // template instead of throwing.
                File.WriteAllText(Path.Combine(FilterController.FilterFolderLocation.ToFileSystemPath(), "Text_broken.mcfilter"), "<not xml");
                var doc = new XmlDocument();
                controller.LoadFilter(doc, "broken", true);
                Assert.Equal("Text_broken", doc.DocumentElement.GetTorbeTraAttributeString("file-filter"));
            }
        }

        [Fact]
        public void ImportedFilterTakesItsFileTypeFromItsRecordedName()
        {
            using (var files = FilesWithOwnSettings())
            {
                var exported = files.Write("legal.mcfilter", "<TorbeTraFilter xmlns:TorbeTra=\"" + XmlDocumentWrapper.TorbeTraURI + "\" TorbeTra:file-filter=\"Word_legal\" />");
                // With no file type given, the type comes from the "Word_" prefix of the recorded
                // file-filter name. The "doc" controller at the end sees the imported filter under
                // that type.
                var controller = new FilterController(String.Empty);
                Assert.Equal("legal", controller.ImportFilter(exported, true));
                Assert.Equal("Word", controller.FileTypePrefix);
                Assert.Equal(new[] { "legal" }, new FilterController("doc").ExistingFilters);
                // Importing the same filter a second time returns null.
                Assert.Null(controller.ImportFilter(exported, true));
            }
        }
    }
}
