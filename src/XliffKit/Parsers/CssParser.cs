/*
 * Extracts translatable CSS declaration values. The constructor loads the stylesheet.
 * GetSkeletonStrings copies the original file to the skeleton path, reloads that copy and walks
 * the translatable items of both stylesheets in step. Each non-blank value becomes a result, and
 * its declaration in the skeleton is overwritten with the matching placeholder before the copy is
 * saved, so the base Restore can later swap translations back in.
 */
using System;
using System.Collections.Generic;

using TELTATRO.TextUtilitiesKit;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.CssKit;

namespace TELTATRO.XliffKit
{
    public class CssParser : Parser
    {
        protected override string Xpath { get { return string.Empty; } }
        protected CssStylesheet Stylesheet { get; set; }        

        public CssParser(IUrl url, string sourceLanguage)
            : base(url, sourceLanguage)
        {
            // Load the CSS file
            var stylesheet = new CssStylesheet();
            stylesheet.Load(url);
            Stylesheet = stylesheet;
        }

        protected override IEnumerable<KeyValuePair<string, ITokenizedString>> GetSkeletonStrings()
        {
            IList<KeyValuePair<string, ITokenizedString>> results = new List<KeyValuePair<string, ITokenizedString>>();

            CssStylesheet skeletonCss = this.DuplicateToSkeleton();

            // Items are paired by index. This holds because the skeleton is a file copy of the
            // same stylesheet, so both lists have the same order and length.
            var translatableItems = new List<KeyValuePair<CssRulesetItem, CssDeclarationItem>>(this.Stylesheet.TranslatableItems);
            var skeletonItems = new List<KeyValuePair<CssRulesetItem, CssDeclarationItem>>(skeletonCss.TranslatableItems);
            for (int i = 0; i < translatableItems.Count; i++)
            {
                var srcKVP = translatableItems[i];
                var tgtKVP = skeletonItems[i];

                string naked = srcKVP.Value.Expression.ToNakedString();
                if (string.IsNullOrEmpty(naked.Trim()))
                {
                    continue;
                }

                var tstring = TokenizedString.Create(naked);
                // A declaration named font-family gives the restype x-font-family.
                string restype = "x-" + srcKVP.Value.Name;

                results.Add(new KeyValuePair<string, ITokenizedString>(restype, tstring));

                // The placeholder number is results.Count after the add, so the nth kept value
                // gets id n, which matches the 1-based ID that Extract gives its unit.
                tgtKVP.Key.Set(srcKVP.Value.Name, TranslationUnit.StringFromID(results.Count));
            }

            if (skeletonCss != null)
            {
                // And save the file
                skeletonCss.Save();
            }

            return results;
        }

        private CssStylesheet DuplicateToSkeleton()
        {
            FileSystem.Shared.CopyFile(Original, Skeleton);
            var css = new CssStylesheet();
            css.Load(Skeleton);

            return css;
        }
    }
}
