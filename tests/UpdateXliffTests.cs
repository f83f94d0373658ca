/*
 * Tests updating a new XLIFF from an older translated one, with sentence-level matches, fuzzy
 * alternates and thresholds, plus copy saving, loading foreign XLIFF, and splitting and joining
 * segments. Old translations are written as "[" + source + "]", so reused text is easy to spot.
 */
using System.IO;
using System.Linq;
using TELTATRO.TextUtilitiesKit;
using TELTATRO.XliffKit;
using Xunit;

namespace XliffKit.Tests
{
    public class UpdateXliffTests
    {
        /// <summary>
        /// Saves the bracketed French translation of a three-sentence file as old/a_fr.txt.xlf,
        /// edits the middle sentence in place, and returns the old XLIFF loaded through the old
        /// folder. The out parameter receives the XLIFF of the edited file.
        /// </summary>
        private static XliffFile OldAndEdited(TestFiles files, out XliffFile edited)
        {
            var original = files.Write("a.txt", "One sentence here. Another sentence there. A third one stays.\n");
            XliffFile old = XliffFile.GetXliff(original, "en", "fr", null);
            TestFiles.Translate(old, s => "[" + s + "]");
            Directory.CreateDirectory(Path.Combine(files.Folder, "old"));
            Assert.True(old.SaveCopyTo(files.Url("old/a_fr.txt.xlf")));
            old.Cleanup();
            files.Write("a.txt", "One sentence here. Another sentence over there. A third one stays.\n");
            edited = XliffFile.GetXliff(original, "en", "fr", null);
            return XliffFile.GetXliff(files.Url("old/a.txt"), "fr");
        }

        [Fact]
        public void ApplyOldXliffFillsUnchangedAndKeepsAlternatesForEdited()
        {
            using (var files = new TestFiles())
            {
                XliffFile edited;
                XliffFile old = OldAndEdited(files, out edited);
                // Unchanged sentences get their old translation. The edited sentence stays empty
                // and is marked fuzzy, with one alternate at 82 percent.
                Assert.Equal(1, edited.ApplyOldXliff(old, 70, false));
                TranslatableContent target = edited.TranslationUnits[0].Target;
                Assert.Equal("[One sentence here.]", target[0].TokenizedString.DisplayString);
                Assert.True(target[1].IsEmpty);
                Assert.Equal("[A third one stays.]", target[2].TokenizedString.DisplayString);
                Assert.Equal(SegmentStatus.FuzzyMatch, target[1].Status);
                Assert.Equal(82, edited.TranslationUnits[0].Alternates.Single().MatchQuality);
                // Splitting at 4 cuts after "[One". The following Join restores the segment before
                // alternates are applied.
                target[0].Split(4);
                Assert.Equal(new[] { "[One", " sentence here.]" }, target.Segments.Take(2).Select(seg => seg.DisplayString).ToArray());
                target[0].Join(new[] { target[1] });

                // 82 is above 80, so the alternate fills the empty second segment while the first
                // keeps its exact match.
                edited.UseAlternatesWithThreshold(80);
                Assert.Equal("[Another sentence there.]", target[1].TokenizedString.DisplayString);
                Assert.Equal("[One sentence here.]", target[0].TokenizedString.DisplayString);
            }
        }

        [Fact]
        public void UseAlternatesTakesTheBestAboveTheThreshold()
        {
            using (var files = new TestFiles())
            {
                var original = files.Write("d.txt", "Each invoice must be paid within thirty days.\n\nEach invoice must be paid within ten days.\n");
                XliffFile old = XliffFile.GetXliff(original, "en", "fr", null);
                TestFiles.Translate(old, s => "[" + s + "]");
                Directory.CreateDirectory(Path.Combine(files.Folder, "old"));
                old.SaveCopyTo(files.Url("old/d_fr.txt.xlf"));
                old.Cleanup();
                files.Write("d.txt", "Each invoice must be paid within forty days.\n\nEach invoice must be paid within ten days.\n");
                XliffFile edited = XliffFile.GetXliff(original, "en", "fr", null);
                edited.ApplyOldXliff(XliffFile.GetXliff(files.Url("old/d.txt"), "fr"), 70, false);
                // "thirty" scores 93 and "ten" scores 88. Alternates are listed best first.
                Assert.Equal(new[] { 93, 88 }, edited.TranslationUnits[0].Alternates.Select(a => a.MatchQuality).ToArray());

                edited.UseAlternatesWithThreshold(80);
                Segment target = edited.TranslationUnits[0].Target[0];
                Assert.Equal("[Each invoice must be paid within thirty days.]", target.TokenizedString.DisplayString);
                Assert.Equal(93, target.MatchPercent);
            }
        }

        [Fact]
        public void NoAlternateAboveTheSimilarityReached()
        {
            using (var files = new TestFiles())
            {
                XliffFile edited;
                XliffFile old = OldAndEdited(files, out edited);
                // With the threshold equal to the 82 percent match, that match is no longer kept,
                // unlike with 70.
                edited.ApplyOldXliff(old, 82, false);
                Assert.Empty(edited.TranslationUnits[0].Alternates);
                Assert.Equal(0, BerghelDistance.Shared.Compute("kitten", "kitten"));
                Assert.Equal(3, BerghelDistance.Shared.Compute("kitten", "sitting"));
                // Against an empty string, the distance is the other string's length: 7 for
                // "sitting".
                Assert.Equal(7, BerghelDistance.Shared.Compute("", "sitting"));
            }
        }

        [Fact]
        public void CopySavedElsewhereLoadsBackEqual()
        {
            using (var files = new TestFiles())
            {
                var original = files.Write("b.txt", "First. Second.\n");
                XliffFile xliff = XliffFile.GetXliff(original, "en", "fr", null);
                TestFiles.Translate(xliff, s => s.ToUpperInvariant());
                Directory.CreateDirectory(Path.Combine(files.Folder, "copy"));
                Assert.True(xliff.SaveCopyTo(files.Url("copy/b_fr.txt.xlf")));
                // The copy is loaded by naming its original beside it. The assertions check its
                // contents and that the skeleton was copied too.
                XliffFile copy = XliffFile.GetXliff(files.Url("copy/b.txt"), "fr");
                Assert.Equal(xliff.Contents, copy.Contents);
                Assert.True(files.Url("copy/b.txt.skl").DoesFileExist());
                // Count is 2 even though there is one unit. Reload keeps that single unit.
                Assert.Equal(2, copy.Count);
                Assert.Equal("FIRST.", copy.TranslationUnits[0].Target[0].TokenizedString.DisplayString);
                copy.Reload();
                Assert.Single(copy.TranslationUnits);
            }
        }

        [Fact]
        public void XliffFromAnotherToolLoadsWithoutSegSourceAndWithItsOwnStates()
        {
            using (var files = new TestFiles())
            {
                var original = files.Write("e.txt", "First. Second.\n");
                TestFiles.Translate(XliffFile.GetXliff(original, "en", "fr", null), s => s.ToUpperInvariant());
                // Removing seg-source and replacing every state with an unknown value mimics XLIFF
                // written by another tool.
                string xlf = System.Text.RegularExpressions.Regex.Replace(files.Read("e_fr.txt.xlf"), "<seg-source>.*?</seg-source>", "", System.Text.RegularExpressions.RegexOptions.Singleline);
                files.Write("e_fr.txt.xlf", System.Text.RegularExpressions.Regex.Replace(xlf, "state=\"[^\"]*\"", "state=\"x-checked\""));
                Assert.Equal("First. Second.\n", files.Restore(original, "fr", "source.txt", true));

                TranslatableContent target = XliffFile.GetXliff(original, "fr").TranslationUnits[0].Target;
                var read = new System.Collections.Generic.List<string>();
                foreach (Segment seg in target)
                    read.Add(seg.DisplayString);
                // The non-generic enumerator must yield the same segments as the generic one.
                foreach (Segment seg in (System.Collections.IEnumerable)target)
                    read.Add(seg.DisplayString);
                Assert.Equal(new[] { "FIRST.", "SECOND.", "FIRST.", "SECOND." }, read);
            }
        }

        [Fact]
        public void SplitSegmentJoinsBackToTheOriginalUnit()
        {
            using (var files = new TestFiles())
            {
                XliffFile xliff = XliffFile.GetXliff(files.Write("c.txt", "Alpha beta gamma.\n"), "en", "fr", null);
                TranslatableContent segSource = xliff.TranslationUnits[0].SegSource;
                // Splitting at 6 keeps "Alpha " in the first segment, and the new segment gets ID
                // 2.
                Segment second = segSource[0].Split(6);
                Assert.Equal(new[] { "Alpha ", "beta gamma." }, segSource.Segments.Select(s => s.DisplayString).ToArray());
                Assert.Equal(2, second.ID);
                Segment third = second.Split(5);
                segSource[0].Join(new[] { second });
                // After joining, the remaining segments are renumbered 1 and 2.
                Assert.Equal(new[] { 1, 2 }, segSource.Segments.Select(s => s.ID).ToArray());

                segSource[0].Join(new[] { third });
                Assert.Equal("Alpha beta gamma.", segSource.Segments.Single().DisplayString);
            }
        }
    }
}
