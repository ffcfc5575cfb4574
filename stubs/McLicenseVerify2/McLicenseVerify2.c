/*
 * Stand-in for McLicenseVerify2.dll, the native licence verifier McLicense calls.
 * It holds no licence and always refuses: GetLicenseDataSize returns LICENSE_REFUSED, which is
 * neither success (0) nor the expiry code (0x800900FF), and hands out no data size, so McLicense
 * never goes on to GetLicenseData.
 */
#include <stdint.h>

#define LICENSE_REFUSED 0x80090003u

uint32_t GetLicenseDataSize(const char *licenseFile, const char *productGuid, uint32_t *dataSize)
{
	*dataSize = 0;
	return LICENSE_REFUSED;
}
