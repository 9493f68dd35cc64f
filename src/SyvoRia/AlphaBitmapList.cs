/*
 * Keeps lists of alpha bitmaps under an integer size key, and Images gives the list for the
 * current ImageSize width.
 */
namespace SyvoRia
{
    using System.Drawing;
    using System.Collections;

		public class AlphaBitmapList
		{
			Hashtable imagesHT = new Hashtable();
			Size imageSize = new Size(0, 0);

			public Size ImageSize
			{
				get
				{
					return imageSize;
				}
				set
				{
					imageSize = value;
				}
			}

			public System.Collections.Generic.List<AlphaBitmap> Images
			{
				get
				{
					return GetImageList(imageSize.Width);
				}
			}

			/// <summary>
			/// The first request for a size stores a new empty list, so a list comes back even
			/// before any image is added.
			/// </summary>
			public System.Collections.Generic.List<AlphaBitmap> GetImageList(int size)
			{
				if (!imagesHT.Contains(size))
				{
					imagesHT.Add(size, new System.Collections.Generic.List<AlphaBitmap>());
				}
				return (System.Collections.Generic.List<AlphaBitmap>)imagesHT[size];
			}
		}
}
