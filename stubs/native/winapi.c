/*
 * Stand-in for the Windows DLLs that src/ calls through DllImport: Kernel32 and user32.dll (the
 * console is neither shown nor hidden here) and winspool.Drv, whose raw jobs are handed to CUPS
 * on the queue of the same name. build.sh builds it as libKernel32.so, libuser32.so and
 * libwinspool.Drv.so, the names Mono probes.
 */
#include <stdlib.h>
#include <string.h>
#include <cups/cups.h>

typedef struct
{
    char *pDocName;
    char *pOutputFile;
    char *pDataType;
} DOCINFOA;

typedef struct
{
    char *name;
    int job;
    int started;
} PRINTER;

void *GetConsoleWindow(void)
{
    return NULL;
}

int ShowWindow(void *hWnd, int nCmdShow)
{
    return 0;
}

/* Succeeds only for a queue that CUPS knows. */
int OpenPrinterA(const char *szPrinter, PRINTER **hPrinter, void *pd)
{
    cups_dest_t *dest = cupsGetNamedDest(CUPS_HTTP_DEFAULT, szPrinter, NULL);
    *hPrinter = NULL;
    if (dest == NULL)
    {
        return 0;
    }
    cupsFreeDests(1, dest);
    *hPrinter = calloc(1, sizeof(PRINTER));
    (*hPrinter)->name = strdup(szPrinter);
    return 1;
}

int StartDocPrinterA(PRINTER *hPrinter, int level, DOCINFOA *di)
{
    hPrinter->job = cupsCreateJob(CUPS_HTTP_DEFAULT, hPrinter->name, di->pDocName, 0, NULL);
    return hPrinter->job > 0;
}

int StartPagePrinter(PRINTER *hPrinter)
{
    hPrinter->started = cupsStartDocument(CUPS_HTTP_DEFAULT, hPrinter->name, hPrinter->job, "raw", CUPS_FORMAT_RAW, 1) == HTTP_STATUS_CONTINUE;
    return hPrinter->started;
}

int WritePrinter(PRINTER *hPrinter, const void *pBytes, int dwCount, int *dwWritten)
{
    *dwWritten = 0;
    if (!hPrinter->started || cupsWriteRequestData(CUPS_HTTP_DEFAULT, pBytes, (size_t)dwCount) != HTTP_STATUS_CONTINUE)
    {
        return 0;
    }
    *dwWritten = dwCount;
    return 1;
}

int EndPagePrinter(PRINTER *hPrinter)
{
    return 1;
}

/* Succeeds when CUPS accepted the document. */
int EndDocPrinter(PRINTER *hPrinter)
{
    int ok = hPrinter->started && cupsFinishDocument(CUPS_HTTP_DEFAULT, hPrinter->name) == IPP_STATUS_OK;
    hPrinter->started = 0;
    return ok;
}

int ClosePrinter(PRINTER *hPrinter)
{
    free(hPrinter->name);
    free(hPrinter);
    return 1;
}
