/*
 * Stand-in for McLicenseVerify2.dll, the native licence verifier McLicense calls.
 * It holds no licence and always refuses: both calls return LICENSE_REFUSED, which is
 * neither success (0) nor the expiry code (0x800900FF), and hand out no data.
 */
#include <stdint.h>

#define LICENSE_REFUSED 0x80090003u

uint32_t GetLicenseDataSize(const char *licenseFile, const char *productGuid, uint32_t *dataSize)
{
	*dataSize = 0;
	return LICENSE_REFUSED;
}

uint32_t GetLicenseData(const char *licenseFile, const char *productGuid, const char *container, uint8_t *data, uint32_t *dataSize)
{
	*dataSize = 0;
	return LICENSE_REFUSED;
}
