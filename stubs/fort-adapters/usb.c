/* Stands in for libfort_usb, the native adapter library behind Базовая.USB (RegisterUsbLibrary), through
 * libusb-1.0. The contract is in fort_adapter.h.
 * - Свойство(список, номер, свойство): 0 vendor id, 1 product id, 2 bus, 3 address, 4 device class; -1 out
 *   of range.
 * - Открыть(список, номер, интерфейс) opens the device and claims the interface.
 * - Передача(устройство, конечная точка, адрес, длина, таймаут в мс, прерывание) moves the bytes at the
 *   address by an interrupt transfer (да) or a bulk one (нет) and answers libusb's code (0 on success);
 *   БайтовПередано answers how many bytes the last transfer moved.
 * - The error accessors report libusb's last error: its code and libusb_strerror's text. A machine
 *   without USB devices lists none, and opening then reports LIBUSB_ERROR_NOT_FOUND. */
#include "fort_adapter.h"
#include <libusb-1.0/libusb.h>

typedef struct { libusb_device **devices; int32_t count; } usb_list;
typedef struct { libusb_device_handle *handle; int interface; } usb_device;

static libusb_context *context;
static __thread int32_t transferred;

static int usb_failed(int code)
{
    fort_fail(code, libusb_strerror(code));
    return 0;
}

FORT_EXPORT void *fort_usb_list(void)
{
    int status = context ? 0 : libusb_init(&context);
    if (status < 0) { usb_failed(status); return NULL; }
    usb_list *list = calloc(1, sizeof *list);
    if (!list) return NULL;
    ssize_t count = libusb_get_device_list(context, &list->devices);
    if (count < 0) { usb_failed((int)count); free(list); return NULL; }
    list->count = (int32_t)count;
    return list;
}

FORT_EXPORT int32_t fort_usb_count(usb_list *list) { return list ? list->count : 0; }

FORT_EXPORT int32_t fort_usb_property(usb_list *list, int32_t index, int32_t property)
{
    struct libusb_device_descriptor descriptor;
    if (!list || index < 0 || index >= list->count) return -1;
    libusb_device *device = list->devices[index];
    if (libusb_get_device_descriptor(device, &descriptor) < 0) return -1;
    switch (property) {
    case 0: return descriptor.idVendor;
    case 1: return descriptor.idProduct;
    case 2: return libusb_get_bus_number(device);
    case 3: return libusb_get_device_address(device);
    case 4: return descriptor.bDeviceClass;
    default: return -1;
    }
}

FORT_EXPORT int fort_usb_list_close(usb_list *list)
{
    if (!list) return 0;
    libusb_free_device_list(list->devices, 1);
    free(list);
    return 1;
}

FORT_EXPORT void *fort_usb_open(usb_list *list, int32_t index, int32_t interface)
{
    if (!list || index < 0 || index >= list->count) { usb_failed(LIBUSB_ERROR_NOT_FOUND); return NULL; }
    usb_device *device = calloc(1, sizeof *device);
    if (!device) return NULL;
    int status = libusb_open(list->devices[index], &device->handle);
    if (status == 0) {
        libusb_set_auto_detach_kernel_driver(device->handle, 1);
        status = libusb_claim_interface(device->handle, interface);
        if (status < 0) libusb_close(device->handle);
    }
    if (status < 0) { usb_failed(status); free(device); return NULL; }
    device->interface = interface;
    fort_clear();
    return device;
}

FORT_EXPORT int fort_usb_valid(usb_device *device) { return device != NULL; }

FORT_EXPORT int32_t fort_usb_transfer(usb_device *device, int32_t endpoint, void *bytes, int32_t length, int32_t timeout, int interrupt)
{
    int moved = 0;
    transferred = 0;
    if (!device) {
        usb_failed(LIBUSB_ERROR_INVALID_PARAM);
        return LIBUSB_ERROR_INVALID_PARAM;
    }
    int status = interrupt
        ? libusb_interrupt_transfer(device->handle, (unsigned char)endpoint, bytes, length, &moved, (unsigned)timeout)
        : libusb_bulk_transfer(device->handle, (unsigned char)endpoint, bytes, length, &moved, (unsigned)timeout);
    transferred = moved;
    if (status < 0) usb_failed(status);
    return status;
}

FORT_EXPORT int32_t fort_usb_transfer_count(void) { return transferred; }

FORT_EXPORT int fort_usb_close(usb_device *device)
{
    if (!device) return 0;
    libusb_release_interface(device->handle, device->interface);
    libusb_close(device->handle);
    free(device);
    return 1;
}

FORT_EXPORT int32_t fort_usb_error_code(void) { return fort_error_code; }

FORT_EXPORT int32_t fort_usb_error_size(void) { return (int32_t)strlen(fort_error_text); }

FORT_EXPORT int32_t fort_usb_error_byte(int32_t index) { return fort_error_byte_at(index); }
