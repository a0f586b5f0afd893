/* Stand-in for kernel32 and the Windows serial port driver, for the Utils.SerialPort library
 * where Windows is not at hand. It exports the functions that Win32API imports.
 * The ports are the \\.\COMn whose device files in the folder PNP_DEVICES hold
 * Interface={86e0d1e0-8089-11d0-9ce4-08003e301f73} and PortName=COMn. Each port is wired like a
 * loopback plug: what is written to it is received by it, RTS drives CTS, and DTR drives DSR, DCD
 * and RI. Every request completes at once; errors are Windows error codes in errno. A port whose
 * device file is deleted is unplugged: its device controls fail, as a removed device's do. */
#include <dirent.h>
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

#define SERIAL_INTERFACE "Interface={86e0d1e0-8089-11d0-9ce4-08003e301f73}"
#define MAX_PORTS 64
#define MAXDWORD 0xffffffffu
#define WAIT_ON_MASK_MS 100

enum { ERROR_INVALID_FUNCTION = 1, ERROR_FILE_NOT_FOUND = 2, ERROR_TOO_MANY_OPEN_FILES = 4,
  ERROR_INVALID_HANDLE = 6, ERROR_INVALID_PARAMETER = 87, ERROR_INSUFFICIENT_BUFFER = 122,
  ERROR_OPERATION_ABORTED = 995, ERROR_DEVICE_REMOVED = 1617 };
enum { SET_BAUD_RATE = 0x1b0004, SET_QUEUE_SIZE = 0x1b0008, SET_LINE_CONTROL = 0x1b000c,
  SET_TIMEOUTS = 0x1b001c, GET_TIMEOUTS = 0x1b0020, SET_DTR = 0x1b0024, CLR_DTR = 0x1b0028,
  SET_RTS = 0x1b0030, CLR_RTS = 0x1b0034, SET_WAIT_MASK = 0x1b0044, WAIT_ON_MASK = 0x1b0048,
  PURGE = 0x1b004c, GET_BAUD_RATE = 0x1b0050, GET_LINE_CONTROL = 0x1b0054, GET_CHARS = 0x1b0058,
  SET_CHARS = 0x1b005c, GET_HANDFLOW = 0x1b0060, SET_HANDFLOW = 0x1b0064,
  GET_MODEMSTATUS = 0x1b0068, GET_COMMSTATUS = 0x1b006c, GET_PROPERTIES = 0x1b0074,
  GET_DTRRTS = 0x1b0078 };
enum { EV_RXCHAR = 0x1, EV_RXFLAG = 0x2, EV_CTS = 0x8, EV_DSR = 0x10, EV_RLSD = 0x20,
  EV_ERR = 0x80, EV_RING = 0x100 };
enum { DTR_STATE = 0x1, RTS_STATE = 0x2, CTS_STATE = 0x10, DSR_STATE = 0x20, RI_STATE = 0x40,
  DCD_STATE = 0x80 };
enum { PURGE_TXABORT = 0x1, PURGE_RXABORT = 0x2, PURGE_RXCLEAR = 0x8 };
enum { SERIAL_ERROR_QUEUEOVERRUN = 0x8 };

typedef struct {
  uint32_t Errors, HoldReasons, AmountInInQueue, AmountInOutQueue;
  uint8_t EofReceived, WaitForImmediate;
} SERIAL_STATUS;

typedef struct {
  uint16_t PacketLength, PacketVersion;
  uint32_t ServiceMask, Reserved1, MaxTxQueue, MaxRxQueue, MaxBaud, ProvSubType,
    ProvCapabilities, SettableParams, SettableBaud;
  uint16_t SettableData, SettableStopParity;
  uint32_t CurrentTxQueue, CurrentRxQueue, ProvSpec1, ProvSpec2;
  uint16_t ProvChar[1];
} SERIAL_COMMPROP;

typedef struct {
  int open, users;
  uint32_t baud, handflow[4], timeouts[5], in_size, out_size, wait_mask, dtrrts, events, errors,
    aborts, rx_len;
  uint8_t line[3], chars[6], *rx;
  char name[32];
} port_t;

static port_t ports[MAX_PORTS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t changed = PTHREAD_COND_INITIALIZER;

static int port_present(const char *name) {
  const char *folder = getenv("PNP_DEVICES");
  struct dirent *entry;
  DIR *dir;
  int found = 0;
  if (!folder || !(dir = opendir(folder)))
    return 0;
  while (!found && (entry = readdir(dir))) {
    char path[4096], line[512];
    int serial = 0, named = 0;
    FILE *file;
    snprintf(path, sizeof path, "%s/%s", folder, entry->d_name);
    if (!(file = fopen(path, "r")))
      continue;
    while (fgets(line, sizeof line, file)) {
      line[strcspn(line, "\r\n")] = 0;
      serial |= !strcasecmp(line, SERIAL_INTERFACE);
      named |= !strncmp(line, "PortName=", 9) && !strcasecmp(line + 9, name);
    }
    fclose(file);
    found = serial && named;
  }
  closedir(dir);
  return found;
}

static uint64_t now_ms(void) {
  struct timespec now;
  clock_gettime(CLOCK_REALTIME, &now);
  return (uint64_t) now.tv_sec * 1000 + now.tv_nsec / 1000000;
}

/* Waits for a change of any port until the deadline in ms, or without end when it is 0. */
static void wait_change(uint64_t deadline) {
  struct timespec until = { (time_t) (deadline / 1000), (long) (deadline % 1000) * 1000000 };
  if (deadline)
    pthread_cond_timedwait(&changed, &lock, &until);
  else
    pthread_cond_wait(&changed, &lock);
}

static uint32_t modem_status(uint32_t dtrrts) {
  return (dtrrts & RTS_STATE ? CTS_STATE : 0) | (dtrrts & DTR_STATE ? DSR_STATE | DCD_STATE | RI_STATE : 0);
}

/* Takes the lock and a use of an open port, or sets ERROR_INVALID_HANDLE. */
static port_t *enter(intptr_t handle) {
  pthread_mutex_lock(&lock);
  if (handle < 1 || handle > MAX_PORTS || !ports[handle - 1].open) {
    pthread_mutex_unlock(&lock);
    errno = ERROR_INVALID_HANDLE;
    return NULL;
  }
  ports[handle - 1].users++;
  return &ports[handle - 1];
}

/* Ends a call: records the result in the OVERLAPPED (Internal, InternalHigh) as Windows does. */
static int leave(port_t *port, int error, uint32_t count, uint32_t *returned, uintptr_t *overlapped) {
  port->users--;
  pthread_cond_broadcast(&changed);
  pthread_mutex_unlock(&lock);
  if (returned)
    *returned = count;
  if (overlapped && !error) {
    overlapped[0] = 0;
    overlapped[1] = count;
  }
  errno = error;
  return !error;
}

static int take(const void *in, uint32_t in_size, void *value, uint32_t size) {
  if (!in || in_size < size)
    return ERROR_INVALID_PARAMETER;
  memcpy(value, in, size);
  return 0;
}

static int give(void *out, uint32_t out_size, const void *value, uint32_t size, uint32_t *count) {
  if (!out || out_size < size)
    return ERROR_INSUFFICIENT_BUFFER;
  memcpy(out, value, size);
  *count = size;
  return 0;
}

static void set_lines(port_t *port, uint32_t dtrrts) {
  uint32_t change = modem_status(port->dtrrts) ^ modem_status(dtrrts);
  port->events |= (change & CTS_STATE ? EV_CTS : 0) | (change & DSR_STATE ? EV_DSR : 0) |
    (change & DCD_STATE ? EV_RLSD : 0) | (change & RI_STATE ? EV_RING : 0);
  port->dtrrts = dtrrts;
}

intptr_t CreateFileA(const char *name, uint32_t access, uint32_t share, void *security,
  uint32_t disposition, uint32_t flags, void *template_file) {
  int i;
  if (!name || strncmp(name, "\\\\.\\", 4) || !port_present(name + 4)) {
    errno = ERROR_FILE_NOT_FOUND;
    return -1;
  }
  pthread_mutex_lock(&lock);
  for (i = 0; i < MAX_PORTS && (ports[i].open || ports[i].users); i++)
    ;
  if (i == MAX_PORTS) {
    pthread_mutex_unlock(&lock);
    errno = ERROR_TOO_MANY_OPEN_FILES;
    return -1;
  }
  memset(&ports[i], 0, sizeof ports[i]);
  ports[i].open = 1;
  snprintf(ports[i].name, sizeof ports[i].name, "%s", name + 4);
  ports[i].baud = 9600;
  ports[i].line[2] = 8;
  ports[i].chars[4] = 0x11;
  ports[i].chars[5] = 0x13;
  ports[i].in_size = ports[i].out_size = 4096;
  ports[i].rx = malloc(ports[i].in_size);
  pthread_mutex_unlock(&lock);
  errno = 0;
  return i + 1;
}

int CloseHandle(intptr_t handle) {
  port_t *port = enter(handle);
  if (!port)
    return 0;
  port->open = 0;
  port->users--;
  pthread_cond_broadcast(&changed);
  while (port->users)
    wait_change(0);
  free(port->rx);
  port->rx = NULL;
  pthread_mutex_unlock(&lock);
  errno = 0;
  return 1;
}

int DeviceIoControl(intptr_t handle, uint32_t code, void *in, uint32_t in_size, void *out,
  uint32_t out_size, uint32_t *returned, uintptr_t *overlapped) {
  port_t *port = enter(handle);
  uint32_t count = 0, value = 0, queue[2];
  uint64_t deadline = now_ms() + WAIT_ON_MASK_MS;
  SERIAL_STATUS status = { 0 };
  SERIAL_COMMPROP properties = { 0 };
  int error = 0;
  if (!port)
    return 0;
  if (!port_present(port->name))
    return leave(port, ERROR_DEVICE_REMOVED, 0, returned, overlapped);
  switch (code) {
  case SET_BAUD_RATE: error = take(in, in_size, &port->baud, 4); break;
  case GET_BAUD_RATE: error = give(out, out_size, &port->baud, 4, &count); break;
  case SET_LINE_CONTROL: error = take(in, in_size, port->line, 3); break;
  case GET_LINE_CONTROL: error = give(out, out_size, port->line, 3, &count); break;
  case SET_HANDFLOW: error = take(in, in_size, port->handflow, 16); break;
  case GET_HANDFLOW: error = give(out, out_size, port->handflow, 16, &count); break;
  case SET_TIMEOUTS: error = take(in, in_size, port->timeouts, 20); break;
  case GET_TIMEOUTS: error = give(out, out_size, port->timeouts, 20, &count); break;
  case SET_CHARS: error = take(in, in_size, port->chars, 6); break;
  case GET_CHARS: error = give(out, out_size, port->chars, 6, &count); break;
  case SET_DTR: set_lines(port, port->dtrrts | DTR_STATE); break;
  case CLR_DTR: set_lines(port, port->dtrrts & ~DTR_STATE); break;
  case SET_RTS: set_lines(port, port->dtrrts | RTS_STATE); break;
  case CLR_RTS: set_lines(port, port->dtrrts & ~RTS_STATE); break;
  case GET_DTRRTS: error = give(out, out_size, &port->dtrrts, 4, &count); break;
  case GET_MODEMSTATUS:
    value = modem_status(port->dtrrts);
    error = give(out, out_size, &value, 4, &count);
    break;
  case SET_WAIT_MASK: error = take(in, in_size, &port->wait_mask, 4); break;
  case WAIT_ON_MASK:
    /* A wait with nothing to report ends with an empty mask, so that the caller's thread gets
       back to managed code now and then. */
    while (port->open && !(port->events & port->wait_mask) && now_ms() < deadline)
      wait_change(deadline);
    value = port->events & port->wait_mask;
    port->events = 0;
    error = give(out, out_size, &value, 4, &count);
    break;
  case PURGE:
    if (!(error = take(in, in_size, &value, 4))) {
      if (value & PURGE_RXCLEAR)
        port->rx_len = 0;
      if (value & (PURGE_RXABORT | PURGE_TXABORT))
        port->aborts++;
    }
    break;
  case GET_COMMSTATUS:
    status.Errors = port->errors;
    status.AmountInInQueue = port->rx_len;
    status.EofReceived = port->chars[0] && memchr(port->rx, port->chars[0], port->rx_len);
    if (!(error = give(out, out_size, &status, sizeof status, &count)))
      port->errors = 0;
    break;
  case SET_QUEUE_SIZE:
    if (!(error = take(in, in_size, queue, 8))) {
      port->rx = realloc(port->rx, queue[0] + 1);
      port->in_size = queue[0];
      port->out_size = queue[1];
      if (port->rx_len > port->in_size)
        port->rx_len = port->in_size;
    }
    break;
  case GET_PROPERTIES:
    properties.PacketLength = sizeof properties;
    properties.PacketVersion = 2;
    properties.ServiceMask = 1;
    properties.MaxBaud = 0x10000000;
    properties.ProvSubType = 1;
    properties.ProvCapabilities = 0x1ff;
    properties.SettableParams = 0x7f;
    properties.SettableBaud = 0x10000000;
    properties.SettableData = 0x0f;
    properties.SettableStopParity = 0x1f07;
    properties.CurrentTxQueue = port->out_size;
    properties.CurrentRxQueue = port->in_size;
    error = give(out, out_size, &properties, sizeof properties, &count);
    break;
  default: error = ERROR_INVALID_FUNCTION; break;
  }
  return leave(port, error, count, returned, overlapped);
}

int WriteFile(intptr_t handle, const uint8_t *buffer, uint32_t size, uint32_t *written,
  uintptr_t *overlapped) {
  port_t *port = enter(handle);
  uint32_t received;
  if (!port)
    return 0;
  /* The plug sends every byte back at once; what the receive queue cannot hold is lost. */
  received = size < port->in_size - port->rx_len ? size : port->in_size - port->rx_len;
  memcpy(port->rx + port->rx_len, buffer, received);
  port->rx_len += received;
  if (received < size) {
    port->errors |= SERIAL_ERROR_QUEUEOVERRUN;
    port->events |= EV_ERR;
  }
  if (received)
    port->events |= EV_RXCHAR | (memchr(buffer, port->chars[3], received) ? EV_RXFLAG : 0);
  return leave(port, 0, size, written, overlapped);
}

int ReadFile(intptr_t handle, uint8_t *buffer, uint32_t size, uint32_t *read,
  uintptr_t *overlapped) {
  port_t *port = enter(handle);
  uint32_t got = 0, part, interval, multiplier, constant, aborts;
  uint64_t start = now_ms(), last = 0, total = 0, deadline;
  int error = 0, at_once, first_byte;
  if (!port)
    return 0;
  interval = port->timeouts[0];
  multiplier = port->timeouts[1];
  constant = port->timeouts[2];
  aborts = port->aborts;
  /* The SERIAL_TIMEOUTS rules: MAXDWORD interval and no totals returns what is there; MAXDWORD
     interval and multiplier waits up to the constant for the first byte; else the total is
     multiplier * size + constant (none when both are 0) and the interval limits the gap
     between two bytes once one came. */
  at_once = interval == MAXDWORD && !multiplier && !constant;
  first_byte = interval == MAXDWORD && multiplier == MAXDWORD;
  if (first_byte)
    total = constant;
  else if (multiplier || constant)
    total = (uint64_t) multiplier * size + constant;
  while (1) {
    part = size - got < port->rx_len ? size - got : port->rx_len;
    if (part) {
      memcpy(buffer + got, port->rx, part);
      memmove(port->rx, port->rx + part, port->rx_len - part);
      port->rx_len -= part;
      got += part;
      last = now_ms();
    }
    if (got == size || at_once || (first_byte && got))
      break;
    if (!port->open || port->aborts != aborts) {
      error = port->open ? ERROR_OPERATION_ABORTED : ERROR_INVALID_HANDLE;
      break;
    }
    deadline = total ? start + total : 0;
    if (got && interval && interval != MAXDWORD && (!deadline || last + interval < deadline))
      deadline = last + interval;
    if (deadline && now_ms() >= deadline)
      break;
    wait_change(deadline);
  }
  return leave(port, error, got, read, overlapped);
}

int GetOverlappedResult(intptr_t handle, uintptr_t *overlapped, uint32_t *transferred, int wait) {
  *transferred = (uint32_t) overlapped[1];
  errno = (int) overlapped[0];
  return !overlapped[0];
}

/* Nothing is ever pending, so there is nothing to cancel; as on Windows, it succeeds on an open
   handle all the same. */
int CancelIo(intptr_t handle) {
  port_t *port = enter(handle);
  if (!port)
    return 0;
  return leave(port, 0, 0, NULL, NULL);
}
