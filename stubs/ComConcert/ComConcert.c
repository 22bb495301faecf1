/*
 * Stand-in for the card terminal's native driver ComConcert.dll, with the terminal behind it.
 * No real terminal or serial port is used: the session, the card holder and the terminal's batch
 * are simulated here so that COMConcertLibrary and the plug-in can run. Built with gcc as a shared
 * object named ComConcert.dll, which .NET on Linux loads as it is from the app's folder.
 *
 * Sale or refund outcome, by the amount's last two minor-unit digits: 06 cancelled at the terminal,
 * 07 declined, 09 only received; any other is approved, and 08 then answers its TICKET with no slip.
 * From 100.00 up the card asks for a signature. As with a serial port, one session at a time.
 */
#include <arpa/inet.h>
#include <netinet/in.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <unistd.h>

enum { None = 0, CannotOpenPort = 1, PortNotOpen = 2, WrongParameter = 3, TimeoutError = 8, TransactionCancelled = 16 };

#define STEPS 4
#define STEP_MS 50
#define BATCH_MAX 1000
#define CARD "4111*1111"

typedef struct {
	char eposNumber[3];
	char amount[9];
	char needResponse;
	char paymentMode;
	char paymentType;
	char currency[4];
	char privateData[11];
	char immediateAnswer;
	char forceOnline;
} SerialPortSend;

typedef struct {
	char eposNumber[3];
	char responseCode;
	char amount[9];
	char paymentMode;
	char responseData[56];
	char currency[4];
	char privateData[11];
	char option[2575];
	char nonConcertData[50000];
} SerialPortReceive;

typedef struct {
	unsigned number;
	char refund;
	char reversed;
	long amount;
} Txn;

static int session_open;
static volatile int running, cancelled;
static int log_enabled;
static char log_path[4096];
static int broadcast_enabled, broadcast_port;

static Txn batch[BATCH_MAX];
static int batch_count;
static unsigned next_number = 1;
/* Totals of the batch that the last EOD closed, for REPORT. */
static long sales_count, sales_sum, refunds_count, refunds_sum, reversals_count, reversals_sum;
/* The last sale, refund or reversal, for TICKET. */
static Txn last;
static int last_is_reversal, last_present;

static int in_list(unsigned value, const unsigned *list, int n)
{
	for (int i = 0; i < n; i++)
		if (list[i] == value)
			return 1;
	return 0;
}

unsigned ConcertStart(unsigned port, unsigned baudrate, unsigned dataBits, unsigned parity, unsigned stopBits, unsigned flowControl)
{
	static const unsigned bauds[] = { 110, 300, 600, 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200, 128000, 256000 };
	if (!in_list(baudrate, bauds, 13) || dataBits < 5 || dataBits > 8 || parity > 4 || stopBits > 2 || flowControl > 2)
		return WrongParameter;
	if (port == 0 || session_open)
		return CannotOpenPort;
	session_open = 1;
	return None;
}

unsigned ConcertStop(void)
{
	if (!session_open)
		return PortNotOpen;
	session_open = 0;
	return None;
}

unsigned ConcertCancel(void)
{
	if (!session_open)
		return PortNotOpen;
	if (running)
		cancelled = 1;
	return None;
}

void ConcertLog(unsigned enable)
{
	log_enabled = enable != 0;
}

void ConcertLog_SetPath(const char *folder)
{
	snprintf(log_path, sizeof log_path, "%s", folder ? folder : "");
}

unsigned ConcertBroadCastMode(int enabled, const char *port)
{
	broadcast_enabled = enabled;
	broadcast_port = port ? atoi(port) : 0;
	return None;
}

static int broadcast_open(void)
{
	if (!broadcast_enabled || broadcast_port <= 0 || broadcast_port > 65535)
		return -1;
	int fd = socket(AF_INET, SOCK_STREAM, 0);
	struct sockaddr_in addr = { .sin_family = AF_INET, .sin_port = htons((unsigned short)broadcast_port) };
	addr.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
	if (fd >= 0 && connect(fd, (struct sockaddr *)&addr, sizeof addr) != 0) {
		close(fd);
		fd = -1;
	}
	return fd;
}

static void broadcast(int fd, const char *code)
{
	char message[64];
	if (fd < 0)
		return;
	int n = snprintf(message, sizeof message, "<BROADCAST CODE=\"%s\"/>", code);
	send(fd, message, (size_t)n, MSG_NOSIGNAL);
}

static void write_log(const char *text, const char *amount, unsigned status, char response)
{
	struct stat st;
	char file[4200];
	if (!log_enabled || stat(log_path, &st) != 0 || !S_ISDIR(st.st_mode))
		return;
	snprintf(file, sizeof file, "%s/ComConcert.log", log_path);
	FILE *f = fopen(file, "a");
	if (!f)
		return;
	fprintf(f, "%s %s status=%u response=%c\n", text, amount, status, response ? response : '-');
	fclose(f);
}

static void copy_field(char *to, const char *from, size_t size)
{
	memcpy(to, from, size);
	to[size - 1] = '\0';
}

static int append(char *out, int len, const char *format, ...)
{
	va_list args;
	va_start(args, format);
	len += vsnprintf(out + len, len < 50000 ? 50000 - (size_t)len : 0, format, args);
	va_end(args);
	return len;
}

static int receipt_line(char *out, int len, int id, const char *name, const char *extra, const char *text)
{
	return append(out, len, "<LF ID=\"%d\" ID_NAME=\"%s\"%s>%s</LF>", id, name, extra, text);
}

static void ticket(char *out)
{
	static const char *types[] = { "CUSTOMER", "MERCHANT" };
	char text[64];
	int len = append(out, 0, "<CREDIT_CARD_RECEIPT>");
	for (int i = 0; i < 2; i++) {
		len = append(out, len, "<RECEIPT STYPE=\"%s\">", types[i]);
		len = receipt_line(out, len, 1, "TRANSACTION TYPE", "", last_is_reversal ? "REVERSAL" : last.refund ? "REFUND" : "SALE");
		len = receipt_line(out, len, 2, "PAN", " LEN=\"16\"", CARD);
		snprintf(text, sizeof text, "AMOUNT %ld.%02ld", last.amount / 100, last.amount % 100);
		len = receipt_line(out, len, 3, "AMOUNT", "", text);
		snprintf(text, sizeof text, "TXN %06u", last.number);
		len = receipt_line(out, len, 4, "TRANSACTION NUMBER", "", text);
		snprintf(text, sizeof text, "AUTH CODE:%06lu", (last.number * 7919UL + (unsigned long)last.amount) % 1000000UL);
		len = receipt_line(out, len, 5, "MESSAGE", "", text);
		len = receipt_line(out, len, 16, "CVM RESULT", "", last.amount >= 10000 ? "SIGNATURE VERIFIED" : "PIN VERIFIED");
		len = append(out, len, "</RECEIPT>");
	}
	append(out, len, "</CREDIT_CARD_RECEIPT>");
}

static void report(char *out)
{
	char text[64];
	long net = sales_sum - refunds_sum - reversals_sum;
	int len = append(out, 0, "<CREDIT_CARD_RECEIPT><RECEIPT STYPE=\"REPORT\">");
	snprintf(text, sizeof text, "SALES %ld %ld.%02ld", sales_count, sales_sum / 100, sales_sum % 100);
	len = receipt_line(out, len, 1, "SALES", "", text);
	snprintf(text, sizeof text, "REFUNDS %ld %ld.%02ld", refunds_count, refunds_sum / 100, refunds_sum % 100);
	len = receipt_line(out, len, 2, "REFUNDS", "", text);
	snprintf(text, sizeof text, "REVERSALS %ld %ld.%02ld", reversals_count, reversals_sum / 100, reversals_sum % 100);
	len = receipt_line(out, len, 3, "REVERSALS", "", text);
	snprintf(text, sizeof text, "NET %s%ld.%02ld", net < 0 ? "-" : "", labs(net) / 100, labs(net) % 100);
	len = receipt_line(out, len, 4, "NET", "", text);
	append(out, len, "</RECEIPT></CREDIT_CARD_RECEIPT>");
}

/* Closes the open batch; a reversed refund gives its amount back to the net. */
static void end_of_day(void)
{
	sales_count = sales_sum = refunds_count = refunds_sum = reversals_count = reversals_sum = 0;
	for (int i = 0; i < batch_count; i++) {
		if (batch[i].refund) {
			refunds_count++;
			refunds_sum += batch[i].amount;
		} else {
			sales_count++;
			sales_sum += batch[i].amount;
		}
		if (batch[i].reversed) {
			reversals_count++;
			reversals_sum += batch[i].refund ? -batch[i].amount : batch[i].amount;
		}
	}
	batch_count = 0;
}

enum Request { Payment, EndOfDay, Report, Ticket, Reversal };

/* The text field names the request; anything else is a sale or refund. */
static enum Request request_kind(const char *text)
{
	if (strcmp(text, "EOD") == 0)
		return EndOfDay;
	if (strcmp(text, "REPORT") == 0)
		return Report;
	if (strcmp(text, "TICKET") == 0)
		return Ticket;
	if (strncmp(text, "REV", 3) == 0)
		return Reversal;
	return Payment;
}

static Txn *find_open(unsigned number)
{
	for (int i = 0; i < batch_count; i++)
		if (batch[i].number == number && !batch[i].reversed)
			return &batch[i];
	return NULL;
}

unsigned ConcertTransaction(SerialPortSend *request, SerialPortReceive *reply, unsigned timeout)
{
	char text[11], amount_field[9];
	if (!session_open)
		return PortNotOpen;
	copy_field(text, request->privateData, sizeof text);
	for (int i = (int)strlen(text) - 1; i >= 0 && text[i] == ' '; i--)
		text[i] = '\0';
	copy_field(amount_field, request->amount, sizeof amount_field);
	if (timeout < STEPS * STEP_MS) {
		usleep(timeout * 1000U);
		write_log(text, amount_field, TimeoutError, 0);
		return TimeoutError;
	}

	long amount = atol(amount_field);
	enum Request kind = request_kind(text);
	char response = '0';
	Txn *reversed = NULL;
	if (kind == Payment) {
		switch (amount % 100) {
		case 6: response = '6'; break;
		case 7: response = '7'; break;
		case 9: response = '9'; break;
		}
	} else if (kind == Reversal) {
		reversed = find_open((unsigned)strtoul(text + 3, NULL, 10));
		if (!reversed)
			response = '7';
	} else if (kind == Ticket && !last_present) {
		response = '7';
	}

	running = 1;
	cancelled = 0;
	int fd = broadcast_open();
	const char *codes[STEPS] = { "A0", "A1", kind == Payment ? "A9" : "AD", response == '0' ? "A2" : "A3" };
	unsigned status = None;
	for (int step = 0; step < STEPS; step++) {
		broadcast(fd, codes[step]);
		usleep(STEP_MS * 1000);
		if (cancelled) {
			status = TransactionCancelled;
			break;
		}
	}
	if (fd >= 0)
		close(fd);
	running = 0;
	cancelled = 0;
	if (status != None) {
		write_log(text, amount_field, status, 0);
		return status;
	}

	memset(reply, 0, sizeof *reply);
	copy_field(reply->eposNumber, request->eposNumber, sizeof reply->eposNumber);
	copy_field(reply->amount, request->amount, sizeof reply->amount);
	copy_field(reply->currency, request->currency, sizeof reply->currency);
	copy_field(reply->privateData, request->privateData, sizeof reply->privateData);
	reply->paymentMode = request->paymentMode;
	reply->responseCode = response;

	if (kind == EndOfDay) {
		end_of_day();
	} else if (kind == Report) {
		report(reply->nonConcertData);
	} else if (kind == Ticket) {
		if (last_present && last.amount % 100 != 8)
			ticket(reply->nonConcertData);
	} else if (kind == Reversal) {
		snprintf(reply->nonConcertData, sizeof reply->nonConcertData, "%s %s", reversed ? "REV_DONE" : "REV_FAILED", text + 3);
		if (reversed) {
			reversed->reversed = 1;
			last = *reversed;
			last_is_reversal = 1;
		}
	} else if (response == '0' && batch_count < BATCH_MAX) {
		Txn txn = { next_number++ % 1000000, request->paymentType == '1', 0, amount };
		batch[batch_count++] = txn;
		last = txn;
		last_is_reversal = 0;
		last_present = 1;
	}
	write_log(text, amount_field, status, response);
	return None;
}
