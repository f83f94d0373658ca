/*
 * Builds a small modal form in code that asks for a name. The form closes with OK only once the
 * trimmed name is non-empty and differs, ignoring case, from every existing name. Clicking OK
 * validates the name, and a refusal shows its reason in a label while the form stays open; Cancel
 * and Escape close the form at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace TELTATRO.AppKit
{
    /// <summary>
    /// Asks for a new name: refuses an empty name and one of the names that exist already.
    /// </summary>
    public class NewFilenameDialog : IDisposable
    {
        private readonly Form mForm;
        private readonly TextBox mTextBox;
        private readonly Label mError;
        private readonly IEnumerable<string> mExistingNames;

        public NewFilenameDialog(string title, string label, IEnumerable<string> existingNames)
        {
            // A null list counts as empty. The sequence is enumerated again at each validation, so
            // a lazy one gives its current items.
            mExistingNames = existingNames ?? Enumerable.Empty<string>();
            mForm = new Form { Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, StartPosition = FormStartPosition.CenterParent, ClientSize = new System.Drawing.Size(320, 110) };
            mTextBox = new TextBox { Left = 110, Top = 12, Width = 195 };
            mError = new Label { Left = 10, Top = 42, Width = 300 };
            // OK has no DialogResult of its own, so a click leaves the form open until Accept sets
            // one.
            Button ok = new Button { Text = "OK", Left = 150, Top = 72, Width = 75 };
            Button cancel = new Button { Text = "Cancel", Left = 230, Top = 72, Width = 75, DialogResult = DialogResult.Cancel };
            ok.Click += (sender, e) => Accept();
            mForm.Controls.AddRange(new Control[] { new Label { Text = label, Left = 10, Top = 15, Width = 95 }, mTextBox, mError, ok, cancel });
            mForm.AcceptButton = ok;
            mForm.CancelButton = cancel;
        }

        public string NewFilename { get { return mTextBox.Text.Trim(); } }

        /// <summary>Why the name typed is refused, or null when it can be taken.</summary>
        private string ValidateName()
        {
            if (NewFilename.Length == 0)
            {
                return "Please enter a name.";
            }
            // The typed name is trimmed before the comparison, so " Intro " is refused when
            // "intro" exists.
            if (mExistingNames.Any(n => String.Equals(n, NewFilename, StringComparison.OrdinalIgnoreCase)))
            {
                return "A filter with this name exists already.";
            }
            return null;
        }

        private void Accept()
        {
            mError.Text = ValidateName();
            // A Label stores a null Text as an empty string, so a null from ValidateName gives
            // length 0 and the form closes with OK.
            if (mError.Text.Length == 0)
            {
                mForm.DialogResult = DialogResult.OK;
            }
        }

        public DialogResult Run(Control owner)
        {
            return owner == null ? mForm.ShowDialog() : mForm.ShowDialog(owner);
        }

        public void Dispose()
        {
            mForm.Dispose();
        }
    }
}
