/*
 * Stand-in for Windows CE's sms.dll, built as libsms.so: there is no SIM, so the phone number cannot
 * be read and SmsGetPhoneNumber returns E_FAIL (the caller then has no number).
 */
#include <stdint.h>

intptr_t SmsGetPhoneNumber(void *address) { return (int32_t)0x80004005; }
