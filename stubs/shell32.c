/* Windows shell32.dll 的替身（Mono/Linux 下使用）：只实现 Program.cs 调用的 CommandLineToArgvW，
 * 按 Windows 的规则拆分命令行。返回 malloc 分配的一整块（先是指针数组，后是各字符串），
 * 调用方用 Marshal.FreeHGlobal（即 free）释放。
 * 构建：gcc -shared -fPIC -o stubs/libshell32.so stubs/shell32.c */
#include <stdint.h>
#include <stdlib.h>

static int IsBlank(uint16_t c)
{
    return c == ' ' || c == '\t';
}

uint16_t **CommandLineToArgvW(const uint16_t *cmdLine, int *numArgs)
{
    size_t len = 0;
    while (cmdLine[len])
        len++;

    // 参数不超过 len + 1 个（另加结尾的 NULL），字符连同各自的结尾 0 不超过 2 * len + 1 个
    uint16_t **argv = malloc((len + 2) * sizeof(uint16_t *) + (2 * len + 2) * sizeof(uint16_t));
    if (argv == NULL)
        return NULL;
    uint16_t *out = (uint16_t *)(argv + len + 2);
    const uint16_t *p = cmdLine;
    int argc = 0;

    // 程序名：引号括起的一段，或到第一个空格/制表符为止，反斜杠不作特殊处理
    argv[argc++] = out;
    if (*p == '"')
    {
        for (p++; *p && *p != '"'; p++)
            *out++ = *p;
        if (*p)
            p++;
    }
    else
    {
        for (; *p && !IsBlank(*p); p++)
            *out++ = *p;
    }
    *out++ = 0;

    // 其余参数：空格/制表符分隔，双引号分组，引号前的反斜杠按 2n / 2n+1 规则处理
    for (;;)
    {
        while (IsBlank(*p))
            p++;
        if (!*p)
            break;

        argv[argc++] = out;
        int quoted = 0;
        while (*p && (quoted || !IsBlank(*p)))
        {
            size_t slashes = 0;
            while (p[slashes] == '\\')
                slashes++;

            if (p[slashes] == '"')
            {
                for (size_t i = 0; i < slashes / 2; i++)
                    *out++ = '\\';
                if (slashes % 2)
                    *out++ = '"';
                else
                    quoted = !quoted;
                p += slashes + 1;
            }
            else
            {
                *out++ = *p++;
            }
        }
        *out++ = 0;
    }

    argv[argc] = NULL;
    *numArgs = argc;
    return argv;
}
