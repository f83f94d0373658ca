/*
 * Reads tables of a project database over OLE DB into small record classes whose setters are
 * internal, so only this assembly fills them. Each Get method passes a fixed SELECT and a row
 * mapper to Query. Query opens a fresh connection, reads every row into a list and disposes the
 * connection before it returns, so callers get detached lists. NULL columns become empty strings
 * or 0, except a link's original tag, which stays null.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;

namespace TELTATRO.CatapultD2HImportKit
{
    public class AccessVariable
    {
        public string Name { get; internal set; }
        public string Text { get; internal set; }
    }

    public class AccessKeyword
    {
        public string Name { get; internal set; }
    }

    public class AccessGroup
    {
        public string Name { get; internal set; }
    }

    public class AccessFile
    {
        public int ID { get; internal set; }
        public string Name { get; internal set; }
        public string Title { get; internal set; }
        public int TopicID { get; internal set; }
    }

    public class AccessTopic
    {
        public int ID { get; internal set; }
        public int TopicFileID { get; internal set; }
        public string Title { get; internal set; }
    }

    public class AccessLink
    {
        public int ID { get; internal set; }
        public int Goto { get; internal set; }
        public string OriginalTag { get; internal set; }
        public string Text { get; internal set; }
    }

    /// <summary>
    /// Reads a Doc-To-Help project, a Microsoft Access database, through the Access OLE DB provider.
    /// </summary>
    public class DatabaseWrapper
    {
        private readonly string mDatabasePath;

        public DatabaseWrapper(string databasePath)
        {
            mDatabasePath = databasePath;
        }

        public OleDbConnection CreateConnection()
        {
            // The connection string names the ACE OLE DB 12.0 provider and the database path as it
            // was given. Nothing is opened here, and the caller owns the connection it gets.
            return new OleDbConnection(String.Format("Provider=Microsoft.ACE.OLEDB.12.0;Data Source={0};Persist Security Info=False;", mDatabasePath));
        }

        public List<AccessVariable> GetVariables()
        {
            return Query("SELECT [name], [text] FROM [variables]", null, r => new AccessVariable { Name = Text(r, 0), Text = Text(r, 1) });
        }

        public List<AccessKeyword> GetKeywords()
        {
            return Query("SELECT [name] FROM [keywords]", null, r => new AccessKeyword { Name = Text(r, 0) });
        }

        public List<AccessGroup> GetGroups()
        {
            return Query("SELECT [name] FROM [groups]", null, r => new AccessGroup { Name = Text(r, 0) });
        }

        public List<AccessFile> GetProjectFiles()
        {
            return Query("SELECT [id], [name], [title], [topicid] FROM [files]", null, r => new AccessFile { ID = Number(r, 0), Name = Text(r, 1), Title = Text(r, 2), TopicID = Number(r, 3) });
        }

        public List<AccessTopic> GetTopics()
        {
            return Query("SELECT [id], [fileid], [title] FROM [topics]", null, r => new AccessTopic { ID = Number(r, 0), TopicFileID = Number(r, 1), Title = Text(r, 2) });
        }

        public List<AccessLink> GetLinks()
        {
            return Query("SELECT [id], [goto], [originaltag], [text] FROM [links]", null, ReadLink);
        }

        /// <summary>The links whose original tag names the resource.</summary>
        public List<AccessLink> GetLinksToResource(string resource)
        {
            // The resource is wrapped in % wildcards, so it matches anywhere in the original tag:
            // "intro.htm" matches "<a href='intro.htm#top'>".
            return Query("SELECT [id], [goto], [originaltag], [text] FROM [links] WHERE [originaltag] LIKE @resource", "%" + resource + "%", ReadLink);
        }

        private static AccessLink ReadLink(IDataRecord r)
        {
            // OriginalTag is checked for NULL on its own, so a missing tag stays null and can be
            // told apart from an empty one. The other columns go through Text and Number.
            return new AccessLink { ID = Number(r, 0), Goto = Number(r, 1), OriginalTag = r.IsDBNull(2) ? null : Text(r, 2), Text = Text(r, 3) };
        }

        private List<T> Query<T>(string sql, string parameter, Func<IDataRecord, T> read)
        {
            List<T> rows = new List<T>();
            using (OleDbConnection conn = CreateConnection())
            using (OleDbCommand command = conn.CreateCommand())
            {
                conn.Open();
                command.CommandText = sql;
                // Only GetLinksToResource passes a parameter; with null, the command runs with no
                // parameters bound.
                if (parameter != null)
                    command.Parameters.AddWithValue("@resource", parameter);
                using (OleDbDataReader reader = command.ExecuteReader())
                {
                    // Every row is mapped while the reader is open, before the reader, command and
                    // connection are disposed.
                    while (reader.Read())
                        rows.Add(read(reader));
                }
            }
            return rows;
        }

        private static string Text(IDataRecord r, int i) { return r.IsDBNull(i) ? String.Empty : Convert.ToString(r.GetValue(i)); }

        /// <summary>
        /// A NULL becomes 0, and other values go through Convert.ToInt32, so a text column holding
        /// "12" also reads as 12.
        /// </summary>
        private static int Number(IDataRecord r, int i) { return r.IsDBNull(i) ? 0 : Convert.ToInt32(r.GetValue(i)); }
    }
}
