/*
 * Holds one 120-byte record and reads or writes each field at a fixed byte offset through
 * BitConverter, in the machine's byte order. A record is either copied from a larger buffer at an
 * offset or built field by field, with Clear zeroing it first. The implicit conversion hands out
 * the same array, so the device's database functions can read or fill it in place.
 */
using System;
using System.Text;

namespace SyvoFen.CeDb
{
    public class CeDbInfoEx
    {
        /// <summary>
        /// Layout: version at 0, sort-order count at 2, flags at 4, a 64-byte name at 8, type at
        /// 72, record count at 76, size at 80 and last-modified at 84; bytes 92 to 119 have no
        /// property.
        /// </summary>
        private byte[] m_data = new byte[120];


        public CeDbInfoEx()
        {
        }

        public CeDbInfoEx(byte[] data, int iOffset)
        {
            // Needs at least 120 bytes from iOffset onward, otherwise BlockCopy throws.
            Buffer.BlockCopy(data, iOffset, m_data, 0, 120);
        }

        public void Clear()
        {
            Array.Clear(m_data, 0, m_data.Length);
        }

        public UInt16 Version
        {
            get
            {
                return BitConverter.ToUInt16(this.m_data, 0);
            }
            set
            {
                Buffer.BlockCopy(BitConverter.GetBytes(value), 0, this.m_data, 0, 2);
            }
        }
        public UInt16 SortOrderCount
        {
            get
            {
                return BitConverter.ToUInt16(this.m_data, 2);
            }
            set
            {
                Buffer.BlockCopy(BitConverter.GetBytes(value), 0, this.m_data, 2, 2);
            }
        }
        public CeDbValidFlags Flags
        {
            get
            {
                return (CeDbValidFlags)BitConverter.ToInt32(m_data, 4);
            }
            set
            {
                Buffer.BlockCopy(BitConverter.GetBytes((Int32)value), 0, this.m_data, 4, 4);
            }
        }
 
        public string Name
        {
            get 
            {
                // 64 bytes decode as 32 UTF-16 characters, and cutting at the first NUL drops
                // anything a longer earlier name left behind.
                string s = System.Text.Encoding.Unicode.GetString(m_data, 8, 64);
                int end = s.IndexOf('\0');
                if (end >= 0)
                {
                    s = s.Substring(0, end);
                }

                return s.Trim(new char[2] { ' ', '\0' });
            }
            set     // up to 64 byte or 31 char (terminated by 2x '\0')
            {
                string s;
                // At most 31 characters plus one NUL fill at most 64 bytes, so the write never
                // reaches type at 72; "Contacts" becomes 9 characters, 18 bytes at offsets 8 to
                // 25. A null value throws here.
                if (value.Length > 31)
                {
                    s = value.Substring(0, 31) + '\0'; // trim and add 1x '\0'
                }
                else
                {
                    s = value + '\0'; // add 1 x '\0'
                }
                byte[] bName = System.Text.Encoding.Unicode.GetBytes(s);
                Buffer.BlockCopy(bName, 0, this.m_data, 8, bName.Length);
            }
        }
 
        public Int32 Type
        {
            get
            {
                return BitConverter.ToInt32(this.m_data, 72);
            }
            set
            {
                Buffer.BlockCopy(BitConverter.GetBytes(value), 0, this.m_data, 72, 4);
            }
        }
        public Int32 NumRecords
        {
            get
            {
                return BitConverter.ToInt32(this.m_data, 76);
            }
        }
        public Int32 Size
        {
            get
            {
                return BitConverter.ToInt32(this.m_data, 80);
            }
        }
        public UInt64 LastModified
        {
            get
            {
                return BitConverter.ToUInt64(this.m_data, 84);
            }
        }

        public static implicit operator byte[](CeDbInfoEx info)
        {
            // Returns the live array rather than a copy, so anything written into it changes this
            // object.
            return info.m_data;
        }
    }
}
