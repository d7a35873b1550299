/* Stands in for /usr/lib/libSystemModuleAndCore.so (PLCnext firmware loader), which no registry
 * serves: a plain stand-in. ArpSystemModule_Load2 loads nothing and answers 0 (loaded). */
#include <stdint.h>

int32_t ArpSystemModule_Load2(const char *binaryDir, const char *application, const char *settings)
{
    (void)binaryDir; (void)application; (void)settings;
    return 0;
}
