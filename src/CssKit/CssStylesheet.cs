using System;
using System.Collections.Generic;
using TELTATRO.CoreKit;

namespace TELTATRO.CssKit
{
    public class CssExpression
    {
        public string ToNakedString() { throw new NotImplementedException(); }
    }

    public class CssDeclarationItem
    {
        public string Name { get; private set; }
        public CssExpression Expression { get; private set; }
    }

    public class CssRulesetItem
    {
        public void Set(string name, string value) { throw new NotImplementedException(); }
    }

    public class CssStylesheet
    {
        public IUrl SourceUrl { get; private set; }
        public IEnumerable<KeyValuePair<CssRulesetItem, CssDeclarationItem>> TranslatableItems { get { throw new NotImplementedException(); } }
        public void Load(IUrl url, bool readOnly) { throw new NotImplementedException(); }
        public void Save() { throw new NotImplementedException(); }
    }
}
