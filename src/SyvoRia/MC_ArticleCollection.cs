/*
 * Holds articles and finds them by media link or media path, using case-insensitive first-match
 * lookups that return null when nothing matches. When KeepSortedByDate is set, Add inserts each
 * article at its publish-date position using a shared descending date comparer. SortByDate reuses
 * that comparer with a temporary direction and then restores it. SortByArticleId orders articles
 * by their ids read as integers.
 */
using System;
using System.Collections.Generic;

namespace SyvoRia
{
		public class ArticleCollection : List<Article>
		{
            /// <summary>
            /// Starts descending, so newest articles come first. Add relies on this direction,
            /// which SortByDate restores after each sort.
            /// </summary>
            private ArticleDateComparer dateComparer = new ArticleDateComparer(false);

            private bool keepSortedByDate = false;

            public bool KeepSortedByDate
            {
                get { return keepSortedByDate; }
                set { keepSortedByDate = value; }
            }
		
		/// <returns>NULL if article does not exist in collection.</returns>
		public Article GetArticleByMediaLink(string mediaLink)
		{
			foreach(Article article in this)
			{
                if (string.Compare(article.MediaLink, mediaLink, true) == 0)
					return article;
			}
			return null;
		}

    public Article GetArticleByMediaPath(string mediaPath)
		{
			foreach(Article article in this)
			{
                if (string.Compare(article.MediaPath, mediaPath, true) == 0)
					return article;
			}
			return null;
		}

        /// <summary>
        /// This hides List.Add rather than overriding it, so the sorted insert runs only when the
        /// call is made through an ArticleCollection-typed reference.
        /// </summary>
        public void Add(Article item)
        {
            if (keepSortedByDate)
            {
                // Insert into sorted location
                int i = 0;
                // Linear scan for the first element that does not sort before the new item. With
                // the descending comparer and dates [10, 8, 5], inserting 8 stops at index 1
                // because Compare(8, 8) is 0. The new article therefore goes ahead of the existing
                // equal one.
                for (i = 0; i < this.Count; i++)
                {
                    if (dateComparer.Compare(this[i], item) >= 0)
                        break;
                }
                // Reaching the end means no element sorts at or after the item, or the list is
                // empty, so it is appended.
                if (i == this.Count)
                {
                    base.Add(item);
                }
                else
                {
                    this.Insert(i, item);
                }
            }
            else
            {
                base.Add(item);
            }
        }

        public void SortByDate(bool ascending)
        {
            bool originalSortOrder = dateComparer.SortAscending;
            dateComparer.SortAscending = ascending;
            Sort(dateComparer);
            dateComparer.SortAscending = originalSortOrder;
        }
        public void SortByArticleId(bool ascending)
        {
            Sort(new ArticleIdComparer(ascending));
        }

        #region Nested Classes
        private class ArticleDateComparer : System.Collections.Generic.IComparer<Article>
        {
            private bool sortAscending = false;

                #region Properties
            public bool SortAscending
            {
                get { return sortAscending; }
                set { sortAscending = value; }
            }
                #endregion
            #region Constructors

            public ArticleDateComparer(bool sortAscending)
            {
                this.sortAscending = sortAscending;
            }

            #endregion
            #region IComparer Members

            public int Compare(Article A, Article B)
            {
                DateTime dateA, dateB;

                // Dates come from DataTools.GetArticlePublishDate rather than from the raw PubDate
                // string.
                dateA = DataTools.GetArticlePublishDate(A);
                dateB = DataTools.GetArticlePublishDate(B);

                if (sortAscending)
                    return DateTime.Compare(dateA, dateB);

                return DateTime.Compare(dateB, dateA);
            }

            #endregion
        }

        // Sort by article ids and assume that actual ids are the equivalent of article ids
        private class ArticleIdComparer : System.Collections.Generic.IComparer<Article>
        {
            private bool sortAscending = false;

            #region Properties
            public bool SortAscending
            {
                get { return sortAscending; }
                set { sortAscending = value; }
            }
            #endregion
            #region Constructors

            public ArticleIdComparer(bool sortAscending)
            {
                this.sortAscending = sortAscending;
            }

            #endregion
            #region IComparer Members

            /// <summary>
            /// Ids are compared as integers, so "12" sorts after "7" in ascending order. If
            /// converting either id throws, the pair counts as equal.
            /// </summary>
            public int Compare(Article A, Article B)
            {
                try
                {
                    int idA = Convert.ToInt32(A.ArticleId);
                    int idB = Convert.ToInt32(B.ArticleId);
                    
                    if (sortAscending)
                        return idA - idB;

                    return idB - idA;
                }
                catch (Exception)
                {
                }
                return 0;
            }

            #endregion
        }
        #endregion
		}
}
