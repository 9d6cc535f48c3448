/* Stand-in for the one Windows call that GeneralLib makes, kernel32's GetUserGeoID: the user's home
 * location as a Windows GeoID, read from the environment variable USER_GEOID (decimal), or -1
 * (GEOID_NOT_AVAILABLE) when it is unset. Built by stubs/with-stubs into libkernel32.so. */
#include <stdlib.h>

int GetUserGeoID(int geoClass)
{
    const char *geoId = getenv("USER_GEOID");
    (void)geoClass;
    return (geoId != NULL && *geoId != '\0') ? atoi(geoId) : -1;
}
