/*
 * Turns a Doc-To-Help project database, opened through OleDb, into translatable strings, and later
 * writes translations back into a copy of that database. GetSkeletonStrings reads variables,
 * keywords, groups and the titles of files that hold exactly one topic, and records a matching
 * source comment for each string. Restore copies the skeleton's project file and applies every
 * XLIFF in the folder tree whose target language matches. It renames rows in the variables,
 * keywords, groups, topics, files and links tables, then rewrites link attributes inside those
 * XLIFF files and image links inside Word skeletons. The old-to-new maps built during the first
 * pass drive all later rewriting, so that pass must finish first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using TELTATRO.CoreKit;
using TELTATRO.AppKit;
using TELTATRO.TextUtilitiesKit;
using TELTATRO.XmlKit;
using TELTATRO.CatapultD2HImportKit;
using System.Data.OleDb;
using TELTATRO.MsWordInteropKit;
using System.Text.RegularExpressions;

namespace TELTATRO.XliffKit
{
    /// <summary>
    /// A Converter that segments and retrieves translatable equivalencies for Doc-To-Help skeletons back into XLIFF. 
    /// </summary>
    public class DocToHelpConverter : Converter
    {
		/// <summary>
		/// Grows in step with the list built by GetSkeletonStrings: every string added there is
		/// paired with one entry added here, so entry n describes string n.
		/// </summary>
		private List<string> mSourceCommentEntries;

		/// <summary>
		/// Initializes a new DocToHelpConverter object.
		/// </summary>
		/// <param name="url">The IUrl pointing to the filtered packet.</param>
		/// <param name="sourceLanguage">The language of the text in the packet.</param>
		/// <param name="filter">Any filter information that affects conversion to XLIFF.</param>
		public DocToHelpConverter(IUrl url, string sourceLanguage, XmlDocument filter) : base(url, sourceLanguage, filter) {
			mSourceCommentEntries = new List<string>();
		}

		/// <summary>
		/// Gets the source comments for the translation units.
		/// </summary>
		public override List<string> SourceCommentEntries {
			get {
				return mSourceCommentEntries;
			}
		}

		/// <summary>
		/// Returns strings tagged D2H_VARIABLE, D2H_KEYWORD, D2H_GROUP and D2H_TOPIC_TITLE, in that
		/// order. A single-topic file's title is returned only when no source segment of the XLIFF
		/// made for that file reads exactly the same, so titles already carried there are not
		/// duplicated.
		/// </summary>
		protected override IEnumerable<KeyValuePair<string, ITokenizedString>> GetSkeletonStrings() {
			List<KeyValuePair<string, ITokenizedString>> returnStrings = new List<KeyValuePair<string, ITokenizedString>>();
			DatabaseWrapper dbWrap = new DatabaseWrapper(Original.ToFileSystemPath());
			using (OleDbConnection conn = dbWrap.CreateConnection()) {
				conn.Open();

				List<AccessVariable> variables = dbWrap.GetVariables();
				foreach (AccessVariable variable in variables) {
					// Each Add to mSourceCommentEntries is paired with the Add to returnStrings
					// below it; keep them together so the indices stay aligned.
					mSourceCommentEntries.Add(string.Format("Variable: {0}", variable.Name));
					returnStrings.Add(new KeyValuePair<string, ITokenizedString>
						("D2H_VARIABLE", new TokenizedString(variable.Text)));
				}

				List<AccessKeyword> keywords = dbWrap.GetKeywords();
				foreach (AccessKeyword keyword in keywords) {
					mSourceCommentEntries.Add("Keyword");
					returnStrings.Add(new KeyValuePair<string, ITokenizedString>
						("D2H_KEYWORD", new TokenizedString(keyword.Name)));
				}

				List<AccessGroup> groups = dbWrap.GetGroups();
				foreach (AccessGroup group in groups) {
					mSourceCommentEntries.Add("Group");
					returnStrings.Add(new KeyValuePair<string, ITokenizedString>
						("D2H_GROUP", new TokenizedString(group.Name)));
				}

				// Singletopic titles don't contain user-translatable content.
				// Translatable filenames are pulled from xlf, not skl.
				// Grab titles for the other files.
				List<int> singletopicFileIds = GetSingletopicFileIds(dbWrap);
				foreach (int singletopicFileId in singletopicFileIds) {
					// The file list is re-read for each ID; the row whose ID matches gives this
					// file's name and title.
					List<AccessFile> projectFiles = dbWrap.GetProjectFiles();
					AccessFile singletopicFile = projectFiles.Where(file => file.ID == singletopicFileId).FirstOrDefault();

					// The file name is resolved beside the project file, and the files in that
					// folder are scanned for XLIFF made from it.
					IUrl singletopicUrl = Original.ToFolder().AddFile(singletopicFile.Name);
					UrlList allXlf = FileSystem.Shared.CollectFiles(singletopicUrl.ToFolder());
					bool foundTitle = false;
					foreach (Url xlfUrl in allXlf) {
						// foundTitle ends all three nested loops once the title has been seen in
						// any segment.
						if (foundTitle) {
							break;
						}
						// An XLIFF counts when removing .xlf and then the language marker from its
						// URL yields the file's own URL.
						if (xlfUrl.HasExtensionIn("xlf") && xlfUrl.RemoveExtension().GetUrlWithoutLanguage().Equals(singletopicUrl)) {
							XliffFile xlf = XliffFile.GetXliff(xlfUrl);
							foreach (TranslationUnit tu in xlf.TranslationUnits) {
								if (foundTitle) {
									break;
								}
								foreach (Segment seg in tu.SegSource.Segments) {
									if (foundTitle) {
										break;
									}
									// The comparison is exact and untrimmed, against the display
									// string.
									if (seg.TokenizedString.DisplayString == singletopicFile.Title) {
										foundTitle = true;
									}
								}
							}
						}
					}
					if (!foundTitle) {
						mSourceCommentEntries.Add("Topic Title");
						returnStrings.Add(new KeyValuePair<string, ITokenizedString>
							("D2H_TOPIC_TITLE", new TokenizedString(singletopicFile.Title)));
					}
				}
			}
			return returnStrings;
		}

        /// <summary>
        /// Restores a translated xliff back into Doc-To-Help format.
        /// </summary>
        /// <param name="xliff">The XliffFile object to restore from.</param>
        /// <param name="inFile">The Url of the file to copy from.</param>
        /// <param name="outFile">The Url of the file to write to.</param>
        public override void Restore(XliffFile xliff, IUrl inFile, IUrl outFile) {
            // Database writes go to the copy at outFile, while the XLIFF and Word skeletons found
            // beside the input are changed in place further down.
            IUrl file = inFile.HasExtensionIn("skl") ? inFile.RemoveExtension() : inFile;  // If fromPath ends in .skl, strip this as well
            FileSystem.Shared.CopyFile(file, outFile);
            DatabaseWrapper dbWrap = new DatabaseWrapper(outFile.ToFileSystemPath());
			// Only XLIFF files under the input's folder whose target language equals the one being
			// restored take part, both as translation sources and as targets of link rewriting.
			UrlList xlfList = FileSystem.Shared.CollectFiles(file.ToFolder(), FileTreeOperation.ToBottom).FindFilesWithExtensionIn("xlf");
			xlfList = new UrlList(xlfList.Where(xlfUrl => {
				return XliffFile.GetXliff(xlfUrl).TargetLanguage == xliff.TargetLanguage;
			}));

			// beforeLinksTranslation maps a new topic title to the links pointing at renamed
			// topics; beforeTitlesVariables maps an old title to a new one; dirtyLinksToShow maps
			// a translated glossary term to the links aimed at 'gloss_' plus its source.
			// dirtyGlossaryLinks and dirtyKeywords map old text to new. In each old-to-new map the
			// first translation seen for a key wins.
			Dictionary<string, List<AccessLink>> beforeLinksTranslation = new Dictionary<string, List<AccessLink>>();
			Dictionary<string, string> beforeTitlesVariables = new Dictionary<string, string>();
			Dictionary<string, List<AccessLink>> dirtyLinksToShow = new Dictionary<string, List<AccessLink>>();
			Dictionary<string, string> dirtyGlossaryLinks = new Dictionary<string, string>();
			Dictionary<string, string> dirtyKeywords = new Dictionary<string, string>();

			// All database updates in Restore run through this one connection, which stays open
			// until the XLIFF and Word files have also been rewritten.
			using (OleDbConnection conn = dbWrap.CreateConnection()) {
				conn.Open();
				foreach (Url projectXlfUrl in xlfList) {
					XliffFile projectXliff = XliffFile.GetXliff(projectXlfUrl);
					// A name ending in .d2h.xlf marks the project's own XLIFF, whose units are
					// flagged as variables, keywords, groups or titles; any other XLIFF is treated
					// as document content.
					if (projectXlfUrl.RemoveExtension().HasExtensionIn("d2h")) {
						RestoreFromD2HXliff(dbWrap, conn, projectXliff, beforeTitlesVariables, beforeLinksTranslation, dirtyKeywords);
					}
					else {
						foreach (TranslationUnit ctu in projectXliff.TranslationUnits) {
							for (int i = 0; i < ctu.SegmentCount; i++) {
								// Segments with a blank target are skipped. Each translated
								// segment's trimmed source is tried both as a glossary term and as
								// a topic title.
								if (!string.IsNullOrWhiteSpace(ctu.Target.Segments[i].TokenizedString.DisplayString)) {
									string source = ctu.SegSource.Segments[i].TokenizedString.DisplayString.Trim();
									string target = ctu.Target.Segments[i].TokenizedString.DisplayString.Trim();

									// Glossary entries are linked through 'gloss_' plus the term;
									// for example, source 'Index' looks up links to 'gloss_Index'.
									List<AccessLink> sourceLinks = dbWrap.GetLinksToResource("gloss_" + source);
									foreach (AccessLink link in sourceLinks) {
										if (!dirtyGlossaryLinks.ContainsKey(source)) {
											dirtyGlossaryLinks.Add(source, target);
										}
										if (!dirtyLinksToShow.ContainsKey(target)) {
											dirtyLinksToShow.Add(target, new List<AccessLink>());
										}
										dirtyLinksToShow[target].Add(link);
									}

									// This is called for every translated segment, but it changes
									// the database only when a topic or a topicless file has
									// exactly this source as its title.
									TryReplaceTopicTitle(dbWrap, conn, source, target, beforeTitlesVariables, beforeLinksTranslation);
								}
							}
						}
					}
				}

				// Get updated filenames
				List<int> singletopicFileIds = GetSingletopicFileIds(dbWrap);
				// Single-topic files carry the title too, so any whose title equals a replaced old
				// title is renamed in the files table as well.
				foreach (AccessFile fileToCheck in dbWrap.GetProjectFiles().Where(accessFile => singletopicFileIds.Contains(accessFile.ID))) {
					foreach (string oldTitle in beforeTitlesVariables.Keys) {
						if (fileToCheck.Title == oldTitle) { // File matches dirty title
							using (OleDbCommand command = conn.CreateCommand()) {
								command.CommandText = "UPDATE [files] SET title = @newTitle WHERE id = @id";
								command.Parameters.AddWithValue("@newTitle", beforeTitlesVariables[oldTitle]);
								command.Parameters.AddWithValue("@id", fileToCheck.ID.ToString());
								command.ExecuteNonQuery();
							}
						}
					}
				}
				// Dirties titles and variables are set in database
				UpdateDatabaseLinks(conn, beforeLinksTranslation, false);
				// Title links were written in the topic= form above; glossary links are written
				// here in the tag=gloss_ form.
				UpdateDatabaseLinks(conn, dirtyLinksToShow, true);

				// Update xlf links
				Regex d2hLinkGrabber = new Regex("d2hml=(\".*?\")");
				// Order matters: each call saves the files it changed, and keyword= runs last so
				// its replacements land over earlier ones. topic= and keyword= keep spaces, while
				// tag= compares titles with spaces turned into underscores, so 'Getting Started'
				// is sought as tag=Getting_Started.
				UpdateXliffLinks(d2hLinkGrabber, "topic=", beforeTitlesVariables, xlfList, true);
				UpdateXliffLinks(d2hLinkGrabber, "tag=", beforeTitlesVariables, xlfList, false);
				UpdateXliffLinks(d2hLinkGrabber, "tag=gloss_", dirtyGlossaryLinks, xlfList, true);
				UpdateXliffLinks(d2hLinkGrabber, "keyword=", dirtyKeywords, xlfList, true); // Keywords have priority!

				// Update titles in Word links
				Regex subTitleGrabber = new Regex("&lt;span class=\"C1HSecondaryPart\"&gt;(.*?&lt;/span&gt;)");
				// This pattern finds escaped C1HSecondaryPart spans, where glossary and keyword
				// text is also rewritten; the escaped closing span ends each attribute match.
				UpdateXliffLinks(subTitleGrabber, "tag=gloss_", dirtyGlossaryLinks, xlfList, true);
				UpdateXliffLinks(subTitleGrabber, "keyword=", dirtyKeywords, xlfList, true); // Keywords have priority!

				// Check last time for Word images
				UrlList allWordSkl = FileSystem.Shared.CollectFiles(inFile.ToFolder(), FileTreeOperation.ToBottom).FindFilesWithExtensionIn("skl");
				allWordSkl = new UrlList(allWordSkl.Where(url => url.RemoveExtension().HasExtensionIn("doc;docx")));
				UpdateWordLinks(beforeTitlesVariables, allWordSkl); // Restored titles
				UpdateWordLinks(dirtyKeywords, allWordSkl); // Priorities!
			}
        }

		/// <summary>
		/// Returns the IDs of files that hold exactly one topic, in order of first appearance. An
		/// ID goes into fileIds the first time it is seen and into ignoreFileIds on any repeat. For
		/// example, topic file IDs 3, 5, 3 give fileIds [3, 5], ignoreFileIds [3] and the result
		/// [5]. Files with no topic never appear.
		/// </summary>
		private List<int> GetSingletopicFileIds(DatabaseWrapper dbWrap) {
			List<AccessTopic> topics = dbWrap.GetTopics();

			List<int> fileIds = new List<int>();
			List<int> ignoreFileIds = new List<int>();
			List<int> allSingleTopicIds = new List<int>();
			foreach (AccessTopic topic in topics) {
				if (fileIds.Contains(topic.TopicFileID)) {
					ignoreFileIds.AddUnique(topic.TopicFileID);
				}
				else {
					fileIds.AddUnique(topic.TopicFileID);
				}
			}
			foreach (int fileId in fileIds) {
				if (!ignoreFileIds.Contains(fileId)) {
					allSingleTopicIds.AddUnique(fileId);
				}
			}
			return allSingleTopicIds;
		}

        /// <summary>
        /// Similar to the preexisting restore method, but for D2H xliff documents alone. Updates 
        /// ST project file to work with translated xliff, assuming the xliff is a perfect match for the incoming skeleton
        /// </summary>
        /// <param name="dbWrap">The helper class to access the proj file with</param>
        /// <param name="xlf">The xliff document to work with incoming from Doc</param>
        private void RestoreFromD2HXliff(DatabaseWrapper dbWrap, OleDbConnection conn, XliffFile xlf, Dictionary<string, string> dirtyTitles, Dictionary<string, List<AccessLink>> dirtyLinks, Dictionary<string, string> dirtyKeywords) {
            // A unit is applied only when its trimmed replacement text is non-empty and differs
            // from its trimmed source. The update for each of the unit's flags is run in turn, and
            // a unit with several flags gets each update. Rows are matched by their exact old
            // text.
            foreach (TranslationUnit tu in xlf.TranslationUnits) {
                string oldValue = tu.Source.TokenizedString.ComparisonString.Trim();
                string newValue = GetReplacementString(xlf, tu).Trim();
                if (!string.IsNullOrEmpty(newValue) && oldValue != newValue) {
                    // Check for hits in .proj variables
                    if (tu.IsDocToHelpVariable) {
                        using (OleDbCommand command = conn.CreateCommand()) {
							command.CommandText = "UPDATE [variables] SET [text] = @newText WHERE [text] = @oldText";
							command.Parameters.AddWithValue("@newText", newValue);
							command.Parameters.AddWithValue("@oldText", oldValue);
							command.ExecuteNonQuery();
						}
                    }

                    // Check for hits in .proj keywords
                    if (tu.IsDocToHelpKeyword) {
                        using (OleDbCommand command = conn.CreateCommand()) {
							command.CommandText = "UPDATE [keywords] SET [name] = @newName WHERE [name] = @oldName";
							command.Parameters.AddWithValue("@newName", newValue);
							command.Parameters.AddWithValue("@oldName", oldValue);
							command.ExecuteNonQuery();
							// Only keywords are recorded for later link rewriting, and the first
							// new name for an old keyword wins.
							if (!dirtyKeywords.ContainsKey(oldValue)) {
								dirtyKeywords.Add(oldValue, newValue);
							}
						}
                    }

                    // Check for hits in .proj topic groups
                    if (tu.IsDocToHelpGroup) {
                        using (OleDbCommand command = conn.CreateCommand()) {
                            command.CommandText = "UPDATE [groups] SET [name] = @newName WHERE [name] = @oldName";
                            command.Parameters.AddWithValue("@newName", newValue);
                            command.Parameters.AddWithValue("@oldName", oldValue);
                            command.ExecuteNonQuery();
                        }
                    }

                    // Check for hits in .proj multitopic names or singletopic filenames
                    if (tu.IsDocToHelpTopicTitle) {
						// Besides renaming, this records the title pair and the links into the
						// renamed topics for later link updates.
						TryReplaceTopicTitle(dbWrap, conn, oldValue, newValue, dirtyTitles, dirtyLinks);
                    }
                }
            }
		}

		/// <summary>
		/// These are the files with TopicID 0; they are checked when a title matches no topic row.
		/// </summary>
		private IEnumerable<AccessFile> GetTopiclessProjectFiles(DatabaseWrapper dbWrap) {
			return dbWrap.GetProjectFiles().Where(pf => pf.TopicID == 0);
		}

		/// <summary>
		/// Renames every topic titled oldTitle. When rows change, the old-to-new pair is added to
		/// dirtyTitles if absent, and every link whose Goto equals one of those topics' IDs is
		/// listed under newTitle. When none change, a topicless file with that title still gets its
		/// pair recorded, so file titles can be updated later without touching links.
		/// </summary>
		private void TryReplaceTopicTitle(DatabaseWrapper dbWrap, OleDbConnection conn, string oldTitle, string newTitle, Dictionary<string, string> dirtyTitles, Dictionary<string, List<AccessLink>> dirtyLinks) {
			using (OleDbCommand command = conn.CreateCommand()) {
				command.CommandText = "UPDATE [topics] SET title = @newTitle WHERE title = @oldTitle";
				command.Parameters.AddWithValue("@newTitle", newTitle);
				command.Parameters.AddWithValue("@oldTitle", oldTitle);
				// The topic list is fetched before the UPDATE runs, so this filter on oldTitle
				// picks out the topics being renamed.
				IEnumerable<AccessTopic> topics = dbWrap.GetTopics().Where(topic => topic.Title == oldTitle);
				if (command.ExecuteNonQuery() > 0) {
					if (!dirtyTitles.ContainsKey(oldTitle)) {
						dirtyTitles.Add(oldTitle, newTitle);
					}
					List<int> changedFileIds = new List<int>();
					foreach (AccessTopic at in topics) {
						// These are topic IDs, compared below with each link's Goto.
						changedFileIds.Add(at.ID);
					}
					IEnumerable<AccessLink> links = dbWrap.GetLinks().Where(link => changedFileIds.Contains(link.Goto));
					foreach (AccessLink link in links) {
						if (!dirtyLinks.ContainsKey(newTitle)) {
							dirtyLinks.Add(newTitle, new List<AccessLink>());
						}
						dirtyLinks[newTitle].Add(link);
					}
				}
				else {
					// Try again with topicless
					foreach (AccessFile projectFile in GetTopiclessProjectFiles(dbWrap)) {
						if (projectFile.Title == oldTitle && !dirtyTitles.ContainsKey(oldTitle)) {
							// File names are also "titles", but don't have width/height markup and don't map to hrefs in xliff
							dirtyTitles.Add(oldTitle, newTitle);
						}
					}
				}
			}
		}

		/// <summary>
		/// Rewrites link attributes that start with the given prefix in every listed XLIFF, once
		/// per entry of the map. Excluded hidden units first get their target rebuilt from the
		/// source. Then every target segment is scanned with d2hLinkGrabber, and the attributes
		/// inside each match are renamed. A file is saved only when something in it changed.
		/// </summary>
		private void UpdateXliffLinks(Regex d2hLinkGrabber, string d2hLinkAttributePrefix, Dictionary<string, string> dirtyTitles, UrlList allXlf, bool allowWhitespace) {
			// The attribute runs lazily from the prefix to the first ';', '"' or escaped closing
			// span, which is kept as group 2. For example, in "topic=Intro;x" group 1 is
			// topic=Intro, so topic=Introduction never equals topic=Intro.
			Regex d2hLinkAttributeGrabber = new Regex(string.Format("({0}.*?)(;|\"|(&lt;/span&gt;))", d2hLinkAttributePrefix));
			string keywordPrefix = "keyword=";
			bool isKeyword = d2hLinkAttributePrefix.StartsWith(keywordPrefix);
			foreach (KeyValuePair<string, string> entry in dirtyTitles) {
				// With allowWhitespace false, both sides use underscores in place of spaces,
				// matching how the attribute spells titles.
				string dirtyKey = allowWhitespace ? entry.Key : entry.Key.Replace(' ', '_');
				string dirtyValue = allowWhitespace ? entry.Value : entry.Value.Replace(' ', '_');
				string oldAttribute = d2hLinkAttributePrefix + dirtyKey;
				string newAttribute = d2hLinkAttributePrefix + dirtyValue;
				foreach (Url xlfUrl in allXlf) {
					XliffFile projectXliff = XliffFile.GetXliff(xlfUrl);
					bool projectXliffDirty = false;
					foreach (TranslationUnit projectTU in projectXliff.TranslationUnits) {
						// Provide support for #2035 Redo Issue Type with #87 Filters
						if (projectTU.IsExcluded && projectTU.IsHiddentext) {
							// Only units that are both excluded and hidden have their source
							// searched here; the link text they carry is copied into the target
							// and renamed.
							for (int i = 0; i < projectTU.SegmentCount; i++)
								if (!string.IsNullOrEmpty(projectTU.SegSource.Segments[i].TokenizedString.DisplayString)) {
									string xliffTextValue = projectTU.SegSource.Segments[i].TokenizedString.DisplayString;
									if (xliffTextValue.IndexOf(d2hLinkAttributePrefix) > -1) {
										int attributePosition = xliffTextValue.IndexOf(d2hLinkAttributePrefix);
										// attributeEndPosition is the first ';' after the prefix,
										// or -1 when none follows.
										int attributeEndPosition = attributePosition >= 0 ? xliffTextValue.IndexOf(";", attributePosition) : -1;
										if (isKeyword) {
											// An empty target is first filled with a copy of the
											// source, so the keyword list can be edited in the
											// target.
											if (projectTU.Target.Segments[i].TokenizedString == null || projectTU.Target.Segments[i].TokenizedString.IsEmpty) {
												projectTU.Target.Segments[i].TokenizedString = projectTU.SegSource.Segments[i].TokenizedString.Clone() as ITokenizedString;
											}
											string projectXliffTargetValue = projectTU.Target.Segments[i].TokenizedString.DisplayString;
											int keywordPosition = projectXliffTargetValue.IndexOf(d2hLinkAttributePrefix);
											int keywordEndPosition = keywordPosition >= 0 ? projectXliffTargetValue.IndexOf(";", keywordPosition) : -1;
											// When no ';' follows the prefix, the list runs to the
											// end of the text; for example,
											// 'keyword=Setup,Install' yields 'Setup,Install'.
											if (keywordPosition > keywordEndPosition) {
												keywordEndPosition = projectXliffTargetValue.Length;
											}
											string allKeywordsReplaced = projectXliffTargetValue.Substring(keywordPosition + d2hLinkAttributePrefix.Length, keywordEndPosition - keywordPosition - d2hLinkAttributePrefix.Length);
											// Keywords are comma-separated and compared whole.
											// With dirtyKey 'Install' and dirtyValue
											// 'Installieren', 'Setup,Install' becomes
											// 'Setup,Installieren', while 'Installer' is left
											// alone.
											string[] keywords = allKeywordsReplaced.Split(',');
											for (int j = 0; j < keywords.Length; j++) {
												if (keywords[j] == dirtyKey) {
													keywords[j] = dirtyValue;
													projectXliffDirty = true;
												}
											}
											string stringToMatch = d2hLinkAttributePrefix + allKeywordsReplaced;
											string replacementString = d2hLinkAttributePrefix + string.Join(",", keywords);
											projectTU.Target.Segments[i].TokenizedString = projectTU.Target.Segments[i].TokenizedString.ReplaceText(stringToMatch, replacementString);
										}
										else if (xliffTextValue.Substring(attributePosition) == oldAttribute || (attributePosition < attributeEndPosition && xliffTextValue.Substring(attributePosition, attributeEndPosition - attributePosition) == oldAttribute)) {
											// The attribute must equal oldAttribute exactly,
											// either at the end of the text or up to the next ';'.
											// When it does, the whole target is reset to the
											// source and then renamed.
											projectTU.Target.Segments[i].TokenizedString = projectTU.SegSource.Segments[i].TokenizedString.Clone() as ITokenizedString;
											projectTU.Target.Segments[i].TokenizedString = projectTU.Target.Segments[i].TokenizedString.ReplaceText(oldAttribute, newAttribute);
											projectXliffDirty = true;
										}
									}
								}
						}
						// This pass runs for every unit. An empty target takes a copy of the
						// source first, so untranslated segments still receive renamed links.
						for (int i = 0; i < projectTU.SegmentCount; i++) {
							if (string.IsNullOrEmpty(projectTU.Target.Segments[i].TokenizedString.TaggedString)) {
								projectTU.Target.Segments[i].TokenizedString = projectTU.SegSource.Segments[i].TokenizedString.Clone() as TokenizedString;
							}
							// Each link match is split into the text before group 1, group 1
							// itself and the text after it. Only group 1 passes through the
							// attribute regex, so the surrounding markup is kept.
							string result = d2hLinkGrabber.Replace(projectTU.Target.Segments[i].Content, delegate (Match m) {
								string prefix = m.Value.Substring(0, m.Groups[1].Index - m.Index);
								string middle = d2hLinkAttributeGrabber.Replace(m.Groups[1].Value, delegate (Match attributeMatch) {
									string match = attributeMatch.Groups[1].Value;
									// Keywords aren't necessarily at the end of the string, but are comma-delimited
									if (isKeyword) {
										// The prefix here is always keyword=, so removing its
										// length leaves the comma list.
										string allKeywordsReplaced = match.Substring(keywordPrefix.Length);
										string[] keywords = allKeywordsReplaced.Split(',');
										for (int j = 0; j < keywords.Length; j++) {
											if (keywords[j] == dirtyKey) {
												keywords[j] = dirtyValue;
											}
										}
										// Group 2 puts the terminator back.
										return keywordPrefix + string.Join(",", keywords) + attributeMatch.Groups[2].Value;
									}
									else if (match == oldAttribute) {
										return newAttribute + attributeMatch.Groups[2].Value;
									}
									else {
										return attributeMatch.Value;
									}
								});
								string suffix = m.Value.Substring(m.Groups[1].Index - m.Index + m.Groups[1].Length);
								return prefix + middle + suffix;
							});
							// A changed result is parsed back from XLIFF markup, replacing the
							// target's tokens.
							if (result != projectTU.Target.Segments[i].Content) {
								projectTU.Target.Segments[i].TokenizedString = TokenizedString.CreateFromXliff(result);
								projectXliffDirty = true;
							}
						}
					}
					// A save happens once per map entry and file, and only if something in that
					// file changed.
					if (projectXliffDirty) {
						projectXliff.Save();
					}
				}
			}
		}

		/// <summary>
		/// Each Word skeleton is opened, has its Doc-To-Help image links updated from the
		/// old-to-new map, and is saved over itself.
		/// </summary>
		private void UpdateWordLinks(Dictionary<string, string> dirtyLinks, UrlList allWordSkl) {
			foreach (Url wordUrl in allWordSkl) {
				AsposeWrapper wrapper = new AsposeWrapper();

				wrapper.OpenCurrentDocument(wordUrl, false);
				wrapper.UpdateDocToHelpImageLinks(dirtyLinks);

				// If this file is a .doc file, save it as a .doc file, and otherwise, as a .docx file
				MsWordWrapper.FileFormat fileFormat = wordUrl.RemoveExtension().HasExtensionIn("doc") ? MsWordWrapper.FileFormat.Doc : MsWordWrapper.FileFormat.Docx;
				wrapper.SaveCurrentDocumentAs(wordUrl, fileFormat);
			}
		}

		/// <summary>
		/// Writes renamed link targets into the links table; each key is the new text, and its list
		/// holds the links to rewrite. A link with no OriginalTag is a title link: its text is set
		/// to the key unless it holds '|', which marks an anchor left alone. Other links are
		/// rewritten, except glossary links during the title pass.
		/// </summary>
		private void UpdateDatabaseLinks(OleDbConnection conn, Dictionary<string, List<AccessLink>> dirtiedLinks, bool isGlossaryLink) {
			string glossaryPrefix = isGlossaryLink ? "gloss_" : string.Empty;

			// Write values to .proj
			foreach (KeyValuePair<string, List<AccessLink>> entry in dirtiedLinks) {
				string newText = entry.Key;
				foreach (AccessLink link in entry.Value) {
					string dirtyLink = link.OriginalTag;
					// Represent the way D2h handles links to (1) titles and (2) glossary items
					if (dirtyLink == null) {
						// (1) Title
						// For many reasons, this may be NULL, but it should directly
						// correlate with the first half of links.text; make sure these were updated accordingly
						if (!link.Text.Contains("|")) {
							using (OleDbCommand command = conn.CreateCommand()) {
								command.CommandText = "UPDATE [links] set [text] = @newText WHERE [id] = @id";
								command.Parameters.AddWithValue("@newText", newText);
								command.Parameters.AddWithValue("@id", link.ID.ToString());
								command.ExecuteNonQuery();
							}
						}
						// Don't do anything for text anchors (links to websites and bookmarks within projects)
					}
					else if (!dirtyLink.StartsWith("gloss_") || isGlossaryLink) {
						// (2) Glossary item
						string originalLink = glossaryPrefix + newText;
						// The autolink gets a trimmed, underscored form, while originaltag keeps
						// the spaces. For example, newText 'Open file' with isGlossaryLink gives
						// originaltag 'gloss_Open file' and autolink 'gloss_Open_file'.
						string originalLinkStrongType = glossaryPrefix + newText.Trim().Replace(' ', '_');
						string linkTypeAttribute = isGlossaryLink ? "tag={0}" : "topic={0}";
						string partToFind = string.Format(linkTypeAttribute, dirtyLink);
						string replacementPart = string.Format(linkTypeAttribute, originalLink);
						// link.Text is expected to hold '|'. The part before the first '|' is
						// kept, and in the part after it the old attribute is replaced; for
						// example, 'Abrir|tag=gloss_Abrir' with OriginalTag 'gloss_Abrir' becomes
						// 'Abrir|tag=gloss_Open file'.
						string oldExpected = link.Text.Substring(0, link.Text.IndexOf("|"));
						string oldExpectedPart2 = link.Text.Substring(oldExpected.Length + 1);
						string newExpected = string.Format("{0}|{1}", oldExpected, oldExpectedPart2.Replace(partToFind, replacementPart));
						using (OleDbCommand command = conn.CreateCommand()) {
							command.CommandText = "UPDATE [links] SET [autolink] = @newAutolink, [originaltag] = @newOriginaltag, [text] = @newText WHERE [id] = @id";
							command.Parameters.AddWithValue("@newAutolink", originalLinkStrongType);
							command.Parameters.AddWithValue("@newOriginaltag", originalLink);
							command.Parameters.AddWithValue("@newText", newExpected);
							command.Parameters.AddWithValue("@id", link.ID.ToString());
							command.ExecuteNonQuery();
						}
					}
				}
			}
		}
	}
}
