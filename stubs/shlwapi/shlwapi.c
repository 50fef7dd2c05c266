/* Stand-in for Windows' shlwapi.dll StrCmpLogicalW, which Mono loads as libshlwapi.so.
 * Compares two UTF-16 strings the way Explorer orders names: runs of digits by their value,
 * everything else without case, so "Char2" sorts before "Char10". */
#include <stdint.h>
#include <wctype.h>

static int is_digit(uint16_t c)
{
    return c >= '0' && c <= '9';
}

int StrCmpLogicalW(const uint16_t *x, const uint16_t *y)
{
    while (*x && *y) {
        if (is_digit(*x) && is_digit(*y)) {
            const uint16_t *xe, *ye;
            while (*x == '0' && is_digit(x[1])) x++;
            while (*y == '0' && is_digit(y[1])) y++;
            for (xe = x; is_digit(*xe); xe++) ;
            for (ye = y; is_digit(*ye); ye++) ;
            if (xe - x != ye - y) return xe - x < ye - y ? -1 : 1;
            for (; x < xe; x++, y++)
                if (*x != *y) return *x < *y ? -1 : 1;
            continue;
        }
        wint_t a = towlower(*x), b = towlower(*y);
        if (a != b) return a < b ? -1 : 1;
        x++;
        y++;
    }
    return *x ? 1 : *y ? -1 : 0;
}
