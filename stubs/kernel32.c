/* Stand-in for kernel32.dll off Windows: GetPrivateProfileString and WritePrivateProfileString as clINI
   uses them, on an INI file of [section] and key=value lines, names compared without case. The
   program's .exe.config maps kernel32.dll to this library with a dllmap that Windows ignores. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define LINE 4096

static char *trim(char *s)
{
	char *e;

	while (isspace((unsigned char)*s))
		s++;
	e = s + strlen(s);
	while (e > s && isspace((unsigned char)e[-1]))
		*--e = 0;
	return s;
}

/* Reads the n characters of one line. A [section] line sets *in to whether it names the section and
   returns 1. Otherwise it returns 0, and *value points at the value when the line is key=value in the
   section. */
static int parse(const char *line, size_t n, const char *section, const char *key, int *in, char **value, char *buf)
{
	char *s, *eq;

	if (n > LINE - 1)
		n = LINE - 1;
	memcpy(buf, line, n);
	buf[n] = 0;
	s = trim(buf);
	*value = NULL;
	if (*s == '[' && s[strlen(s) - 1] == ']')
	{
		s[strlen(s) - 1] = 0;
		*in = strcasecmp(trim(s + 1), section) == 0;
		return 1;
	}
	eq = strchr(s, '=');
	if (*in && eq)
	{
		*eq = 0;
		if (strcasecmp(trim(s), key) == 0)
			*value = trim(eq + 1);
	}
	return 0;
}

/* A missing key gives def, or "" when def is NULL; the value is cut to size - 1 characters. */
unsigned int GetPrivateProfileString(const char *section, const char *key, const char *def, char *buffer, unsigned int size, const char *path)
{
	char line[LINE], buf[LINE], *value = NULL;
	const char *found = NULL;
	int in = 0;
	FILE *f = fopen(path, "r");

	while (f && !found && fgets(line, LINE, f))
	{
		parse(line, strlen(line), section, key, &in, &value, buf);
		found = value;
	}
	if (f)
		fclose(f);
	if (size == 0)
		return 0;
	if (!found)
		found = def ? def : "";
	strncpy(buffer, found, size - 1);
	buffer[size - 1] = 0;
	return (unsigned int)strlen(buffer);
}

/* Replaces the key or adds it at the end of its section, creating the file and the section. */
int WritePrivateProfileString(const char *section, const char *key, const char *str, const char *path)
{
	char buf[LINE], *text, *line, *next, *value;
	long len = 0;
	int in = 0, was_in, header, done = 0;
	FILE *f = fopen(path, "rb");

	if (f)
	{
		fseek(f, 0, SEEK_END);
		len = ftell(f);
		rewind(f);
	}
	text = malloc(len + 1);
	if (f)
	{
		len = (long)fread(text, 1, len, f);
		fclose(f);
	}
	text[len] = 0;
	f = fopen(path, "w");
	if (!f)
	{
		free(text);
		return 0;
	}
	for (line = text; *line; line = next)
	{
		next = strchr(line, '\n');
		next = next ? next + 1 : line + strlen(line);
		was_in = in;
		header = parse(line, next - line, section, key, &in, &value, buf);
		/* The key line replaces the key's old line, or goes before the header that ends its section. */
		if (!done && (header ? was_in : value != NULL))
		{
			fprintf(f, "%s=%s\n", key, str);
			done = 1;
			if (!header)
				continue;
		}
		fwrite(line, 1, next - line, f);
	}
	if (!done)
	{
		if (len > 0 && text[len - 1] != '\n')
			fputc('\n', f);
		if (!in)
			fprintf(f, "[%s]\n", section);
		fprintf(f, "%s=%s\n", key, str);
	}
	free(text);
	return fclose(f) == 0;
}
