/*
 * Packs and unpacks 32-bit property identifiers, with a CeDbType in the low 16 bits and a numeric
 * id in the high 16 bits. Create(data, offset) reads an identifier that is already packed.
 */
using System;
using System.Data.Common;

namespace SyvoFen.CeDb
{
    public class CeDbPropertyID
    {
        public static UInt32 Create(CeDbType type, UInt16 id)
        {
            // For example, a type value of 0x1F with id 3 gives 0x1F + 3 * 0x10000 = 0x3001F.
            // GetCeDbType then returns 0x1F and GetId returns 3.
            return (UInt32)type + (UInt32)id * 0x10000;
        }

        public static UInt32 Create(Byte[] data, Int32 iOffset)
        {
            return BitConverter.ToUInt32(data, iOffset);
        }

        public static CeDbType GetCeDbType(UInt32 propid)
        {
            return (CeDbType)(UInt16)(propid & 0xFFFF);
        }

        public static UInt16 GetId(UInt32 propid)
        {
            return (UInt16)((propid & 0xFFFF0000) >> 16);
        }
    }
}
