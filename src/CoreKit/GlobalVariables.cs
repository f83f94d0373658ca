using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("XliffKit.Tests")]

namespace TELTATRO.CoreKit
{
    public static class GlobalVariables
    {
        public static string ProgramTitle { get { return "XliffKit"; } }

        public static string Company { get { return "TELTATRO"; } }

        /// <summary>
        /// The trial check. No licence can be activated in this library, so it is true: what is restored
        /// (and a copy saved with scrambleIfTrial) is scrambled.
        /// </summary>
        public static bool InTrial { get; internal set; } = true;
    }
}

namespace TELTATRO.CoreKit.Localization
{
}
