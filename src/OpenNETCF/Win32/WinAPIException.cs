using System;
using OpenNETCF.Runtime.InteropServices;

namespace OpenNETCF.Win32
{
    /// <summary>
    /// Exception for use by the OpenNETCF.Win32 assembly.
    /// Used for indicating WIN API exceptions
    /// </summary>
    public class WinAPIException : Exception
    {
        int win32Error;

        /// <summary>
        /// Exception for use by the OpenNETCF.Win32 assembly.
        /// Used for indicating WIN API exceptions
        /// </summary>
        public WinAPIException(string Message) :
            this(Message, MarshalEx.GetLastWin32Error())
        {
        }

        /// <summary>
        /// Exception for use by the OpenNETCF.Win32 assembly.
        /// Used for indicating WIN API exceptions
        /// </summary>
        public WinAPIException(Exception ex)
            : base(ex.Message)
        {
            win32Error = 0;
        }

        public WinAPIException(string Message, int ErrorCode)
            : base(Message + " " + GetErrorMessage(ErrorCode))
        {
            this.win32Error = ErrorCode;
        }

		/// <summary>
		/// The Win32 error code. Should only be examined when a <see cref="WinAPIException"/> is generated
		/// to evaluate the system error in case you want to handle some expected error codes
		/// differently than others.
		/// </summary>
        public int Win32Error
        {
            get { return this.win32Error; }
        }

        internal static string GetErrorMessage(int ErrNo)
        {
            IntPtr buffer;
            int ret = Core.FormatMessage(Core.FormatMessageFlags.FromSystem | Core.FormatMessageFlags.AllocateBuffer,
                0, ErrNo, 0, out buffer, 0, null);
            if (ret == 0)
            {
                return string.Format("Error {0} (0x{0:X})", ErrNo);
            }
            else
            {
                string s = MarshalEx.PtrToStringUni(buffer, 0, ret);
                MarshalEx.FreeHGlobal(buffer);
                return s;
            }
        }
    }
}
