/*
 * Stand-in for the scale maker's driver TL2B32.DLL: no scale is behind it.
 * It answers the requests that LorveRex sends (bloc 005 status, 207 write, 800 ticket lines)
 * from the request itself and from a ticket file, one item a line:
 *   department ticket date(jjmmaa) typ plu quantity price
 * named by the environment variable TL2B32_TICKETS (default tickets.txt in the working folder).
 * Built with gcc into a shared library named TL2B32.DLL beside LorveRex.exe.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static int opened = 0;
static char answer[1024];
static char *pending = answer;   /* next block of the answer, blocks are separated by \r */

/* the ticket-line request : 0008000002 dddd 00 nnnn jjmmaa 0000 lll */
static void ticket_line(const char *req)
{
  const char *name = getenv("TL2B32_TICKETS");
  FILE *f = fopen(name ? name : "tickets.txt", "r");
  char line[256], dept[5], number[5], date[7], key[15];
  int want = atoi(req + 30) / 2, items = 0, typ;
  long plu, q, prix, tot = 0;

  snprintf(answer, sizeof answer, "100800%.27s%048d", req + 6, 0);
  snprintf(key, sizeof key, "%.4s%.4s%.6s", req + 10, req + 16, req + 20);
  while (f && fgets(line, sizeof line, f))
  {
    char item[15];
    if (sscanf(line, "%4s %4s %6s %d %ld %ld %ld", dept, number, date, &typ, &plu, &q, &prix) != 7) continue;
    snprintf(item, sizeof item, "%04d%04d%6s", atoi(dept), atoi(number), date);
    if (strcmp(item, key) != 0) continue;
    if (items == want)
      snprintf(answer, sizeof answer, "100800%.27s%011d0%d0%06ld%011ld%011ld", req + 6, 0, typ, plu, q, prix);
    items++;
    tot += prix;
  }
  if (f) fclose(f);
  if (items > 0 && want >= items)
    snprintf(answer, sizeof answer, "100801%.27s%014d%s%07d%011ld", req + 6, 0, key, items, tot);
}

/* computes the answer to one request, 0 when the request is known */
static int ask(const char *req)
{
  answer[0] = 0;
  pending = answer;
  /* status comes in two blocks : a first one starting with 3 (more to follow), then the last one */
  if (strncmp(req, "000005", 6) == 0) snprintf(answer, sizeof answer, "3%s TL2B32 stand-in scale\r1%s", req + 1, req + 1);
  else if (strncmp(req, "000207", 6) == 0 && strlen(req) >= 135)
  {
    int len = 100;
    while (len > 0 && req[35 + len - 1] == ' ') len--;
    snprintf(answer, sizeof answer, "1%.34s%.*s", req + 1, len, req + 35);
  }
  else if (strncmp(req, "000800", 6) == 0 && strlen(req) >= 33) ticket_line(req);
  else return 210;
  return 0;
}

int openport(void)
{
  if (opened) return -1;
  opened = 1;
  return 0;
}

int closeport(void)
{
  if (!opened) return -4;
  opened = 0;
  return 0;
}

int transmitstring(const char *s)
{
  return ask(s);
}

int receivestring(char *s)
{
  size_t n = strcspn(pending, "\r");
  if (*pending == 0) return 202;
  memcpy(s, pending, n);
  s[n] = 0;
  pending += n + (pending[n] == '\r');
  return 0;
}

/* "-i IN -o OUT -e" : answers the request of file IN in file OUT */
int TRANSL2(const char *args)
{
  char in[512] = "", out[512] = "", req[1024];
  FILE *f;
  size_t n;
  sscanf(args, "-i %511s -o %511s", in, out);
  if ((f = fopen(in, "r")) == NULL) return -5;
  n = fread(req, 1, sizeof req - 1, f);
  fclose(f);
  req[n] = 0;
  if (ask(req) != 0) return 210;
  if ((f = fopen(out, "w")) == NULL) return -5;
  fputs(answer, f);
  fclose(f);
  answer[0] = 0;
  return 0;
}
