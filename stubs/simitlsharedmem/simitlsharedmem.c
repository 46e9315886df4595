/* A small working replacement for the native library libsimitlsharedmem, which can't be had here.
 * A named POSIX shared-memory region holds a ring of packets, each a 4-byte length and its bytes,
 * for one writer and one reader, in one process or across two. */
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <unistd.h>

typedef struct {
    uint32_t size; /* bytes in the ring */
    uint32_t head; /* the reader's offset */
    uint32_t tail; /* the writer's offset */
    uint32_t used; /* bytes queued, changed atomically by both sides */
} Header;

typedef struct {
    Header *header;
    uint8_t *ring;
    size_t length;
} SimITLMem;

static SimITLMem *attach(int bufferSize, const char *identifier, int create)
{
    if (bufferSize <= 0) return NULL;
    char name[256] = "/";
    strncat(name, identifier, sizeof(name) - 2);
    int created = 1;
    int fd = create ? shm_open(name, O_RDWR | O_CREAT | O_EXCL, 0666) : -1;
    if (fd < 0) {
        created = 0;
        fd = shm_open(name, O_RDWR, 0);
    }
    if (fd < 0) return NULL;
    size_t length = sizeof(Header) + (size_t)bufferSize;
    struct stat st;
    if (created ? ftruncate(fd, (off_t)length) != 0 : fstat(fd, &st) != 0 || (size_t)st.st_size <= sizeof(Header)) {
        close(fd);
        return NULL;
    }
    if (!created) length = (size_t)st.st_size;
    void *base = mmap(NULL, length, PROT_READ | PROT_WRITE, MAP_SHARED, fd, 0);
    close(fd);
    if (base == MAP_FAILED) return NULL;
    SimITLMem *mem = malloc(sizeof(SimITLMem));
    mem->header = base;
    mem->ring = (uint8_t *)base + sizeof(Header);
    mem->length = length;
    if (created) mem->header->size = (uint32_t)bufferSize;
    return mem;
}

void *SimITLMemCreate(int bufferSize, const char *identifier)
{
    return attach(bufferSize, identifier, 1);
}

void *SimITLMemOpen(int bufferSize, const char *identifier)
{
    return attach(bufferSize, identifier, 0);
}

void SimITLMemDestroy(SimITLMem *mem)
{
    if (mem == NULL) return;
    munmap(mem->header, mem->length);
    free(mem);
}

/* Copies count bytes into the ring at offset, or out of it when toRing is 0, and moves offset on. */
static void ring_copy(SimITLMem *mem, uint32_t *offset, void *data, uint32_t count, int toRing)
{
    uint32_t first = mem->header->size - *offset < count ? mem->header->size - *offset : count;
    memmove(toRing ? mem->ring + *offset : data, toRing ? data : mem->ring + *offset, first);
    memmove(toRing ? mem->ring : (uint8_t *)data + first, toRing ? (uint8_t *)data + first : mem->ring, count - first);
    *offset = (*offset + count) % mem->header->size;
}

/* Queues one packet; returns bytes, or 0 when it doesn't fit in the free part of the ring. */
int SimITLMemWrite(SimITLMem *mem, const uint8_t *src, int bytes)
{
    uint32_t used = __atomic_load_n(&mem->header->used, __ATOMIC_ACQUIRE);
    if (bytes < 0 || (uint64_t)bytes + sizeof(uint32_t) > mem->header->size - used) return 0;
    uint32_t length = (uint32_t)bytes;
    uint32_t tail = mem->header->tail;
    ring_copy(mem, &tail, &length, sizeof(length), 1);
    ring_copy(mem, &tail, (void *)src, length, 1);
    mem->header->tail = tail;
    __atomic_add_fetch(&mem->header->used, sizeof(length) + length, __ATOMIC_RELEASE);
    return bytes;
}

/* Takes the next whole packet, keeping at most bytes of it; returns its kept length, 0 when none waits. */
int SimITLMemRead(SimITLMem *mem, uint8_t *dest, int bytes)
{
    if (__atomic_load_n(&mem->header->used, __ATOMIC_ACQUIRE) == 0) return 0;
    uint32_t length;
    uint32_t head = mem->header->head;
    ring_copy(mem, &head, &length, sizeof(length), 0);
    uint32_t kept = bytes < 0 ? 0 : (length < (uint32_t)bytes ? length : (uint32_t)bytes);
    uint32_t packetStart = head;
    ring_copy(mem, &packetStart, dest, kept, 0);
    mem->header->head = (head + length) % mem->header->size;
    __atomic_sub_fetch(&mem->header->used, sizeof(length) + length, __ATOMIC_RELEASE);
    return (int)kept;
}
