/* Stand-in for the firmware interface InsydeDCHU.dll (a device that can't be had here).
 * The firmware's store is the file InsydeDCHU.bin in the working directory, created zeroed
 * when missing: byte `offset` of app-settings page `page` at page * 256 + offset, and the
 * 32-bit integer answered for `command` at 65536 + command * 4. Each call returns 1 for done. */
#include <fcntl.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define STORE "InsydeDCHU.bin"
#define PAGES 65536L
#define STORE_SIZE (PAGES + 256 * 4)

static int transfer(int write, long position, int length, void *buffer)
{
    struct stat status;
    ssize_t done;
    int fd = open(STORE, O_RDWR | O_CREAT, 0644);
    if (fd < 0)
        return 0;
    if (fstat(fd, &status) == 0 && status.st_size < STORE_SIZE && ftruncate(fd, STORE_SIZE) != 0) {
        close(fd);
        return 0;
    }
    if (write) {
        done = pwrite(fd, buffer, length, position);
    } else {
        memset(buffer, 0, length);
        done = pread(fd, buffer, length, position);
    }
    close(fd);
    return done >= 0 ? 1 : 0;
}

int ReadAppSettings(int page, int offset, int length, unsigned char *buffer)
{
    return transfer(0, page * 256L + offset, length, buffer);
}

int WriteAppSettings(int page, int offset, int length, unsigned char *buffer)
{
    return transfer(1, page * 256L + offset, length, buffer);
}

int GetDCHU_Data_Integer(int command, int *data)
{
    return transfer(0, PAGES + command * 4L, 4, data);
}
