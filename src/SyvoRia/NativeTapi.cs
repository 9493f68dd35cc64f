using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace SyvoRia
{
    #region NativePhone
    internal class NativeTapi
    {
        #region Line Enums/Structs/Constants
        public const int LINEINITIALIZEEXOPTION_USEEVENT = 0x00000002;
        public const int LINEOPERATORINFOFIELD_LONGNAME = 0x00000001;
        public const int LINEOPERATORINFOFIELD_SHORTNAME = 0x00000002;

        public class Operator
        {
            public int Index;
            public int ValidFields;
            public int Status;
            public string LongName;
            public string ShortName;
            public string NumName;
        }

        public enum OperatorFormat : int
        {
            None,
            AlphaShort, //like PHM_FORMAT_ALPHAJP_SHORT
            AlphaLong,  //   PHM_FORMAT_ALPHAJP_LONG
            Numeric = 4,    //    PHM_FORMAT_NUMERIC
        }

        #endregion Line Enums/Structs/Constants

        #region Core.Dll Wrapper
        //dwCallbackInstance   Specifies optional open instance data that is returned to programs in the dwParam2 parameter of the LINE_CALLSTATE message but not otherwise interpreted by TAPI. 
        //dwPrivileges         Specifies the privilege requested to the line device. Can be one or a combination of the LINECALLPRIVILEGE_ constants defined in Tapi.h. 
        //dwMediaModes         Specifies the media modes of calls that the application is interpreting when offering or accepting a call. Can be one or a combination of the LINEMEDIAMODE_ constants defined in Tapi.h. 
        //lpCallParams         Points to a LINECALLPARAMS structure. The structure can be NULL, 
        //lphLine              Points to a location where the handle for the open line device is returned. 

        [DllImport("cellcore")]
        public static extern int lineGetGeneralInfo(IntPtr hLine, byte[] bytes);


        [DllImport("coredll")]
        public static extern int lineGetAddressCaps(IntPtr hLineApp, int dwDeviceID, int dwAddressID, int dwAPIVersion, int dwExtVersion, byte[] lpAddressCaps);

        [DllImport("coredll")]
        public static extern int lineInitializeEx(out IntPtr lpm_hLineApp, IntPtr hInstance, IntPtr lpfnCallback, string lpszFriendlyAppName, out int lpdwNumDevs, ref int lpdwAPIVersion, ref LINEINITIALIZEEXPARAMS lpLineInitializeExParams);

        [DllImport("coredll")]
        public static extern int lineNegotiateAPIVersion(IntPtr m_hLineApp, int dwDeviceID, int dwAPILowVersion, int dwAPIHighVersion, out int lpdwAPIVersion, out LINEEXTENSIONID lpExtensionID);

        [DllImport("coredll")]
        public static extern int lineOpen(IntPtr m_hLineApp, int dwDeviceID, out IntPtr lphLine, int dwAPIVersion, int dwExtVersion, IntPtr dwCallbackInstance, int dwPrivileges, int dwMediaModes, IntPtr lpCallParams);

        [DllImport("cellcore")]
        public static extern int lineGetCurrentOperator(IntPtr hLine, byte[] lpOperatorName);

        [DllImport("coredll")]
        public static extern int lineClose(IntPtr hLine);

        [DllImport("coredll")]
        public static extern int lineShutdown(IntPtr m_hLineApp);

        [DllImport("coredll")]
        public static extern bool GetDiskFreeSpaceEx(string directoryName, ref long freeBytesAvailable, ref long totalBytes, ref long totalFreeBytes);
        #endregion
    }
    #endregion Phone API

}
