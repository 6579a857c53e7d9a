/*
 * Stand-in for the phone's system libraries coredll.dll, aygshell.dll and gpsapi.dll (the GPS
 * Intermediate Driver, with the GPS receiver behind it), for running under Mono on the desktop.
 * Mapped by dllmap from UILibrary.dll.config and MiteVia's config. Only the functions the
 * programs call.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <X11/Xlib.h>

typedef unsigned int DWORD;
typedef unsigned short USHORT;

/* libgdiplus: under Mono an HDC from Graphics.GetHdc() is the GpGraphics itself. */
typedef struct { int X; int Y; } GpPoint;
extern int GdipGetDC(void *graphics, void **hdc);
extern int GdipReleaseDC(void *graphics, void *hdc);
extern int GdipCreateLineBrushI(const GpPoint *point1, const GpPoint *point2, DWORD color1,
    DWORD color2, int wrapMode, void **lineGradient);
extern int GdipFillRectangleI(void *graphics, void *brush, int x, int y, int width, int height);
extern int GdipDeleteBrush(void *brush);

#define LOGPIXELSX 88
#define LOGPIXELSY 90
#define GRADIENT_FILL_RECT_V 1
#define WrapModeTileFlipXY 3
#define GN_CONTEXTMENU 1000
#define LMEM_ZEROINIT 0x40
#define ERROR_INVALID_PARAMETER 87

/* coredll.dll */

int GetDeviceCaps(void *hdc, int index)
{
    if (index == LOGPIXELSX || index == LOGPIXELSY)
        return 96;
    return 0;
}

typedef struct { int x; int y; USHORT Red; USHORT Green; USHORT Blue; USHORT Alpha; } TRIVERTEX;
typedef struct { DWORD UpperLeft; DWORD LowerRight; } GRADIENT_RECT;

static DWORD VertexColor(const TRIVERTEX *v)
{
    /* 16 bits a channel, the colour in the high byte; GDI writes the colours, it does not blend */
    return 0xFF000000u | ((DWORD)(v->Red >> 8) << 16) | ((DWORD)(v->Green >> 8) << 8) | (DWORD)(v->Blue >> 8);
}

int GradientFill(void *hdc, TRIVERTEX *vertex, DWORD numVertex, GRADIENT_RECT *mesh, DWORD numMesh, DWORD mode)
{
    void *graphics = hdc;
    DWORD i;
    int ok = 1;

    if (hdc == NULL || GdipReleaseDC(graphics, hdc) != 0)
        return 0;
    for (i = 0; i < numMesh; i++) {
        const TRIVERTEX *ul, *lr;
        GpPoint p1, p2;
        void *brush = NULL;
        if (mesh[i].UpperLeft >= numVertex || mesh[i].LowerRight >= numVertex) {
            ok = 0;
            continue;
        }
        ul = &vertex[mesh[i].UpperLeft];
        lr = &vertex[mesh[i].LowerRight];
        p1.X = ul->x;
        p1.Y = ul->y;
        if (mode == GRADIENT_FILL_RECT_V) {
            p2.X = ul->x;
            p2.Y = lr->y;
        } else {
            p2.X = lr->x;
            p2.Y = ul->y;
        }
        if (lr->x <= ul->x || lr->y <= ul->y)
            continue;
        if (GdipCreateLineBrushI(&p1, &p2, VertexColor(ul), VertexColor(lr), WrapModeTileFlipXY, &brush) != 0) {
            ok = 0;
            continue;
        }
        if (GdipFillRectangleI(graphics, brush, ul->x, ul->y, lr->x - ul->x, lr->y - ul->y) != 0)
            ok = 0;
        GdipDeleteBrush(brush);
    }
    /* hand the DC back in the state the caller's ReleaseHdc expects */
    GdipGetDC(graphics, &hdc);
    return ok;
}

void SystemIdleTimerReset(void)
{
}

int PowerPolicyNotify(int message, int onOrOff)
{
    return 1;
}

void *SetPowerRequirement(const void *device, int state, DWORD flags, void *name, unsigned long long reserved)
{
    /* any non-NULL handle; nothing is held */
    static int requirement;
    return &requirement;
}

int ReleasePowerRequirement(void *handle)
{
    return 0;
}

/* LocalAlloc and LocalFree are imported by ordinal (#33, #36); dllentry maps those names here. */
void *LocalAlloc(int flags, int bytes)
{
    return calloc(1, bytes > 0 ? (size_t)bytes : 1);
}

void *LocalFree(void *mem)
{
    free(mem);
    return NULL;
}

/* aygshell.dll */

typedef struct { int cbSize; void *hwndClient; int x; int y; int dwFlags; } SHRGINFO;

static Display *display;

/* On the phone a tap held down is the gesture; here it is the right mouse button held down. */
int SHRecognizeGesture(SHRGINFO *info)
{
    Window root, child;
    int rootX, rootY, winX, winY;
    unsigned int mask;

    if (display == NULL)
        display = XOpenDisplay(NULL);
    if (display == NULL)
        return 0;
    if (!XQueryPointer(display, DefaultRootWindow(display), &root, &child, &rootX, &rootY, &winX, &winY, &mask))
        return 0;
    return (mask & Button3Mask) ? GN_CONTEXTMENU : 0;
}

/* gpsapi.dll: the GPS Intermediate Driver, with a receiver that plays a recorded track. The
 * track is a text file named by MITEVIA_GPS_TRACK, one fix a line: latitude, longitude,
 * altitude (m), speed (knots), heading (degrees), satellites. Second n after opening gives line
 * n, from the top again at the end. Fewer than 3 satellites is no fix, fewer than 4 no altitude. */

#define GPS_VERSION_1 1
#define GPS_MAX_SATELLITES 12
#define GPS_VALID_UTC_TIME 0x1
#define GPS_VALID_LATITUDE 0x2
#define GPS_VALID_LONGITUDE 0x4
#define GPS_VALID_SPEED 0x8
#define GPS_VALID_HEADING 0x10
#define GPS_VALID_ALTITUDE_WRT_SEA_LEVEL 0x40
#define GPS_VALID_SATELLITE_COUNT 0x800
#define GPS_VALID_SATELLITES_IN_VIEW 0x2000

typedef struct { USHORT wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds; } SYSTEMTIME;

typedef struct {
    DWORD dwVersion;
    DWORD dwSize;
    DWORD dwValidFields;
    DWORD dwFlags;
    SYSTEMTIME stUTCTime;
    double dblLatitude;
    double dblLongitude;
    float flSpeed;
    float flHeading;
    double dblMagneticVariation;
    float flAltitudeWRTSeaLevel;
    float flAltitudeWRTEllipsoid;
    int FixQuality;
    int FixType;
    int SelectionType;
    float flPositionDilutionOfPrecision;
    float flHorizontalDilutionOfPrecision;
    float flVerticalDilutionOfPrecision;
    DWORD dwSatelliteCount;
    DWORD rgdwSatellitesUsedPRNs[GPS_MAX_SATELLITES];
    DWORD dwSatellitesInView;
    DWORD rgdwSatellitesInViewPRNs[GPS_MAX_SATELLITES];
    DWORD rgdwSatellitesInViewElevation[GPS_MAX_SATELLITES];
    DWORD rgdwSatellitesInViewAzimuth[GPS_MAX_SATELLITES];
    DWORD rgdwSatellitesInViewSignalToNoiseRatio[GPS_MAX_SATELLITES];
} GPS_POSITION;

typedef struct { double lat, lng, alt, speed, heading; int satellites; } Fix;

typedef struct {
    Fix *fixes;
    int count;
    struct timespec opened;
} GpsDevice;

void *GPSOpenDevice(void *newLocationData, void *deviceStateChange, const void *deviceName, DWORD flags)
{
    const char *path = getenv("MITEVIA_GPS_TRACK");
    GpsDevice *device;
    FILE *file;
    char line[256];
    int size = 0;

    if (path == NULL || (file = fopen(path, "r")) == NULL)
        return NULL;
    device = calloc(1, sizeof(GpsDevice));
    while (fgets(line, sizeof(line), file) != NULL) {
        Fix fix;
        if (sscanf(line, "%lf %lf %lf %lf %lf %d", &fix.lat, &fix.lng, &fix.alt, &fix.speed, &fix.heading, &fix.satellites) != 6
            && sscanf(line, "%lf,%lf,%lf,%lf,%lf,%d", &fix.lat, &fix.lng, &fix.alt, &fix.speed, &fix.heading, &fix.satellites) != 6)
            continue;
        if (device->count == size) {
            size = size ? size * 2 : 64;
            device->fixes = realloc(device->fixes, size * sizeof(Fix));
        }
        device->fixes[device->count++] = fix;
    }
    fclose(file);
    if (device->count == 0) {
        free(device);
        return NULL;
    }
    clock_gettime(CLOCK_MONOTONIC, &device->opened);
    return device;
}

DWORD GPSGetPosition(void *handle, GPS_POSITION *position, DWORD maximumAge, DWORD flags)
{
    GpsDevice *device = handle;
    struct timespec now;
    time_t utc;
    struct tm tm;
    const Fix *fix;
    long seconds;

    if (device == NULL || position == NULL || position->dwVersion != GPS_VERSION_1
        || position->dwSize != sizeof(GPS_POSITION))
        return ERROR_INVALID_PARAMETER;
    clock_gettime(CLOCK_MONOTONIC, &now);
    seconds = (long)(now.tv_sec - device->opened.tv_sec) - (now.tv_nsec < device->opened.tv_nsec ? 1 : 0);
    fix = &device->fixes[seconds % device->count];

    memset((char *)position + 2 * sizeof(DWORD), 0, sizeof(GPS_POSITION) - 2 * sizeof(DWORD));
    utc = time(NULL);
    gmtime_r(&utc, &tm);
    position->stUTCTime.wYear = tm.tm_year + 1900;
    position->stUTCTime.wMonth = tm.tm_mon + 1;
    position->stUTCTime.wDayOfWeek = tm.tm_wday;
    position->stUTCTime.wDay = tm.tm_mday;
    position->stUTCTime.wHour = tm.tm_hour;
    position->stUTCTime.wMinute = tm.tm_min;
    position->stUTCTime.wSecond = tm.tm_sec;
    position->dwSatelliteCount = fix->satellites;
    position->dwSatellitesInView = fix->satellites;
    position->dwValidFields = GPS_VALID_UTC_TIME | GPS_VALID_SATELLITE_COUNT | GPS_VALID_SATELLITES_IN_VIEW;
    if (fix->satellites >= 3) {
        position->dblLatitude = fix->lat;
        position->dblLongitude = fix->lng;
        position->flSpeed = (float)fix->speed;
        position->flHeading = (float)fix->heading;
        position->FixQuality = 1;                          /* GPS */
        position->FixType = fix->satellites >= 4 ? 2 : 1;  /* 3D : 2D */
        position->SelectionType = 1;                       /* automatic */
        position->dwValidFields |= GPS_VALID_LATITUDE | GPS_VALID_LONGITUDE | GPS_VALID_SPEED | GPS_VALID_HEADING;
        if (fix->satellites >= 4) {
            position->flAltitudeWRTSeaLevel = (float)fix->alt;
            position->dwValidFields |= GPS_VALID_ALTITUDE_WRT_SEA_LEVEL;
        }
    }
    return 0;
}

DWORD GPSCloseDevice(void *handle)
{
    GpsDevice *device = handle;

    if (device == NULL)
        return ERROR_INVALID_PARAMETER;
    free(device->fixes);
    free(device);
    return 0;
}
