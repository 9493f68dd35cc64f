/* Stand-in for the CE SDK's notify.h: the notification calls that coredll.c provides and NativeHelper.c uses.
 * A handle is 32 bits, as the program's int handles are. */
#ifndef NOTIFY_H
#define NOTIFY_H
#include "windbase.h"

typedef struct { uint32_t dwSize, dwType, dwEvent; uint16_t *lpszApplication, *lpszArguments; } CE_NOTIFICATION_TRIGGER;
typedef struct { int32_t hNotification; uint32_t dwStatus; CE_NOTIFICATION_TRIGGER *pcent; void *pceun; } CE_NOTIFICATION_INFO_HEADER;

BOOL CeGetUserNotificationHandles(int32_t *handles, uint32_t count, uint32_t *needed);
BOOL CeGetUserNotification(int32_t h, uint32_t size, uint32_t *needed, uint8_t *buffer);
BOOL CeClearUserNotification(int32_t h);
#endif
