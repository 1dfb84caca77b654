/* Stand-in for Windows Installer's msi.dll (Mono loads lib/libmsi.so for it): MsiEnumRelatedProductsW,
 * the only entry that DTF's ProductInstallation.GetRelatedProducts and .ProductCode call. It reads the
 * installed products that the msiexec.exe stand-in keeps in ${OPG_STUB_DIR:-/tmp/opg-stubs}/products.txt,
 * one "{upgrade} {product}" a line. Strings are UTF-16, as Mono marshals them for CharSet.Unicode. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <strings.h>

#define ERROR_SUCCESS 0
#define ERROR_NO_MORE_ITEMS 259

uint32_t MsiEnumRelatedProductsW(const uint16_t *upgradeCode, uint32_t reserved, uint32_t index, uint16_t *productBuf)
{
    char upgrade[64] = { 0 }, line[256], up[64], product[64], path[4096];
    const char *dir = getenv("OPG_STUB_DIR");
    FILE *f;
    int i;

    (void)reserved;
    for (i = 0; i < 63 && upgradeCode[i]; i++)
        upgrade[i] = (char)upgradeCode[i];
    snprintf(path, sizeof path, "%s/products.txt", dir && *dir ? dir : "/tmp/opg-stubs");
    if (!(f = fopen(path, "r")))
        return ERROR_NO_MORE_ITEMS;
    while (fgets(line, sizeof line, f))
    {
        if (sscanf(line, "%63s %63s", up, product) == 2 && strcasecmp(up, upgrade) == 0 && index-- == 0)
        {
            /* The caller's buffer holds 39 characters: a product code in braces and the end mark. */
            for (i = 0; i < 38 && product[i]; i++)
                productBuf[i] = (uint16_t)product[i];
            productBuf[i] = 0;
            fclose(f);
            return ERROR_SUCCESS;
        }
    }
    fclose(f);
    return ERROR_NO_MORE_ITEMS;
}
