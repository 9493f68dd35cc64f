/*
 * Holds one feed item's fields as plain strings and derives two views of its HTML description.
 * GetImageLinks scans the description for every <img> tag and returns each distinct normalized src
 * value. CreateSummaryDescription removes style blocks and tags, cuts the visible text to 500
 * characters, and records the first image's src as SummaryImageLink. Both scans parse src the same
 * way, and both log and stop when a tag cannot be parsed. HasPodcast looks only at the Type field.
 */
using System;
using System.Collections.Generic;

namespace SyvoRia
{
		#region Article
		public class Article
		{
				private string ownerFeedId;
				private string articleId;
				/// <summary>
				/// summaryDescription stays null until CreateSummaryDescription runs.
				/// summaryImageLink is set to an empty string by the constructor and is changed
				/// afterwards only by that method or its setter.
				/// </summary>
				private string title, link, mediaLink, mediaLength, mediaPath, type, pubDate, description, summaryDescription, summaryImageLink, guid, hash, newHash;
				private string mediaServerId = "";

				public Article(string articleId, string ownerFeedId, string title, string link, string mediaLink, string mediaLength, string mediaPath, string mediaServerId, string type, string pubDate, string description, string guid, string hash, string newHash)
				{
						this.OwnerFeedId = ownerFeedId;
						this.ArticleId = articleId;
						this.Title = title;
						this.Link = link;			
						this.MediaLink = mediaLink;
						this.MediaLength = mediaLength;
						this.MediaPath = mediaPath;
						this.Type = type;
						this.PubDate = pubDate;
						this.Description = description;
						this.GUID = guid;
						this.Hash = hash;
						this.NewHash = newHash;
						this.MediaServerId = mediaServerId;

						this.SummaryImageLink = "";
				}

				#region Accessors
				public string ArticleId
				{
						get { return this.articleId; }
						set { this.articleId = value; }
				}
				public string Title
				{
						get { return this.title; }
						set { this.title = value; }
				}	
				public string Link
				{
						get { return this.link; }
						set { this.link = value; }
				}	
				public string MediaLink
				{
						get { return this.mediaLink; }
						set { this.mediaLink = value; }
				}	
				public string MediaLength
				{
						get { return this.mediaLength; }
						set { this.mediaLength = value; }
				}	
				public string MediaPath
				{
						get { return this.mediaPath; }
						set { this.mediaPath = value; }
				}
				public string MediaServerId
				{
						get { return this.mediaServerId; }
						set { this.mediaServerId = value; }
				}	
				public string Type
				{
						get { return this.type; }
						set { this.type = value; }
				}	
				public string PubDate
				{
						get { return this.pubDate; }
						set { this.pubDate = value; }
				}	
				public string Description
				{
						get { return this.description; }
						set { this.description = value; }
				}
				public string SummaryDescription
				{
						get { return this.summaryDescription; }
						set { this.summaryDescription = value; }
				}
				public string SummaryImageLink
				{
						get { return this.summaryImageLink; }
						set { this.summaryImageLink = value; }
				}
				public string GUID
				{
						get { return this.guid; }
						set { this.guid = value; }
				}		
				public string Hash
				{
						get { return this.hash; }
						set { this.hash = value; }
				}
				public string NewHash
				{
						get { return this.newHash; }
						set { this.newHash = value; }
				}

				public string OwnerFeedId
				{
						get { return this.ownerFeedId; }
						set { this.ownerFeedId = value; }
				}
				/// <summary>
				/// True only for a non-empty Type other than html in any letter case. So "mp3"
				/// gives true, while "HTML", "" and null give false.
				/// </summary>
				public bool HasPodcast
				{
						get
						{						
								if (this.type == null || this.type.Length == 0)
										return false;

								return !(string.Compare(this.type, "html", true) == 0);
						}
				}	
				#endregion

				/// <summary>
				/// Search the article description for any images and return their URI values in a list
				/// </summary>
				/// <returns></returns>
				public List<string> GetImageLinks()
				{
						int imgIdx = 0;
						int imgIdxEnd = 0;
						int srcIdx = 0;
						int srcEndIdx = 0;
						int startIdx = 0;
						char quoteType = '"';
						string link = "";

						List<string> images = new List<string>();

						// Each pass finds the next <img case-insensitively, starting from
						// startIdx, and reads only the src attribute that lies inside that tag.
						while ((imgIdx = description.IndexOf("<img", startIdx, StringComparison.OrdinalIgnoreCase)) >= 0)
						{
								// A tag with no closing '>' makes the whole call return null
								// instead of the links found so far, so callers must handle null
								// as well as an empty list.
								if ((imgIdxEnd = description.IndexOf(">", imgIdx)) < 0)
								{ 
										MC_Logger.logit("CreateOfflineDescription: Invalid description format: " + description);
										return null;
								}
								// A src= found beyond this tag's '>' belongs to a later tag and is
								// ignored here; that later tag gets its own pass.
								if ((srcIdx = description.IndexOf("src=", imgIdx, StringComparison.OrdinalIgnoreCase)) > 0 && srcIdx < imgIdxEnd)
								{
										// If not beginning with 'h' or quote, assume no quote
										srcIdx += 4;
										quoteType = description[srcIdx];
										if (quoteType == 'h' || quoteType == 'H')
												quoteType = ' ';
										else
												srcIdx++;
										srcEndIdx = description.IndexOf(quoteType, srcIdx);
										if (srcEndIdx < 0)
										{
												MC_Logger.logit("CreateOfflineDescription: Invalid description format: " + description);
												return null;
										}
										link = description.Substring(srcIdx, srcEndIdx - srcIdx);
										string fixedURI = DataTools.FixURL(link);
										// Duplicates are dropped by exact string match after
										// FixURL, so links keep their first-seen order.
										if (!images.Contains(fixedURI))
												images.Add(fixedURI);
								}
								startIdx = imgIdxEnd + 1;
						}
						return images;
				}

				/// <summary>
				/// Create the first 500 Text characters of an Article Description as its summary<p>
				/// Searches for first image tag and stores link
				/// </summary>
				public void CreateSummaryDescription()
				{
						int imgIdx = 0;
						int imgIdxEnd = 0;
						int srcIdx = 0;
						int srcEndIdx = 0;
						int startIdx = 0;
						char quoteType = '"';
						string link = "";

						// Remove style tags (case insensitive) and the starting/ending tags (but keep content)
						string cleansed = DataTools.RemoveTagWithContent(description, "style");
						// Keep a cloned all-lower version for searching
						string stringLower = cleansed.ToLower();
						System.Text.StringBuilder summaryBuilder = new System.Text.StringBuilder(cleansed);

						// Remove all HTML Tags
						startIdx = 0;
						int openAngle, closeAngle;
						// offsetComp counts the characters already removed from the builder. It
						// maps positions in the unchanged lower-case copy onto the shrinking
						// builder. For "<b>Hi</b> there", the first tag is removed at 0 (offset
						// becomes 3). The second tag, found at 5, is removed at 5 - 3 = 2, leaving
						// "Hi there".
						int offsetComp = 0, removeLength = 0;
						while ((openAngle = stringLower.IndexOf('<', startIdx)) >= 0)
						{
								closeAngle = stringLower.IndexOf('>', openAngle);
								// An unclosed '<' ends the stripping; it and all text after it
								// stay in the summary, subject to the 500-character cut.
								if (closeAngle < 0)
										break;
								removeLength = closeAngle - openAngle + 1;
								summaryBuilder.Remove(openAngle - offsetComp, removeLength);
								offsetComp += removeLength;
								startIdx = closeAngle + 1;

								// Stripping stops once the kept text passes 500 characters,
								// because any later tags lie beyond the cut made next.
								if (startIdx - offsetComp > 500)
										break;
						}
						if (summaryBuilder.Length > 500)
								summaryBuilder.Remove(500, summaryBuilder.Length - 500);
						// Attempt to trim LHS whitespace (each string.replace returns a new copy)
						for (int i = 0; i < summaryBuilder.Length; i++)
						{
								// Removes everything before the first non-whitespace character. A
								// builder holding only whitespace is left unchanged, because the
								// loop never breaks.
								if (!Char.IsWhiteSpace(summaryBuilder[i])) { summaryBuilder.Remove(0, i); break; }
						}

						// Character references are converted after the cut, so the 500 limit
						// applies to the text before conversion.
						this.summaryDescription = DataTools.ConvertHTMLCharsToText(summaryBuilder);
						
						// Locate the first <img tag
						imgIdx = description.IndexOf("<img", 0, StringComparison.OrdinalIgnoreCase);

						// The image is looked up in the original description, not the
						// style-stripped copy. Only the first <img tag is considered, even if that
						// tag has no src.
						if (imgIdx >= 0)
						{
								if ((imgIdxEnd = description.IndexOf(">", imgIdx)) < 0)
								{ 
										MC_Logger.logit("CreateOfflineDescription: Invalid description format: " + description);
										// These early returns, and a first tag with no src inside
										// it, leave SummaryImageLink as it was. Only a description
										// with no <img at all resets it to empty.
										return;
								}
								if ((srcIdx = description.IndexOf("src=", imgIdx, StringComparison.OrdinalIgnoreCase)) > 0 && srcIdx < imgIdxEnd)
								{
										// If not beginning with 'h' or quote, assume no quote
										srcIdx += 4;
										quoteType = description[srcIdx];
										if (quoteType == 'h' || quoteType == 'H')
												quoteType = ' ';
										else
												srcIdx++;
										srcEndIdx = description.IndexOf(quoteType, srcIdx);
										if (srcEndIdx < 0)
										{
												MC_Logger.logit("CreateOfflineDescription: Invalid description format: " + description);
												return;
										}
										link = description.Substring(srcIdx, srcEndIdx - srcIdx);
										string fixedURI = DataTools.FixURL(link);
										this.summaryImageLink = fixedURI;
										return;
								}
						}
						else
								summaryImageLink = "";
				}		
		}
		#endregion
}
