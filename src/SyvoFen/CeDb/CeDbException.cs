using System;

namespace SyvoFen.CeDb
{
    /// <summary>
    /// Exception thrown when methods of this and related classes fail
    /// </summary>
    public class CeDbException : SystemException
    {
        /// <summary>
        /// Creates a new instance of CeDbException
        /// </summary>
        public CeDbException( string strMessage ) : base( strMessage ) { }
    }
}
