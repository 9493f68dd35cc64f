/*
 * Reads the device's own phone number from the SIM by passing a fixed buffer to SmsGetPhoneNumber
 * in sms.dll.
 */
using System;
using System.Runtime.InteropServices;

namespace SyvoRia
{
	public class SMS
	{
        [DllImport("sms.dll")]
        private static extern IntPtr SmsGetPhoneNumber(IntPtr psmsaAddress);

		public SMS()
		{
		}

        public string GetPhoneNumber()
        {
            try
            {
                unsafe
                {
                    byte[] addy = new byte[516];
                    fixed (byte* pDest = addy)
                    {
                        IntPtr result = SmsGetPhoneNumber((IntPtr)pDest);
                        // A non-zero return means failure and yields null, whereas an exception
                        // yields an empty string.
                        if (result != IntPtr.Zero)
                        {
                            MC_Logger.logit("Could not get phone number from SIM");
                            return null;
                        }

                        // The buffer starts with a 32-bit value, which is skipped here, followed
                        // by the null-terminated UTF-16 number.
                        byte* pIndex = pDest;

                        int type = Marshal.ReadInt32((IntPtr)pIndex);
                        pIndex += Marshal.SizeOf(type);

                        return Marshal.PtrToStringUni((IntPtr)pIndex);
                    }
                }
            }
            catch (Exception ex)
            {
                MC_Logger.logException(ex.ToString(), "Couldn't get phone number - method #1");
            }

            return "";
        }
 
	}
}
