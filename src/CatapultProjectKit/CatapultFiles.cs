/*
 * Holds extension lists for the kinds of files in a help-authoring project. Each is a static
 * semicolon-separated string without dots, the form that Url.HasExtensionIn and
 * UrlList.FindFilesWithExtensionIn take.
 */
namespace TELTATRO.CatapultProjectKit
{
    // The file types of a Flare (Catapult) project, by their extensions.

    public class CatapultProject
    {
        /// <summary>
        /// Gathers the extension of every single-extension class below except css, plus flprj,
        /// flcts and fldic. It leaves out the topic extensions htm, html, xhtml, dita and ditamap.
        /// </summary>
        public static string AllExtensionList { get { return "flprj;fltoc;flbrs;flglo;flvar;fltar;flskn;flsnp;flmsp;flpgl;flcts;flali;flixl;fldic;mcsyns;flsfs"; } }
    }

    public class CatapultTopicFile
    {
        /// <summary>
        /// Joining with ';' gives "htm;html;xhtml;dita;ditamap", one list that matches both HTML
        /// and DITA topics.
        /// </summary>
        public static string ExtensionList { get { return HtmlExtensionList + ";" + DitaExtensionList; } }
        public static string HtmlExtensionList { get { return "htm;html;xhtml"; } }
        public static string DitaExtensionList { get { return "dita;ditamap"; } }
    }

    /// <summary>
    /// Each class from here on names a single extension: a one-item list that can go wherever a
    /// list is expected.
    /// </summary>
    public class CatapultSnippetFile { public static string ExtensionList { get { return "flsnp"; } } }

    public class CatapultMasterPageFile { public static string ExtensionList { get { return "flmsp"; } } }

    public class CatapultPageLayoutFile { public static string ExtensionList { get { return "flpgl"; } } }

    public class CatapultTocFile { public static string ExtensionList { get { return "fltoc"; } } }

    public class CatapultBrowseSequenceFile { public static string ExtensionList { get { return "flbrs"; } } }

    public class CatapultGlossaryFile { public static string ExtensionList { get { return "flglo"; } } }

    public class CatapultVariableSetFile { public static string ExtensionList { get { return "flvar"; } } }

    public class CatapultTargetFile { public static string ExtensionList { get { return "fltar"; } } }

    public class CatapultSkinFile { public static string ExtensionList { get { return "flskn"; } } }

    public class CatapultSynonymFile { public static string ExtensionList { get { return "mcsyns"; } } }

    public class CatapultSearchFilterSetFile { public static string ExtensionList { get { return "flsfs"; } } }

    public class CatapultAutoIndexFile { public static string ExtensionList { get { return "flali"; } } }

    public class CatapultIndexLinkFile { public static string ExtensionList { get { return "flixl"; } } }

    public class CatapultCssFile { public static string ExtensionList { get { return "css"; } } }
}
