/*
 * Wraps one database property as a fixed 16-byte record plus an optional separate payload. The
 * record holds the property id in its first four bytes. From byte 8 it holds either the value
 * itself (integers, double, flag, file time) or, for strings and blobs, a size and an offset into
 * a larger buffer. FillFromData parses such a record out of a buffer and copies the payload it
 * points to. The SetValue overloads write values or replace the payload, and GetValue turns the
 * record back into a .NET value according to the type encoded in the id.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SyvoFen.CeDb
{
    public class CeDbProperty
    {
        #region Members

        /// <summary>
        /// Combines type and index; every parse checks the incoming record against it.
        /// </summary>
        uint m_propid;
        /// <summary>
        /// Payload for string and blob properties. A reused buffer can be longer than the valid
        /// bytes, so m_dataSize gives the real length.
        /// </summary>
        byte[] m_data;
        int m_dataSize;

        /// <summary>
        /// Raw record: id at 0, then either the value or the size and offset words at 8 and 12.
        /// </summary>
        byte[] m_prop = new byte[16];

        #endregion

        #region Constructors
        public CeDbProperty(uint propid)
        {
            BitConverter.GetBytes(propid).CopyTo(m_prop, 0);
            m_propid = propid;
        }

        public CeDbProperty(CeDbType type, ushort id)
        {
            m_propid = CeDbPropertyID.Create(type, id);
            BitConverter.GetBytes(m_propid).CopyTo(m_prop, 0);
        }

        /// <summary>
        /// Takes the id from the record itself, so the id check in FillFromData always passes here.
        /// </summary>
        public CeDbProperty(byte[] data, int iOffset)
        {
            m_propid = CeDbPropertyID.Create(data, iOffset);

            FillFromData(data, iOffset);
        }

        #endregion // Constructors

        #region Methods
        /// <summary>
        /// FillFromData
        /// </summary>
        /// <param name="data"></param>
        public void FillFromData(byte[] data, int iOffset)
        {
            int dataOffset = 0;
            int dataSize = 0;

            m_dataSize = 0;

            // Rejects a record of a different property, so one instance can only be refilled with
            // records for its own id.
            if (CeDbPropertyID.Create(data, iOffset) != m_propid)
            {
                throw new CeDbException("FillFromData: Invalid propId");
            }

            // Keeps the whole record, including the raw offset and size words, because GetValue
            // later reads values straight from m_prop.
            Buffer.BlockCopy(data, iOffset, m_prop, 0, 16);
			
            switch (CeDbPropertyID.GetCeDbType(m_propid))
            {
                case CeDbType.String:
                    // String records store the payload size at +12 and the offset at +8.
                    dataSize = BitConverter.ToInt32(data, iOffset + 12);
                    dataOffset = BitConverter.ToInt32(data, iOffset + 8);
                    CheckDataRange(data, dataOffset, dataSize);

                    // Reuses the existing buffer when it is large enough; only growth allocates.
                    if (m_data == null || m_data.Length < dataSize)
                    {
                        m_data = new byte[dataSize];
                    }
                    Buffer.BlockCopy(data, dataOffset, m_data, 0, dataSize);
                    m_dataSize = dataSize;
                    break;

                case CeDbType.Blob:
                    // Blob records use the opposite order (size at +8, offset at +12), the same
                    // place SetValue(byte[], int) writes the size.
                    dataSize = BitConverter.ToInt32(data, iOffset + 8);
                    dataOffset = BitConverter.ToInt32(data, iOffset + 12);
                    CheckDataRange(data, dataOffset, dataSize);

                    if (m_data == null || m_data.Length < dataSize)
                    {
                        m_data = new byte[dataSize];
                    }
                    Buffer.BlockCopy(data, dataOffset, m_data, 0, dataSize);
                    m_dataSize = dataSize;
                    break;
				
                default:
                    // These types keep their value in the record and have no payload, so DataSize
                    // reports 0 for them.
                    m_data = null;
                    break;
            }
        }


        private static void CheckDataRange(byte[] data, int dataOffset, int dataSize)
        {
            // Written as offset > Length - size so the sum cannot overflow. With Length 100 and
            // size 40, offset 60 passes and 61 throws.
            if (dataSize < 0 || dataOffset < 0 || dataOffset > data.Length - dataSize)
            {
                throw new CeDbException("FillFromData: Invalid data range");
            }
        }

        public uint PropID { get { return m_propid; } }

        public int DataSize
        {
            get 
            { 
                if (m_data == null) return 0; 
                return m_dataSize; 
            }
        }

        #region // SetValue functions
        public object GetValue()
        {
            char[] trimChars = new char[1] ;

            switch (CeDbPropertyID.GetCeDbType(m_propid))
            {
                case CeDbType.Int16:
                    // Values start at byte 8 of the record, in the same byte order BitConverter
                    // used when the SetValue overloads wrote them.
                    return BitConverter.ToInt16(m_prop, 8);

                case CeDbType.Int32:
                    return BitConverter.ToInt32(m_prop, 8);

                case CeDbType.UInt16:
                    return BitConverter.ToUInt16(m_prop, 8);

                case CeDbType.UInt32:
                    return BitConverter.ToUInt32(m_prop, 8);

                case CeDbType.Double:
                    return BitConverter.ToDouble(m_prop, 8);

                case CeDbType.Bool:
                    return BitConverter.ToBoolean(m_prop, 8);

                case CeDbType.FileTime:
                    // FromFileTime yields local time and SetValue(DateTime) uses ToFileTime, so
                    // the pair round-trips.
                    return DateTime.FromFileTime(BitConverter.ToInt64(m_prop, 8));

                case CeDbType.String:
                    if (m_data == null)
                    {
                        return "";
                    }

                    // CE writes a trailing null.  We have to remove it to 
                    // create a proper .NET string.  Since it has no spaces, the
                    // trim works nicely.
                    trimChars[0] = (char)0;                    
                    // Only m_dataSize bytes are decoded, ignoring any spare tail of a reused
                    // buffer. For example, "ab" stored as six UTF-16 bytes decodes to "ab\0" and
                    // is returned as "ab".
                    return Encoding.Unicode.GetString(m_data, 0, m_dataSize).TrimEnd(trimChars);

                case CeDbType.Blob:
                    // Returns the buffer itself, which can be longer than DataSize.
                    return m_data;

                default:
                    break;
            }

            throw new InvalidCastException("Invalid data type");
        }

        public void SetValue(string strValue)
        {
            // For example, "ab" becomes 6 bytes, so DataSize is 6; the record bytes are not
            // touched here.
            string newData = strValue + '\0'; // CE expects a trailing null
            m_data = Encoding.Unicode.GetBytes(newData);
            m_dataSize = m_data.Length;
        }


        public void SetValue(byte[] data)
        {
            SetValue(data, data.Length);
        }

        public void SetValue(byte[] data, int size)
        {
            // Keeps the caller's array rather than copying it, and stores the size in the record
            // at +8.
            m_data = data;
            m_dataSize = size;
            BitConverter.GetBytes(m_dataSize).CopyTo(m_prop, 8);
        }

        public void SetValue(int nValue)
        {
            BitConverter.GetBytes(nValue).CopyTo(m_prop, 8);
        }

        public void SetValue(uint nValue)
        {
            BitConverter.GetBytes(nValue).CopyTo(m_prop, 8);
        }

        public void SetValue(bool nValue)
        {
            // A bool converts to one byte, so only byte 8 of the record changes.
            BitConverter.GetBytes(nValue).CopyTo(m_prop, 8);
        }

        public void SetValue(System.DateTime dateTime)
        {
            BitConverter.GetBytes(dateTime.ToFileTime()).CopyTo(m_prop, 8);
        }

        public void SetValue(double dblValue)
        {
            BitConverter.GetBytes(dblValue).CopyTo(m_prop, 8);
        }

        public byte[] GetPropBytes()
        {
            // Returns the live record array, so writing into it changes this property.
            return m_prop;
        }

        public byte[] GetDataBytes()
        {
            return m_data;
        }

        #endregion // SetValue functions
        #endregion // Methods


    }
}
