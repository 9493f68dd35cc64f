/*
 * Holds one database record as a collection of properties and converts it to and from the flat
 * byte layout that the native record calls use. That layout is a block of 16-byte property
 * headers, followed by data rounded to 4-byte boundaries, and each header carries the offset of
 * its data. Write packs the properties and stores the record. Read rebuilds the collection from
 * the next record, and ReadExisting refreshes only the properties the caller already added. Both
 * reads copy into recordBuffer, whose length caps the size of a record.
 */
using System;

namespace SyvoFen.CeDb
{
	#region class CeDbRecord
	public class CeDbRecord
	{
	    #region constructors
		public CeDbRecord()
		{
			m_oid = 0;
			m_arrProp = new CeDbPropertyCollection();
            // Default read buffer; a record larger than 8000 bytes makes Read and ReadExisting
            // throw.
            recordBuffer = new byte[8000];
		}
		/// <summary>
		/// Reads copy into the caller's array, so every record built over the same array shares it.
		/// </summary>
		public CeDbRecord(byte[] buffer)
		{
			m_oid = 0;
			m_arrProp = new CeDbPropertyCollection();
            recordBuffer = buffer;
		}
        #endregion
		#region public members
		public CeDbPropertyCollection Properties
		{
			get { return m_arrProp; }
		}

		public int Id
		{
			get { return m_oid; }
		}
		#endregion
		
		/// <summary>
		/// Sizes each property as a 16-byte header plus its data, each rounded up by AddOffset. For
		/// example, a 6-byte string and a property with DataSize 0 give 16, 24 and then 40 bytes,
		/// so the headers fill bytes 0-31 and the string data starts at 32. Returns the record id
		/// that the write call reports and keeps it in m_oid.
		/// </summary>
		public int Write(IntPtr hDbase, int oid)
		{
		    int newdbprop = 0;
			int nTotalSize = 0;
			int nPos = 0;
			byte[] pBuf = null;
			// Get the size of buffer we need
			foreach (CeDbProperty di in m_arrProp.Values)
			{
				nTotalSize = AddOffset(nTotalSize, 16);
				nTotalSize = AddOffset(nTotalSize, di.DataSize);
			}
			pBuf = new byte[nTotalSize];

			// nPos is the offset of data from a start of a buffer
			nPos = m_arrProp.Count * 16;
			newdbprop = 0;

			// Write all CeDBPropertys to buffer
			int nSize;

			foreach (CeDbProperty di in m_arrProp.Values)
			{
				nSize = di.DataSize;
				System.Buffer.BlockCopy(di.GetPropBytes(), 0, pBuf, newdbprop * 16, 16);
				if (nSize > 0)
				{
					System.Buffer.BlockCopy(di.GetDataBytes(), 0, pBuf, nPos, nSize);
					// The data offset goes into header byte 8 for strings and into byte 12 for
					// every other type.
					if (CeDbPropertyID.GetCeDbType(di.PropID) == CeDbType.String)
						System.Buffer.BlockCopy(BitConverter.GetBytes(nPos), 0, pBuf, newdbprop * 16 + 8, 4);
					else
						System.Buffer.BlockCopy(BitConverter.GetBytes(nPos), 0, pBuf, newdbprop * 16 + 12, 4);
					nPos = AddOffset(nPos, nSize);
				}
				newdbprop++;
			}


			m_oid = CeDbApi.DratarelDBWriteRecord(hDbase, oid, (UInt16)newdbprop, pBuf);
			return m_oid;
		}
			
			
		public void Read( IntPtr hDbase )
		{
		    int nSize = 0;
            short numPropValues = 0;
            IntPtr pBuf = IntPtr.Zero;
		    // Cleared first, so a read that returns id 0 leaves the collection empty.
		    m_arrProp.Clear();
		    m_oid = CeDbApi.DratarelDBReadRecord( hDbase, ref numPropValues, ref pBuf, ref nSize );
		    if(m_oid != 0) {
                if(nSize > recordBuffer.Length)
                    throw new CeDbException("Read record: record too big");

		        CeDbApi.DratarelDBLocalToArray(pBuf, recordBuffer, nSize );
		        
		        for(int i = 0; i < numPropValues; i++ )  {
                    CeDbProperty prop = new CeDbProperty( recordBuffer, i * 16 );
                    m_arrProp.Add(prop);
			    }
		    }
		}

		/// <summary>
		/// Unlike Read, this keeps the collection and fills only the properties already present,
		/// matched by the property id in each header. Headers with no matching property are
		/// skipped.
		/// </summary>
		public void ReadExisting(IntPtr hDbase)
		{
			int nSize = 0;
			short nProps = 0;
			IntPtr pBuf = IntPtr.Zero;

			
			m_oid = CeDbApi.DratarelDBReadRecord(hDbase, ref nProps, ref pBuf, ref nSize);
			if (m_oid != 0)
			{
				if (nSize > recordBuffer.Length)
					throw new CeDbException("Read record: record too big");

				CeDbApi.DratarelDBLocalToArray(pBuf, recordBuffer, nSize);

				for (int i = 0; i < nProps; i++)
				{
                    UInt32 pdbPropid = CeDbPropertyID.Create(recordBuffer, i * 16);
					if (m_arrProp[pdbPropid] != null)
					{
						m_arrProp[pdbPropid].FillFromData(recordBuffer, i * 16);
					}
				}
			}
		}

        /// <summary>
        /// Rounds nCurrent + nAdd up to a multiple of 4: for example, 22 becomes 24 and 24 stays
        /// 24.
        /// </summary>
        private int AddOffset(int nCurrent, int nAdd)
        {
            int nAlign = 4;
            int n = nCurrent + nAdd;

            int nRemain = n % nAlign;
            if (nRemain != 0)
                n += nAlign - nRemain;

            return n;
        }
        
        	#region class member variables
		private int m_oid;
		private CeDbPropertyCollection m_arrProp;
        private byte[] recordBuffer;
		#endregion
	}
	#endregion
}
