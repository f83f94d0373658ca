/*
 * Keeps string settings as entry elements, with key and value attributes, under a settings root in
 * an XML file. The file is loaded once when the store is constructed and saved whole after every
 * change, and a missing file starts an empty document. Also provides a TextReader over a string
 * whose read position can be moved.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml;

namespace TELTATRO.CoreKit
{
    /// <summary>
    /// The application's settings store: an XML file in the user's application data folder.
    /// A key that is absent gives the caller's default.
    /// </summary>
    public class Registry
    {
        private static Registry smShared;
        private readonly IUrl mFile;
        private readonly XmlDocument mDocument = new XmlDocument();

        public static Registry Shared
        {
            // Created on first use, at Settings.xml in the per-user application data folder.
            get { return smShared ?? (smShared = new Registry(Url.CompanyUserApplicationDataPath.AddFile("Settings.xml"))); }
        }

        public Registry(IUrl file)
        {
            mFile = file;
            if (file.DoesFileExist())
            {
                mDocument.Load(file.ToFileSystemPath());
            }
            else
            {
                mDocument.LoadXml("<settings />");
            }
        }

        private string GetString(string key, string defaultValue)
        {
            XmlElement entry = Find(key);
            // An entry without a value attribute gives an empty string, which GetInt and GetBool
            // cannot parse, so they return their default.
            return entry == null ? defaultValue : entry.GetAttribute("value");
        }

        public int GetInt(string key, int defaultValue)
        {
            return Value.GetIntValue(GetString(key, null), defaultValue);
        }

        public bool GetBool(string key, bool defaultValue)
        {
            bool result;
            // Boolean.TryParse accepts "true" and "false" in any case; anything else gives the
            // default.
            return Boolean.TryParse(GetString(key, null), out result) ? result : defaultValue;
        }

        public void SetAttribute(string key, string value)
        {
            XmlElement entry = Find(key);
            if (entry == null)
            {
                entry = mDocument.CreateElement("entry");
                entry.SetAttribute("key", key);
                mDocument.DocumentElement.AppendChild(entry);
            }
            entry.SetAttribute("value", value);
            // The folder may not exist yet for a new file, so it is created before the save.
            FileSystem.Shared.CreateDirectory(mFile.ToFolder());
            mDocument.Save(mFile.ToFileSystemPath());
        }

        private XmlElement Find(string key)
        {
            foreach (XmlElement entry in mDocument.DocumentElement.GetElementsByTagName("entry"))
            {
                // Keys are compared ordinally and case-sensitively. With duplicate keys, the first
                // in document order is used for both reading and setting.
                if (entry.GetAttribute("key") == key)
                {
                    return entry;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// A reader over a string whose position can be read and set.
    /// </summary>
    public class SeekableTextReader : TextReader
    {
        private readonly string mText;

        public SeekableTextReader(string text)
        {
            mText = text ?? String.Empty;
        }

        public int Position { get; set; }

        public override int Peek() { return Position < mText.Length ? mText[Position] : -1; }

        /// <summary>
        /// Past the end, Read and Peek return -1 and Position stops moving. TextReader members
        /// built on Read also move Position.
        /// </summary>
        public override int Read() { return Position < mText.Length ? mText[Position++] : -1; }
    }
}
