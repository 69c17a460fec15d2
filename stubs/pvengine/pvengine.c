/*
 * Stand-in for POV-Ray's engine DLL (pvengine), built by gcc as pvenginex64.dll.
 * RenderFile runs Debian's povray on the scene file, then hands the image to the caller's callback:
 * the parse once (null rows; total as screenWidth, done as y), then every row with its red, green,
 * blue and alpha arrays.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <fcntl.h>
#include <sys/wait.h>

typedef void (*VDrawCallBack)(double screenWidth, double y, int firstColumn, int lastColumn,
                              unsigned char *reds, unsigned char *greens, unsigned char *blues, unsigned char *alphas);

/* Runs povray in the scene's folder, which its file I/O security lets it read. Returns povray's exit status. */
static int RunPovray(char **argv, const char *file)
{
    char folder[4096];
    const char *slash = strrchr(file, '/');
    int status = -1;
    pid_t child;

    snprintf(folder, sizeof folder, "%.*s", slash ? (int)(slash - file) + 1 : 1, slash ? file : ".");
    child = fork();
    if (child == 0)
    {
        int devnull = open("/dev/null", O_WRONLY);
        dup2(devnull, 1);
        dup2(devnull, 2);
        if (chdir(folder) != 0)
            _exit(127);
        execvp(argv[0], argv);
        _exit(127);
    }
    if (child < 0 || waitpid(child, &status, 0) < 0)
        return -1;
    return WIFEXITED(status) ? WEXITSTATUS(status) : -1;
}

/* Reads the next number of a PPM header, passing over white space and # comments; -1 when there is none. */
static int ReadHeaderNumber(FILE *f)
{
    int c, value = -1;

    while ((c = fgetc(f)) == '#' || c == ' ' || c == '\t' || c == '\r' || c == '\n')
        if (c == '#')
            while ((c = fgetc(f)) != '\n' && c != EOF)
                ;
    for (; c >= '0' && c <= '9'; c = fgetc(f))
        value = (value < 0 ? 0 : value * 10) + (c - '0');
    return value;
}

/* Reads a binary PPM (P6, 8 bits) of the given size; returns its pixels or NULL. */
static unsigned char *ReadPpm(const char *path, int width, int height)
{
    FILE *f = fopen(path, "rb");
    unsigned char *pixels = NULL;

    if (f == NULL)
        return NULL;
    if (fgetc(f) == 'P' && fgetc(f) == '6' && ReadHeaderNumber(f) == width && ReadHeaderNumber(f) == height && ReadHeaderNumber(f) == 255)
    {
        pixels = malloc((size_t)width * height * 3);
        if (pixels != NULL && fread(pixels, 3, (size_t)width * height, f) != (size_t)width * height)
        {
            free(pixels);
            pixels = NULL;
        }
    }
    fclose(f);
    return pixels;
}

int RenderFile(int antialias, int depth, double threshold, int transparentBackground, int width, int height,
               const char *file, VDrawCallBack callback)
{
    char folder[] = "/tmp/pvengineXXXXXX";
    char input[4200], output[64], w[32], h[32], aa[64], rec[32];
    char *argv[12];
    int argc = 0, x, y;
    unsigned char *pixels, *rows;

    if (file == NULL || width <= 0 || height <= 0 || mkdtemp(folder) == NULL)
        return 0;
    snprintf(input, sizeof input, "+I\"%s\"", file);
    snprintf(output, sizeof output, "+O%s/image.ppm", folder);
    snprintf(w, sizeof w, "+W%d", width);
    snprintf(h, sizeof h, "+H%d", height);
    argv[argc++] = "povray";
    argv[argc++] = input;
    argv[argc++] = output;
    argv[argc++] = "+FP";
    argv[argc++] = w;
    argv[argc++] = h;
    argv[argc++] = "-D";
    argv[argc++] = transparentBackground ? "+UA" : "-UA";
    if (antialias)
    {
        snprintf(aa, sizeof aa, "+A%g", threshold);
        snprintf(rec, sizeof rec, "+R%d", depth);
        argv[argc++] = aa;
        argv[argc++] = rec;
    }
    else
        argv[argc++] = "-A";
    argv[argc] = NULL;

    pixels = RunPovray(argv, file) == 0 ? ReadPpm(output + 2, width, height) : NULL;
    unlink(output + 2);
    rmdir(folder);
    if (pixels == NULL)
        return 0;

    callback((double)height, (double)height, 0, width, NULL, NULL, NULL, NULL);
    rows = malloc((size_t)width * 4);
    for (y = 0; rows != NULL && y < height; y++)
    {
        for (x = 0; x < width; x++)
        {
            rows[x] = pixels[((size_t)y * width + x) * 3];
            rows[width + x] = pixels[((size_t)y * width + x) * 3 + 1];
            rows[2 * width + x] = pixels[((size_t)y * width + x) * 3 + 2];
            rows[3 * width + x] = 255;
        }
        callback((double)width, (double)y, 0, width, rows, rows + width, rows + 2 * width, rows + 3 * width);
    }
    free(rows);
    free(pixels);
    return 1;
}
