/*
 * Keeps a list of ads, each an Article preset as an html item of the AdChannel feed plus a
 * download time, and stores the list as XML at the configured ads store path. Load clears the list
 * and rebuilds it node by node from that file. Save writes each ad's title, link and download
 * time, plus a data version row, to a work file and then moves that file over the store path.
 * GetRandomAd favours ads downloaded in the last three hours and expects the list to be ordered
 * newest first, which SortByDate(false) produces.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;

namespace SyvoRia
{
		public class AdArticle : Article
		{
				#region Properties
				private DateTime downloadDate;
				public DateTime DownloadDate
				{
						get { return this.downloadDate; }
						set { this.downloadDate = value; }
				}
				#endregion
				/// <summary>
				/// Type "html" makes HasPodcast false for every ad. Title, link and download date
				/// start empty or default and are filled in by Load.
				/// </summary>
				public AdArticle() : base("", "AdChannel", "", "", "", "", "", "", "html", "", "admob", "", "", "")
				{
				}
		}

		public class AdArticleCollection : List<AdArticle>
		{
				private const string dataVersion = "1.01";

				#region Properties
				public string DataVersion		{ get { return AdArticleCollection.dataVersion; } }

				#endregion
				#region Public Members
				public AdArticle GetRandomAd()
				{
						if (this.Count == 0)
								return null;

						// Count the leading ads downloaded within the last 3 hours
						int freshCount = 0;
						DateTime standardTime = DateTime.Now.AddHours(-3);

						// Counting stops at the first ad older than three hours, so only a run of
						// fresh ads at the front counts. With ages 1h, 2h, 5h, 1h the count is 2,
						// and the pick is index 0 or 1.
						foreach (AdArticle ad in this)
						{
								if (ad.DownloadDate < standardTime)
										break;
								freshCount++;
						}
						// When the first ad is already stale, every ad becomes a candidate.
						if (freshCount == 0)
								freshCount = this.Count;
						Random rand = new Random(Environment.TickCount);
						int selectedIndex = rand.Next(freshCount);
						return this[selectedIndex];
				}
				public AdArticle GetOldestAd()
				{
						if (this.Count == 0)
								return null;
						AdArticle selectedAd = this[0];
						foreach (AdArticle ad in this)
						{
								// The strict comparison keeps the earliest-positioned ad when
								// several share the oldest time.
								if (ad.DownloadDate < selectedAd.DownloadDate)
										selectedAd = ad;
						}
						return selectedAd;
				}
				public void Load() 
				{
						try
						{
								// The list is emptied first, so a missing store file leaves it
								// empty instead of keeping old entries.
								this.Clear();
								if (File.Exists(MC_Cache.ConfigObj.AdsStoreFile))
								{
										XMLParser reader = new XMLParser(MC_Cache.ConfigObj.AdsStoreFile, true);
										AdArticle ad = null;
										while(true)
										{
												reader.GetDataXML();
												if (reader.dataXML.AllDone || reader.dataXML.HadError)
														break;
												if (string.Compare(reader.dataXML.Name, "DataVersion", true) == 0)
												{
														string dataVersion = reader.dataXML.Value;
														// No plans to change data file...
												}
												else if (string.Compare(reader.dataXML.Name, "ad", true) == 0)
												{
														// Each ad element closes off the previous ad, so the
														// fields read after it apply to the new one. The
														// last ad is added after the loop ends.
														if (ad != null)
																this.Add(ad);
														ad = new AdArticle();
												}
												else if (string.Compare(reader.dataXML.Name, "title", true) == 0)
														ad.Title = reader.dataXML.Value;
												else if (string.Compare(reader.dataXML.Name, "Link", true) == 0)
														ad.Link = reader.dataXML.Value;
												if (string.Compare(reader.dataXML.Name, "DownloadDate", true) == 0)
														ad.DownloadDate = DateTime.Parse(reader.dataXML.Value);
										}
										if (ad != null)
												this.Add(ad);
								}
						}
						catch (Exception e)
						{
								// Any failure, including a date that DateTime.Parse rejects,
								// surfaces as a DataException with the original exception as its
								// inner exception.
								throw new DataException("Error loading Bundle DataBase", e);
						}
				}
				public void Save() 
				{
						try 
						{
								string storeFilePath = MC_Cache.ConfigObj.AdsStoreFile;
								// The XML is written in full to a work file first and only then
								// moved onto the store path with SafeMove.
								string workFile = DataTools.CreateTmpFilePath(storeFilePath);
								DataSet bundles = CreateAdDataSet();
								DataTable metaTable = CreateMetaTable();
								DataTable adTable = CreateAdTable();
								bundles.Tables.Add(metaTable);
								bundles.Tables.Add(adTable);
								FileStream writer = new FileStream(workFile, FileMode.OpenOrCreate);
								bundles.WriteXml(writer);
								writer.Close();
								MC_StorageManager.SafeMove(workFile, storeFilePath);
						}
						catch (Exception e)
						{
								throw new DataException("Couldn't save ad article collection", e);
						}
				}
				private DataSet CreateAdDataSet()
				{
						DataSet dataset = new DataSet("Bundles");
						return dataset;
				}
				private DataTable CreateMetaTable()
				{
						DataColumn dataVersionColumn = new DataColumn("DataVersion");
						DataTable table = new DataTable("MetaTable");

						table.Columns.AddRange(new DataColumn[] { dataVersionColumn });

						table.Rows.Add(new object[] { this.DataVersion });

						return table;
				}
				private DataTable CreateAdTable()
				{
						DataColumn titleColumn = new DataColumn("Title");
						DataColumn linkColumn = new DataColumn("Link");
						DataColumn downloadTimeColumn = new DataColumn("DownloadDate");
						// WriteXml emits one element per row, named after its table, with one
						// child per column. That gives Ad elements with Title, Link and
						// DownloadDate children, which Load matches by name case-insensitively.
						DataTable table = new DataTable("Ad");
						table.Columns.AddRange(new DataColumn[] { titleColumn, linkColumn, downloadTimeColumn });

						// Reusing one array is fine because each Rows.Add builds a new row from
						// the array's current values.
						object[] objects = new object[3];
						
						foreach (AdArticle ad in this)
						{
								objects[0] = ad.Title;
								objects[1] = ad.Link;
								objects[2] = ad.DownloadDate.ToString("d MMM yyyy HH:mm:ss");
								table.Rows.Add(objects);
						}
						return table;
				}
				internal bool ContainsAdLink(string url)
				{
						// NOTE: Assume url is cleansed
						foreach (AdArticle article in this)
						{
								if (string.Compare(article.Link, url, true) == 0)
										return true;
						}
						return false;
				}
				public void SortByDate(bool ascending)
				{
						// Descending order puts the newest ads first, the order GetRandomAd relies
						// on.
						base.Sort(new AdArticleDateComparer(ascending));
				}
				#endregion

				#region Nested Classes
				private class AdArticleDateComparer : System.Collections.Generic.IComparer<AdArticle>
				{
						private bool sortAscending = false;

						#region Constructors

						public AdArticleDateComparer(bool sortAscending)
						{
								this.sortAscending = sortAscending;
						}

						#endregion
						#region IComparer Members

						public int Compare(AdArticle A, AdArticle B)
						{
								if (sortAscending)
										return DateTime.Compare(A.DownloadDate, B.DownloadDate);

								return DateTime.Compare(B.DownloadDate, A.DownloadDate);
						}

						#endregion
				}
				#endregion
		}
}
