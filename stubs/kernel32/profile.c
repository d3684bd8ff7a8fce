/* Stand-in for the Windows kernel32 private-profile (ini file) functions, which Mono on Linux
   lacks: GetPrivateProfileStringA, GetPrivateProfileSectionA, GetPrivateProfileSectionNamesA,
   WritePrivateProfileStringA and WritePrivateProfileSectionA, with the Windows behaviour
   src/Inifiles.cs relies on. Built by src/alviTia.csproj into libkernel32.so beside
   alviTia.exe, and mapped to "kernel32.dll" by a <dllmap> in src/App.config.
   Lists are NUL-separated and end with a double NUL; results too big for the buffer are cut
   (a list returns size-2, a single string size-1); a missing file, section or key gives the
   default. Section and key names match without case; lines are "key=value" with spaces
   around both trimmed; lines starting with ';' are comments, kept when the file is rewritten,
   except those among the keys of a section that WritePrivateProfileSection replaces.
   Backslashes in the file path become '/', and a path that does not exist is looked up without
   case, as MONO_IOMAP=all does for managed code. */
#include <ctype.h>
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>

typedef struct { const char *p; size_t n; } span;
typedef struct { char **line; int n; const char *eol; } ini;
enum { OTHER, SECTION, KEY };

static span strip(const char *p, size_t n)
{
	span s;
	while (n && isspace((unsigned char)*p)) p++, n--;
	while (n && isspace((unsigned char)p[n - 1])) n--;
	s.p = p; s.n = n;
	return s;
}

static int same(span a, const char *name)
{
	span b = strip(name, strlen(name));
	return a.n == b.n && strncasecmp(a.p, b.p, a.n) == 0;
}

/* What a line is: a [section] (its name), a key (its name and value) or anything else. */
static int parse(const char *line, span *name, span *val)
{
	span l = strip(line, strlen(line));
	const char *e;
	if (!l.n || *l.p == ';') return OTHER;
	if (*l.p == '[') {
		e = memchr(l.p, ']', l.n);
		*name = strip(l.p + 1, (e ? e : l.p + l.n) - l.p - 1);
		return SECTION;
	}
	e = memchr(l.p, '=', l.n);
	if (!e) e = l.p + l.n;
	*name = strip(l.p, e - l.p);
	*val = e < l.p + l.n ? strip(e + 1, l.p + l.n - e - 1) : strip(e, 0);
	return KEY;
}

/* Finds a path's parts that differ only in case from what is on disk. */
static void fixcase(char *path)
{
	struct stat st;
	char *s, *end, save, dir[4096];
	DIR *d;
	struct dirent *e;
	for (s = path; *s && stat(path, &st) != 0; s = end) {
		while (*s == '/') s++;
		end = s + strcspn(s, "/");
		if (end == s || (size_t)(s - path) >= sizeof dir) break;
		save = *end; *end = 0;
		if (stat(path, &st) != 0) {
			memcpy(dir, path, s - path);
			strcpy(dir + (s - path), s == path ? "." : "");
			d = opendir(dir);
			while (d && (e = readdir(d)))
				if (strcasecmp(e->d_name, s) == 0) { strcpy(s, e->d_name); break; }
			if (d) closedir(d);
		}
		*end = save;
	}
}

static char *unixpath(const char *file)
{
	char *p = strdup(file), *c;
	for (c = p; *c; c++) if (*c == '\\') *c = '/';
	fixcase(p);
	return p;
}

static void add(ini *f, int at, const char *s, size_t n)
{
	f->line = realloc(f->line, (f->n + 1) * sizeof *f->line);
	memmove(f->line + at + 1, f->line + at, (f->n - at) * sizeof *f->line);
	f->line[at] = strndup(s, n);
	f->n++;
}

static void cut(ini *f, int from, int to)
{
	int i;
	for (i = from; i < to; i++) free(f->line[i]);
	memmove(f->line + from, f->line + to, (f->n - to) * sizeof *f->line);
	f->n -= to - from;
}

/* Reads the file into lines; a missing file gives none. Returns the byte count. */
static long load(ini *f, const char *file)
{
	char *path = unixpath(file), *buf, *p, *nl;
	FILE *fp = fopen(path, "rb");
	long len;
	f->line = NULL; f->n = 0; f->eol = "\r\n";
	free(path);
	if (!fp) return 0;
	fseek(fp, 0, SEEK_END);
	len = ftell(fp);
	rewind(fp);
	buf = malloc(len + 1);
	len = fread(buf, 1, len, fp);
	fclose(fp);
	/* New lines end like the file's first one; a new file gets the Windows CRLF. */
	if ((nl = memchr(buf, '\n', len)) && (nl == buf || nl[-1] != '\r')) f->eol = "\n";
	for (p = buf; p < buf + len; p = nl + 1) {
		if (!(nl = memchr(p, '\n', buf + len - p))) nl = buf + len;
		add(f, f->n, p, nl - p - (nl > p && nl[-1] == '\r'));
	}
	free(buf);
	return len;
}

static int save(ini *f, const char *file)
{
	char *path = unixpath(file);
	FILE *fp = fopen(path, "wb");
	int i, ok = fp != NULL;
	free(path);
	for (i = 0; ok && i < f->n; i++) fprintf(fp, "%s%s", f->line[i], f->eol);
	if (fp && fclose(fp) != 0) ok = 0;
	return ok;
}

static void done(ini *f)
{
	cut(f, 0, f->n);
	free(f->line);
}

/* The line of a section's header, or -1; *end gets the line after its last line. */
static int section(ini *f, const char *name, int *end)
{
	span n, v;
	int i, at = -1;
	for (i = 0; i < f->n; i++)
		if (parse(f->line[i], &n, &v) == SECTION) {
			if (at >= 0) break;
			if (same(n, name)) at = i;
		}
	*end = i;
	return at;
}

static int key(ini *f, int from, int to, const char *name, span *val)
{
	span n;
	for (; from < to; from++)
		if (parse(f->line[from], &n, val) == KEY && same(n, name)) return from;
	return -1;
}

/* The line after a section's last key, where new keys go: blank lines and comments after
   it stay before the next section. */
static int tail(ini *f, int at, int end)
{
	span n, v;
	while (end > at + 1 && parse(f->line[end - 1], &n, &v) == OTHER) end--;
	return end;
}

/* Finds a section, or adds it at the end of the file. */
static int find_or_add(ini *f, const char *name, int *end)
{
	int at = section(f, name, end);
	if (at < 0) {
		span n = strip(name, strlen(name));
		add(f, f->n, "", 0);
		f->line[f->n - 1] = realloc(f->line[f->n - 1], n.n + 3);
		sprintf(f->line[f->n - 1], "[%.*s]", (int)n.n, n.p);
		at = f->n - 1;
		*end = f->n;
	}
	return at;
}

/* Copies a list (entries each followed by a NUL, len bytes) with its final NUL, cut to fit. */
static unsigned give_list(char *buf, int size, const char *list, size_t len)
{
	if (size < 2) {
		if (size == 1) buf[0] = 0;
		return 0;
	}
	if (len + 1 <= (size_t)size) {
		memcpy(buf, list, len);
		buf[len] = 0;
		if (len == 0) buf[1] = 0;
		return len;
	}
	memcpy(buf, list, size - 2);
	buf[size - 2] = buf[size - 1] = 0;
	return size - 2;
}

/* Builds a list from the file: section names (sect NULL), a section's key names (names set)
   or its "key=value" lines. */
static unsigned get_list(const char *sect, int names, char *buf, int size, const char *file)
{
	ini f;
	long len = load(&f, file);
	char *list = malloc(len + f.n + 1), *o = list;
	span n, v;
	int i, at = -1, end = f.n, kind;
	unsigned r;
	if (sect) at = section(&f, sect, &end);
	for (i = at + 1; (!sect || at >= 0) && i < end; i++) {
		kind = parse(f.line[i], &n, &v);
		if (kind != (sect ? KEY : SECTION) || !n.n) continue;
		memcpy(o, n.p, n.n); o += n.n;
		if (sect && !names && v.p > n.p + n.n) {	/* the line has an '=' */
			*o++ = '=';
			memcpy(o, v.p, v.n); o += v.n;
		}
		*o++ = 0;
	}
	r = give_list(buf, size, list, o - list);
	free(list);
	done(&f);
	return r;
}

unsigned GetPrivateProfileStringA(const char *sect, const char *name, const char *def,
				  char *buf, int size, const char *file)
{
	ini f;
	span v;
	int at, end, k;
	unsigned r;
	if (!sect || !name) return get_list(sect, 1, buf, size, file);
	if (size <= 0) return 0;
	load(&f, file);
	at = section(&f, sect, &end);
	k = at < 0 ? -1 : key(&f, at + 1, end, name, &v);
	if (k < 0)
		v = strip(def ? def : "", def ? strlen(def) : 0);
	else if (v.n >= 2 && (*v.p == '"' || *v.p == '\'') && v.p[v.n - 1] == *v.p)
		v.p++, v.n -= 2;
	r = v.n < (size_t)size ? v.n : (unsigned)size - 1;
	memmove(buf, v.p, r);
	buf[r] = 0;
	done(&f);
	return r;
}

unsigned GetPrivateProfileSectionA(const char *sect, char *buf, int size, const char *file)
{
	return get_list(sect ? sect : "", 0, buf, size, file);
}

unsigned GetPrivateProfileSectionNamesA(char *buf, int size, const char *file)
{
	return get_list(NULL, 1, buf, size, file);
}

/* A NULL value deletes the key, a NULL name the whole section. */
int WritePrivateProfileStringA(const char *sect, const char *name, const char *value,
			       const char *file)
{
	ini f;
	span n, v;
	int at, end, k, changed = 1, ok = 1;
	char *line;
	if (!sect) return 0;
	load(&f, file);
	if (!name || !value) {
		at = section(&f, sect, &end);
		k = at < 0 || !name ? -1 : key(&f, at + 1, end, name, &v);
		changed = at >= 0 && (!name || k >= 0);
		if (!name && at >= 0) cut(&f, at, tail(&f, at, end));
		else if (k >= 0) cut(&f, k, k + 1);
	} else {
		at = find_or_add(&f, sect, &end);
		if ((k = key(&f, at + 1, end, name, &v)) >= 0) {
			parse(f.line[k], &n, &v);	/* keeps the file's spelling of the name */
		} else {
			add(&f, k = tail(&f, at, end), "", 0);
			n = strip(name, strlen(name));
		}
		line = malloc(n.n + strlen(value) + 2);
		sprintf(line, "%.*s=%s", (int)n.n, n.p, value);
		free(f.line[k]);
		f.line[k] = line;
	}
	if (changed) ok = save(&f, file);
	done(&f);
	return ok;
}

/* Replaces the whole section with the "key=value" entries of a double-NUL list. */
int WritePrivateProfileSectionA(const char *sect, const char *list, const char *file)
{
	ini f;
	int at, end, ok;
	const char *p;
	if (!sect) return 0;
	if (!list) return WritePrivateProfileStringA(sect, NULL, NULL, file);
	load(&f, file);
	at = find_or_add(&f, sect, &end);
	cut(&f, at + 1, tail(&f, at, end));
	for (end = at + 1, p = list; *p; p += strlen(p) + 1)
		add(&f, end++, p, strlen(p));
	ok = save(&f, file);
	done(&f);
	return ok;
}
