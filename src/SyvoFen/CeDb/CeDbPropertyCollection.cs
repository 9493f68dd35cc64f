using System.Collections.Generic;

namespace SyvoFen.CeDb
{
	/// <summary>
	/// The properties of one record, in the order they were added; the indexer finds one by its
	/// property id and gives null when the record has none.
	/// </summary>
	public class CeDbPropertyCollection
	{
		private List<CeDbProperty> m_props = new List<CeDbProperty>();

		public CeDbProperty Add(CeDbProperty prop)
		{
			m_props.Add(prop);
			return prop;
		}

		public CeDbProperty this[uint propId]
		{
			get
			{
				foreach (CeDbProperty prop in m_props)
				{
					if (prop.PropID == propId)
						return prop;
				}
				return null;
			}
		}

		public List<CeDbProperty> Values
		{
			get { return m_props; }
		}

		public int Count
		{
			get { return m_props.Count; }
		}

		public void Clear()
		{
			m_props.Clear();
		}
	}
}
