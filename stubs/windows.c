/* Reemplazo, fuera de Windows, de gdi32.dll, winspool.drv y user32.dll: solo las funciones que
 * declara src/Win32.cs. El csproj lo compila una vez y lo copia con esos tres nombres.
 * - winspool: las impresoras son los nombres de la variable IMPRESORAS, separados por ';'; la
 *   primera es la predeterminada.
 * - gdi32: 300 dpi y papel A4 en todas; un documento se escribe como texto en el archivo de
 *   DOCINFO.lpszOutput, o en la salida estándar.
 * - user32: MessageBox escribe en la salida de errores; una pregunta Sí/No lee la respuesta de
 *   la entrada estándar.
 * Las cadenas son UTF-16, como las manda CharSet.Unicode. */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t wchar16;

/* UTF-16 -> UTF-8, en memoria nueva. */
static char *utf8(const wchar16 *s)
{
    size_t n = 0;
    while (s && s[n]) n++;
    char *r = malloc(n * 3 + 1), *p = r;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return r;
}

/* UTF-8 -> UTF-16 en d (si no es NULL); devuelve las unidades escritas, sin el 0 final. */
static size_t utf16(const char *s, wchar16 *d)
{
    const unsigned char *p = (const unsigned char *)s;
    size_t n = 0;
    while (*p) {
        int largo = *p < 0x80 ? 1 : *p < 0xE0 ? 2 : *p < 0xF0 ? 3 : 4, k = 1;
        uint32_t c = largo == 1 ? *p : *p & (0x7F >> largo);
        for (; k < largo && p[k]; k++) c = c << 6 | (p[k] & 0x3F);
        p += k;
        if (c >= 0x10000) {
            if (d) { d[n] = 0xD800 + ((c - 0x10000) >> 10); d[n + 1] = 0xDC00 + ((c - 0x10000) & 0x3FF); }
            n += 2;
        } else {
            if (d) d[n] = c;
            n++;
        }
    }
    return n;
}

/* ---------------------------------------------------------------- winspool */

#define MAXIMO 64

/* Parte una copia de IMPRESORAS en nombres; devuelve cuántos hay. */
static int impresoras(char *copia, size_t tam, char **nombres)
{
    const char *v = getenv("IMPRESORAS");
    int n = 0;
    char *resto;
    snprintf(copia, tam, "%s", v ? v : "");
    for (char *t = strtok_r(copia, ";", &resto); t && n < MAXIMO; t = strtok_r(NULL, ";", &resto))
        nombres[n++] = t;
    return n;
}

typedef struct {
    wchar16 *pPrinterName;
    wchar16 *pServerName;
    int Attributes;
} PRINTER_INFO_4;

int EnumPrinters(int flags, const wchar16 *nombre, int nivel, unsigned char *buffer, int tam, int *necesario, int *devueltos)
{
    char copia[4096], *nombres[MAXIMO];
    int n = impresoras(copia, sizeof copia, nombres);
    size_t total = n * sizeof(PRINTER_INFO_4);
    for (int i = 0; i < n; i++) total += (utf16(nombres[i], NULL) + 1) * sizeof(wchar16);
    *necesario = (int)total;
    *devueltos = 0;
    if ((size_t)tam < total) return 0;
    /* Los registros primero; sus cadenas, detrás, en el mismo buffer. */
    PRINTER_INFO_4 *info = (PRINTER_INFO_4 *)buffer;
    wchar16 *cadena = (wchar16 *)(buffer + n * sizeof(PRINTER_INFO_4));
    for (int i = 0; i < n; i++) {
        info[i].pPrinterName = cadena;
        info[i].pServerName = NULL;
        info[i].Attributes = 0x40; /* PRINTER_ATTRIBUTE_LOCAL */
        cadena += utf16(nombres[i], cadena);
        *cadena++ = 0;
    }
    *devueltos = n;
    return 1;
}

int GetDefaultPrinter(wchar16 *buffer, int *tam)
{
    char copia[4096], *nombres[MAXIMO];
    if (impresoras(copia, sizeof copia, nombres) == 0) return 0;
    int largo = (int)utf16(nombres[0], NULL) + 1;
    if (!buffer || *tam < largo) {
        *tam = largo;
        return 0;
    }
    utf16(nombres[0], buffer);
    buffer[largo - 1] = 0;
    *tam = largo;
    return 1;
}

/* ---------------------------------------------------------------- gdi32 */

typedef struct {
    int cbSize;
    const wchar16 *lpszDocName, *lpszOutput, *lpszDatatype;
    int fwType;
} DOCINFO;

typedef struct {
    char *impresora;
    FILE *salida;
    int pagina;
} DC;

DC *CreateDC(const wchar16 *controlador, const wchar16 *dispositivo, const wchar16 *salida, void *modo)
{
    char copia[4096], *nombres[MAXIMO], *nombre = utf8(dispositivo);
    int n = impresoras(copia, sizeof copia, nombres);
    for (int i = 0; i < n; i++)
        if (strcmp(nombres[i], nombre) == 0) {
            DC *dc = calloc(1, sizeof *dc);
            dc->impresora = nombre;
            return dc;
        }
    free(nombre);
    return NULL;
}

static void cerrar(DC *dc, const char *fin)
{
    if (!dc->salida) return;
    fprintf(dc->salida, "Fin: %s\n", fin);
    if (dc->salida == stdout) fflush(stdout);
    else fclose(dc->salida);
    dc->salida = NULL;
}

int DeleteDC(DC *dc)
{
    cerrar(dc, "sin terminar");
    free(dc->impresora);
    free(dc);
    return 1;
}

int GetDeviceCaps(DC *dc, int indice)
{
    switch (indice) {
    case 88: return 300;  /* LOGPIXELSX */
    case 8: return 2480;  /* HORZRES: 210 mm */
    case 10: return 3508; /* VERTRES: 297 mm */
    default: return 0;
    }
}

int StartDoc(DC *dc, const DOCINFO *doc)
{
    char *ruta = doc->lpszOutput ? utf8(doc->lpszOutput) : NULL;
    dc->salida = ruta ? fopen(ruta, "a") : stdout;
    free(ruta);
    if (!dc->salida) return 0;
    char *nombre = utf8(doc->lpszDocName);
    fprintf(dc->salida, "Impresora: %s\nDocumento: %s\n", dc->impresora, nombre);
    free(nombre);
    dc->pagina = 0;
    return 1;
}

int StartPage(DC *dc) { dc->pagina++; return 1; }

int EndPage(DC *dc) { return 1; }

int SetStretchBltMode(DC *dc, int modo) { return 1; }

int StretchDIBits(DC *dc, int x, int y, int ancho, int alto, int xOrigen, int yOrigen, int anchoOrigen,
    int altoOrigen, const void *bits, const void *info, unsigned uso, unsigned rop)
{
    fprintf(dc->salida, "Página %d: origen %d x %d, destino %d,%d %d x %d\n",
        dc->pagina, anchoOrigen, altoOrigen, x, y, ancho, alto);
    return altoOrigen;
}

int EndDoc(DC *dc) { cerrar(dc, "impreso"); return 1; }

int AbortDoc(DC *dc) { cerrar(dc, "cancelado"); return 1; }

/* ---------------------------------------------------------------- user32 */

int MessageBox(void *ventana, const wchar16 *texto, const wchar16 *titulo, unsigned tipo)
{
    char *t = utf8(titulo), *m = utf8(texto), linea[64];
    fprintf(stderr, "%s: %s\n", t, m);
    free(t);
    free(m);
    if ((tipo & 0xF) != 4) return 1; /* no es MB_YESNO: IDOK */
    fprintf(stderr, "[s/n] ");
    fflush(stderr);
    if (!fgets(linea, sizeof linea, stdin)) return 7; /* IDNO */
    linea[strcspn(linea, "\r\n")] = 0;
    for (char *p = linea; *p; p++) *p = tolower((unsigned char)*p);
    return strcmp(linea, "s") == 0 || strcmp(linea, "si") == 0 || strcmp(linea, "y") == 0
        || strcmp(linea, "yes") == 0 ? 6 : 7; /* IDYES : IDNO */
}
