/*
 * Stand-in for PlogiLib.dll, the device maker's native library, and for the USB logic analyser
 * it drives. Not the maker's code: a plain simulation of one device whose signal-generator
 * output is wired to its analyser input, so that src/MainForm.cs can run its loopback test.
 * Built with gcc as libPlogiLib.so, which Mono loads for DllImport("PlogiLib.dll").
 * Setting: the environment variable PLOGI_USB_PRODUCT_ID is the USB product ID the device
 * reports; unset or empty, no device is attached.
 */
#include <stdlib.h>
#include <string.h>

#define LIB_VERSION 1104            /* version 4.50 */
#define ERR_NO_DEVICE 0x101         /* OpenUSB found no device */
#define ERR_NOT_OPEN 0x102          /* the device is not open */
#define ERR_BAD_REQUEST 0x103       /* unknown data request or page */

#define MAX_CH 32                   /* sizes of the program's array [8][32][262144] */
#define MAX_SAMPLES 262144
#define PAGES 8

#define ANA_MODULE 8                /* module numbers */
#define GEN_MODULE 9
#define ANA_PROPERTY_CODE 0x00004C41
#define GEN_PROPERTY_CODE 0x00005347
#define ANA_CH 32
#define ANA_SAMPLES 262144
#define GEN_CH 16
#define GEN_SAMPLES 65536

#define CMD_HARD_INFO 225           /* ReceiveData: 8 bytes of hardware info */
#define CMD_ANA_STATUS 48           /* ReceiveData: analyser status, bit 0 = running */
#define CMD_GEN_START 144
#define CMD_ANA_START 16
#define CMD_ANA_STOP 40

/* Native layout of the structs that MainForm marshals (a bool element is a 4-byte int). */
typedef struct {
    int PropertyCode[16];
    int Version[16];
    int Revision[16];
    int AnaOrGen[16];
    int MdDataCount[16];
    int MdCHCount[16];
    int DoubleClock[16];
    int SDRAM[16];
} ModulePropertySet;

typedef struct {
    int ModuleNo[PAGES];
    int CHCount[PAGES];
    int DataCount[PAGES];
} PagePropertySet;

typedef struct {
    int AnaModuleCnt;
    int GenModuleCnt;
} PlogiPropertySet;

static int device_open, product_id, gen_running, ana_running;
static int gen_ch, gen_samples;
static unsigned char gen_memory[MAX_CH][MAX_SAMPLES];
static unsigned char captured[MAX_CH][MAX_SAMPLES];

static int clamp(int value, int max)
{
    return value < 0 ? 0 : value > max ? max : value;
}

/* The analyser input sees the generator output while both run. */
static void record(void)
{
    int c;
    if (!gen_running || !ana_running)
        return;
    for (c = 0; c < gen_ch && c < ANA_CH; c++)
        memcpy(captured[c], gen_memory[c], clamp(gen_samples, ANA_SAMPLES));
}

/* DataArray is the program's byte[8, 32, 262144], one block laid out [page][channel][sample]. */
static unsigned char *channel_data(unsigned char *DataArray, int Page, int c)
{
    return DataArray + ((size_t)Page * MAX_CH + c) * MAX_SAMPLES;
}

int GetLibVersion(void)
{
    return LIB_VERSION;
}

void USB_RegisterWinDriver(void)
{
}

int OpenUSB(int *USBProductID)
{
    const char *setting = getenv("PLOGI_USB_PRODUCT_ID");
    if (setting == NULL || *setting == '\0')
        return ERR_NO_DEVICE;
    product_id = atoi(setting);
    *USBProductID = product_id;
    device_open = 1;
    return 0;
}

void USB_Close(void)
{
    device_open = gen_running = ana_running = 0;
}

int SendCommand(int ModuleNo, int Command, int PrmCount, int *Parameter)
{
    (void)PrmCount;
    (void)Parameter;
    if (!device_open)
        return ERR_NOT_OPEN;
    if (ModuleNo == GEN_MODULE && Command == CMD_GEN_START) {
        gen_running = 1;
        record();
    } else if (ModuleNo == ANA_MODULE && Command == CMD_ANA_START) {
        memset(captured, 0, sizeof captured);
        ana_running = 1;
        record();
    } else if (ModuleNo == ANA_MODULE && Command == CMD_ANA_STOP) {
        ana_running = 0;
    }
    return 0;
}

int ReceiveData(int ModuleNo, int Command, int USBRCount, int *RData)
{
    int reply[2] = {0, 0};
    if (!device_open)
        return ERR_NOT_OPEN;
    if (ModuleNo == 0 && Command == CMD_HARD_INFO) {
        reply[0] = 0x00010000 | (product_id & 0xFFFF);   /* hardware revision 1, product ID */
        reply[1] = 0x00000001;                           /* serial number */
    } else if (ModuleNo == ANA_MODULE && Command == CMD_ANA_STATUS) {
        reply[0] = ana_running;
    } else {
        return ERR_BAD_REQUEST;
    }
    memcpy(RData, reply, clamp(USBRCount, sizeof reply));
    return 0;
}

int DownLoad(int USBProductID, int HardInfo0, const char *Mode, const char *ExePath)
{
    (void)USBProductID;
    (void)HardInfo0;
    (void)Mode;
    (void)ExePath;
    return device_open ? 0 : ERR_NOT_OPEN;
}

int CheckProperty(int USBProductID, ModulePropertySet *ModuleProperty, PagePropertySet *PageProperty,
                  PlogiPropertySet *PlogiProperty)
{
    (void)USBProductID;
    if (!device_open)
        return ERR_NOT_OPEN;
    memset(ModuleProperty, 0, sizeof *ModuleProperty);
    memset(PageProperty, 0, sizeof *PageProperty);
    ModuleProperty->PropertyCode[ANA_MODULE] = ANA_PROPERTY_CODE;
    ModuleProperty->Version[ANA_MODULE] = 1;
    ModuleProperty->MdDataCount[ANA_MODULE] = ANA_SAMPLES;
    ModuleProperty->MdCHCount[ANA_MODULE] = ANA_CH;
    ModuleProperty->PropertyCode[GEN_MODULE] = GEN_PROPERTY_CODE;
    ModuleProperty->Version[GEN_MODULE] = 4;
    ModuleProperty->Revision[GEN_MODULE] = 4;
    ModuleProperty->AnaOrGen[GEN_MODULE] = 1;
    ModuleProperty->MdDataCount[GEN_MODULE] = GEN_SAMPLES;
    ModuleProperty->MdCHCount[GEN_MODULE] = GEN_CH;
    PageProperty->ModuleNo[0] = ANA_MODULE;
    PageProperty->CHCount[0] = ANA_CH;
    PageProperty->DataCount[0] = ANA_SAMPLES;
    PageProperty->ModuleNo[4] = GEN_MODULE;
    PageProperty->CHCount[4] = GEN_CH;
    PageProperty->DataCount[4] = GEN_SAMPLES;
    PlogiProperty->AnaModuleCnt = 1;
    PlogiProperty->GenModuleCnt = 1;
    return 0;
}

int SendGenData(int Page, int HardInfo0, PagePropertySet *PageProperty, unsigned char *DataArray)
{
    int c, channels, samples;
    (void)HardInfo0;
    if (!device_open)
        return ERR_NOT_OPEN;
    if (Page < 0 || Page >= PAGES)
        return ERR_BAD_REQUEST;
    channels = clamp(PageProperty->CHCount[Page], GEN_CH);
    samples = clamp(PageProperty->DataCount[Page], GEN_SAMPLES);
    for (c = 0; c < channels; c++)
        memcpy(gen_memory[c], channel_data(DataArray, Page, c), samples);
    gen_ch = channels;
    gen_samples = samples;
    return 0;
}

int ReadLogiData(int Page, int USBProductID, int HardInfo0, int Status0, const char *Mode,
                 ModulePropertySet *ModuleProperty, PagePropertySet *PageProperty, unsigned char *DataArray)
{
    int c, channels, samples;
    (void)USBProductID;
    (void)HardInfo0;
    (void)Status0;
    (void)Mode;
    (void)ModuleProperty;
    if (!device_open)
        return ERR_NOT_OPEN;
    if (Page < 0 || Page >= PAGES)
        return ERR_BAD_REQUEST;
    channels = clamp(PageProperty->CHCount[Page], ANA_CH);
    samples = clamp(PageProperty->DataCount[Page], ANA_SAMPLES);
    for (c = 0; c < channels; c++)
        memcpy(channel_data(DataArray, Page, c), captured[c], samples);
    return 0;
}
