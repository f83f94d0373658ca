/*
 * Checks the text model: sentence splitting by language, conversion of markup and untranslatable
 * patterns into typed tags, and the round trip between tagged text and XLIFF inline elements.
 */
using System.Linq;
using System.Text.RegularExpressions;
using TELTATRO.AppKit;
using TELTATRO.TextUtilitiesKit;
using Xunit;

namespace XliffKit.Tests
{
    public class TokenizedStringTests
    {
        [Fact]
        public void SplitterEndsSentencesBeforeACapitalAndKeepsTheSpaceWithThem()
        {
            // "e.g." does not end a sentence because a lowercase word follows. Trailing spaces,
            // even two, stay with the segment before them.
            var parts = SegmentSplitter.GetShared("en").Split(TokenizedString.Create("Use e.g. this one. Next <b>one</b>! Last?  End")).Select(s => s.ComparisonString).ToArray();
            Assert.Equal(new[] { "Use e.g. this one. ", "Next <b>one</b>! ", "Last?  ", "End" }, parts);
            // The full-width full stop ends a sentence with no space after it.
            Assert.Equal(new[] { "一。", "二。" }, SegmentSplitter.GetShared("ja").Split(TokenizedString.Create("一。二。")).Select(s => s.ComparisonString).ToArray());
        }

        [Fact]
        public void MarkupAndUntranslatablesBecomePairedTags()
        {
            // The regex marks [%=Name%] as untranslatable. It becomes an isolated tag like br, so
            // it is left out of the display text.
            ITokenizedString ts = TokenizedString.CreateFromTagged("<p>Say <b>hi</b> to [%=Name%]<br/></p>", new[] { new Regex(@"\[%=.+?%\]") });
            Assert.Equal("Say hi to ", ts.DisplayString);
            Assert.Equal(new[] { TagType.Start, TagType.Start, TagType.End, TagType.Isolated, TagType.Isolated, TagType.End }, ts.Tags.Select(t => t.Type).ToArray());
            // Tags 1 and 2 are the b start and end tags. Sharing an ID is what pairs them.
            Assert.Equal(((ISubTagToken)ts.Tags[1]).ID, ((ISubTagToken)ts.Tags[2]).ID);
            // Meat drops the outer p pair, the trailing placeholder, the br and the space before
            // them.
            Assert.Equal("Say <b>hi</b> to", ts.Meat.TaggedString);
            Assert.Equal("<p>Say <b>hi</b> to [%=Name%]<br/></p>", ts.TaggedString);
        }

        [Fact]
        public void XliffFormKeepsTagsAndEntities()
        {
            ITokenizedString ts = TokenizedString.CreateFromTagged("A &amp; <i class=\"x\">B</i>");
            // The i pair becomes bpt and ept elements with id 1, each holding the escaped original
            // tag, while &amp; stays an entity.
            Assert.Equal("A &amp; <bpt xmlns=\"urn:oasis:names:tc:xliff:document:1.2\" id=\"1\">&lt;i class=\"x\"&gt;</bpt>B<ept xmlns=\"urn:oasis:names:tc:xliff:document:1.2\" id=\"1\">&lt;/i&gt;</ept>", ts.XliffString);
            ITokenizedString back = TokenizedString.CreateFromXliff(ts.XliffString);
            Assert.True(ts.Equals(back));
            Assert.Equal("A & B", back.DisplayString);
            Assert.NotEqual(ts.TaggedString, ts.ScrambledString);
            Assert.Equal(ts.Tags.Count, TokenizedString.CreateFromXliff(ts.ScrambledXliffString).Tags.Count);
            // An already escaped entity is not unescaped a second time.
            Assert.Equal("&amp;copy;", TokenizedString.CreateFromXliff("&amp;copy;").XliffString);
        }
    }
}
