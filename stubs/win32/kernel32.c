/* Linux stand-in for the kernel32.dll calls of ObvaRia.Sandboxcs (002_ObvaRiaSandboxcs/src/Native).
   Not Windows: it does the same work with Linux means. Pipe handles are file descriptors; process,
   thread and job handles point at records of this file (a process and its thread share one). A job
   holds its process's limits until ResumeThread hands them to the waiting child, which applies them
   before exec. The last error travels in errno, where .NET reads it for SetLastError. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <sched.h>
#include <signal.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/prctl.h>
#include <sys/resource.h>
#include <sys/stat.h>
#include <sys/syscall.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>
#include <linux/filter.h>
#include <linux/seccomp.h>

#ifndef __NR_fork
#define __NR_fork -1
#endif
#ifndef __NR_vfork
#define __NR_vfork -1
#endif

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;
typedef void *HANDLE;
extern char **environ;

typedef struct { DWORD nLength; void *lpSecurityDescriptor; BOOL bInheritHandle; } SECURITY_ATTRIBUTES;
typedef struct { int security_capabilities; } ATTRIBUTE_LIST;
typedef struct {
    DWORD cb; WCHAR *lpReserved, *lpDesktop, *lpTitle;
    DWORD dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
    uint16_t wShowWindow, cbReserved2; void *lpReserved2; HANDLE hStdInput, hStdOutput, hStdError;
    ATTRIBUTE_LIST *lpAttributeList;
} STARTUPINFOEXW;
typedef struct { HANDLE hProcess, hThread; DWORD dwProcessId, dwThreadId; } PROCESS_INFORMATION;
typedef struct { uint64_t ReadOps, WriteOps, OtherOps, ReadBytes, WriteBytes, OtherBytes; } IO_COUNTERS;
typedef struct {
    int64_t PerProcessUserTimeLimit, PerJobUserTimeLimit; DWORD LimitFlags;
    size_t MinimumWorkingSetSize, MaximumWorkingSetSize; DWORD ActiveProcessLimit;
    uintptr_t Affinity; DWORD PriorityClass, SchedulingClass;
    IO_COUNTERS Io; size_t ProcessMemoryLimit, JobMemoryLimit, PeakProcessMemoryUsed, PeakJobMemoryUsed;
} EXTENDED_LIMIT_INFORMATION;
typedef struct {
    int64_t TotalUserTime, TotalKernelTime, ThisPeriodTotalUserTime, ThisPeriodTotalKernelTime;
    DWORD TotalPageFaultCount, TotalProcesses, ActiveProcesses, TotalTerminatedProcesses;
    IO_COUNTERS Io;
} ACCOUNTING_INFORMATION;

enum { MAGIC = 0x4a4f4221, PROCESS = 1, JOB = 2 };
enum { LIMIT_ACTIVE_PROCESS = 0x8, LIMIT_AFFINITY = 0x10, LIMIT_PROCESS_MEMORY = 0x100, LIMIT_KILL_ON_JOB_CLOSE = 0x2000 };

/* Records stay allocated when closed: the thread handle or the job may still point at one. */
typedef struct record {
    DWORD magic, kind;
    pid_t pid; int gate, reaped, status, killed; DWORD kill_code;   /* a process */
    struct rusage usage; ACCOUNTING_INFORMATION accounting; size_t peak;
    struct record *job, *process;                                  /* its job; a job's process */
    EXTENDED_LIMIT_INFORMATION limit;                                /* a job's limits */
} record;

static record *new_record(DWORD kind) {
    record *r = calloc(1, sizeof *r);
    r->magic = MAGIC; r->kind = kind; r->gate = -1;
    return r;
}

static record *as_record(HANDLE h, DWORD kind) {
    record *r = h;
    return (uintptr_t)h > 0xffff && r->magic == MAGIC && r->kind == kind ? r : NULL;
}

static int fd_of(HANDLE h) { return (int)(intptr_t)h; }

static size_t wide_length(const WCHAR *s) { size_t n = 0; while (s[n]) n++; return n; }

/* UTF-16 to UTF-8, surrogate pairs joined. */
static char *utf8(const WCHAR *s) {
    size_t n = wide_length(s);
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 63); *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
    }
    *p = 0;
    return out;
}

/* Splits a command line the Windows way: blanks separate, double quotes group, and backslashes
   escape a quote (2n backslashes before a quote give n, 2n+1 give n and a literal quote). */
static char **split_command_line(const char *p) {
    size_t n = strlen(p), count = 0;
    char **argv = calloc(n / 2 + 2, sizeof *argv);
    for (;;) {
        while (*p == ' ' || *p == '\t') p++;
        if (!*p) return argv;
        char *out = argv[count++] = malloc(n + 1);
        int quoted = 0;
        while (*p && (quoted || (*p != ' ' && *p != '\t'))) {
            size_t slashes = 0;
            while (*p == '\\') { slashes++; p++; }
            if (*p == '"') {
                for (; slashes >= 2; slashes -= 2) *out++ = '\\';
                if (slashes) *out++ = *p; else quoted = !quoted;
                p++;
            } else {
                for (; slashes; slashes--) *out++ = '\\';
            }
            if (*p && *p != '"' && *p != '\\' && (quoted || (*p != ' ' && *p != '\t'))) *out++ = *p++;
        }
        *out = 0;
    }
}

/* The program's path: as given when it names a folder, else the first match on the sandbox's PATH. */
static char *find_program(const char *name) {
    struct stat st;
    if (strchr(name, '/')) return stat(name, &st) == 0 && S_ISREG(st.st_mode) ? realpath(name, NULL) : NULL;
    const char *path = getenv("PATH");
    for (const char *dir = path ? path : "/usr/bin:/bin";; dir += strcspn(dir, ":") + 1) {
        size_t length = strcspn(dir, ":");
        char *file = malloc(length + strlen(name) + 3);
        sprintf(file, "%.*s/%s", (int)(length ? length : 1), length ? dir : ".", name);
        if (stat(file, &st) == 0 && S_ISREG(st.st_mode) && access(file, X_OK) == 0) return file;
        free(file);
        if (!dir[length]) return NULL;
    }
}

DWORD ResumeThread(HANDLE thread);

/* What ResumeThread hands the waiting child: its job's limits. */
typedef struct { DWORD flags, active_processes; uintptr_t affinity; size_t memory; } child_limits;

/* An active process limit of 1: fork, vfork and clone without CLONE_THREAD fail; clone3 answers
   ENOSYS so that libc falls back to clone. Threads stay allowed. */
static int block_new_processes(void) {
    struct sock_filter filter[] = {
        BPF_STMT(BPF_LD | BPF_W | BPF_ABS, offsetof(struct seccomp_data, nr)),
        BPF_JUMP(BPF_JMP | BPF_JEQ | BPF_K, __NR_clone3, 4, 0),
        BPF_JUMP(BPF_JMP | BPF_JEQ | BPF_K, __NR_clone, 4, 0),
        BPF_JUMP(BPF_JMP | BPF_JEQ | BPF_K, (DWORD)__NR_fork, 6, 0),
        BPF_JUMP(BPF_JMP | BPF_JEQ | BPF_K, (DWORD)__NR_vfork, 5, 0),
        BPF_STMT(BPF_RET | BPF_K, SECCOMP_RET_ALLOW),
        BPF_STMT(BPF_RET | BPF_K, SECCOMP_RET_ERRNO | ENOSYS),
        BPF_STMT(BPF_LD | BPF_W | BPF_ABS, offsetof(struct seccomp_data, args[0])),
        BPF_JUMP(BPF_JMP | BPF_JSET | BPF_K, CLONE_THREAD, 0, 1),
        BPF_STMT(BPF_RET | BPF_K, SECCOMP_RET_ALLOW),
        BPF_STMT(BPF_RET | BPF_K, SECCOMP_RET_ERRNO | EAGAIN),
    };
    struct sock_fprog program = { sizeof filter / sizeof *filter, filter };
    return prctl(PR_SET_NO_NEW_PRIVS, 1, 0, 0, 0) || prctl(PR_SET_SECCOMP, SECCOMP_MODE_FILTER, &program);
}

/* In the forked child: only calls that are safe between fork and exec. */
static void start_child(char *file, char **argv, char **envp, const char *dir, STARTUPINFOEXW *si,
                        int gate, int suspended, int isolate) {
    setpgid(0, 0);
    if (si->dwFlags & 0x100) {   /* STARTF_USESTDHANDLES: moved above 2 first, so none overwrites another */
        int fds[3] = { fd_of(si->hStdInput), fd_of(si->hStdOutput), fd_of(si->hStdError) };
        for (int i = 0; i < 3; i++) fds[i] = fcntl(fds[i], F_DUPFD_CLOEXEC, 3);
        for (int i = 0; i < 3; i++) if (fds[i] >= 0) dup2(fds[i], i);
    }
    if (chdir(dir)) _exit(127);
    child_limits limits = { 0 };
    if (suspended && read(gate, &limits, sizeof limits) != sizeof limits) _exit(127);
    if (limits.flags & LIMIT_PROCESS_MEMORY) {
        struct rlimit rl = { limits.memory, limits.memory };
        setrlimit(RLIMIT_AS, &rl);
    }
    if (limits.flags & LIMIT_AFFINITY) {
        cpu_set_t set;
        CPU_ZERO(&set);
        for (int i = 0; i < 64 && i < CPU_SETSIZE; i++) if (limits.affinity >> i & 1) CPU_SET(i, &set);
        sched_setaffinity(0, sizeof set, &set);
    }
    if (isolate && unshare(CLONE_NEWNET)) _exit(127);
    if ((limits.flags & LIMIT_ACTIVE_PROCESS) && limits.active_processes <= 1 && block_new_processes()) _exit(127);
    sigset_t none;
    sigemptyset(&none);
    sigprocmask(SIG_SETMASK, &none, NULL);
    signal(SIGPIPE, SIG_DFL);
    execve(file, argv, envp);
    _exit(127);
}

BOOL CreateProcessW(const WCHAR *application, WCHAR *command_line, void *process_attributes, void *thread_attributes,
                    BOOL inherit_handles, DWORD flags, const WCHAR *environment, const WCHAR *directory,
                    STARTUPINFOEXW *si, PROCESS_INFORMATION *pi) {
    char **argv = split_command_line(utf8(command_line ? command_line : application));
    if (!argv[0]) { errno = 87; return 0; }                    /* ERROR_INVALID_PARAMETER */
    char *file = find_program(application ? utf8(application) : argv[0]);
    if (!file) { errno = 2; return 0; }                        /* ERROR_FILE_NOT_FOUND */
    char cwd[4096];
    const char *dir = directory ? utf8(directory) : getcwd(cwd, sizeof cwd);
    struct stat st;
    if (!dir || stat(dir, &st) || !S_ISDIR(st.st_mode)) { errno = 267; return 0; }   /* ERROR_DIRECTORY */
    char **envp = environ;
    if (environment) {                                         /* CREATE_UNICODE_ENVIRONMENT */
        size_t count = 0;
        for (const WCHAR *e = environment; *e; e += wide_length(e) + 1) count++;
        envp = calloc(count + 1, sizeof *envp);
        count = 0;
        for (const WCHAR *e = environment; *e; e += wide_length(e) + 1) envp[count++] = utf8(e);
    }
    int isolate = (flags & 0x80000) && si->lpAttributeList && si->lpAttributeList->security_capabilities;
    int gate[2];
    if (pipe2(gate, O_CLOEXEC)) return 0;
    pid_t pid = fork();
    if (pid == 0) start_child(file, argv, envp, dir, si, gate[0], flags & 0x4, isolate);
    close(gate[0]);
    if (pid < 0) { close(gate[1]); errno = 8; return 0; }      /* ERROR_NOT_ENOUGH_MEMORY */
    setpgid(pid, pid);
    record *r = new_record(PROCESS);
    r->pid = pid;
    r->gate = gate[1];
    pi->hProcess = pi->hThread = r;
    pi->dwProcessId = pi->dwThreadId = pid;
    if (!(flags & 0x4)) ResumeThread(r);                       /* CREATE_SUSPENDED */
    return 1;
}

DWORD ResumeThread(HANDLE thread) {
    record *r = as_record(thread, PROCESS);
    if (!r) { errno = 6; return (DWORD)-1; }                   /* ERROR_INVALID_HANDLE */
    if (r->gate < 0) return 0;
    child_limits limits = { 0 };
    if (r->job) {
        EXTENDED_LIMIT_INFORMATION *l = &r->job->limit;
        limits = (child_limits){ l->LimitFlags, l->ActiveProcessLimit, l->Affinity, l->ProcessMemoryLimit };
    }
    ssize_t written = write(r->gate, &limits, sizeof limits);
    close(r->gate);
    r->gate = -1;
    return written == sizeof limits ? 1 : (DWORD)-1;
}

static int reap(record *r, int block) {
    while (!r->reaped) {
        pid_t got = wait4(r->pid, &r->status, block ? 0 : WNOHANG, &r->usage);
        if (got == r->pid) r->reaped = 1;
        else if (!(got < 0 && errno == EINTR && block)) break;
    }
    return r->reaped;
}

DWORD WaitForSingleObject(HANDLE h, DWORD milliseconds) {
    record *r = as_record(h, PROCESS);
    if (!r) { errno = 6; return 0xFFFFFFFF; }                  /* WAIT_FAILED */
    struct timespec start, now;
    clock_gettime(CLOCK_MONOTONIC, &start);
    while (!reap(r, milliseconds == 0xFFFFFFFF)) {
        clock_gettime(CLOCK_MONOTONIC, &now);
        if ((now.tv_sec - start.tv_sec) * 1000 + (now.tv_nsec - start.tv_nsec) / 1000000 >= milliseconds) return 0x102;
        usleep(1000);
    }
    return 0;
}

BOOL GetExitCodeProcess(HANDLE h, DWORD *code) {
    record *r = as_record(h, PROCESS);
    if (!r) { errno = 6; return 0; }
    if (!reap(r, 0)) *code = 259;                              /* STILL_ACTIVE */
    else if (r->killed) *code = r->kill_code;
    else if (WIFEXITED(r->status)) *code = WEXITSTATUS(r->status);
    else *code = 128 + WTERMSIG(r->status);
    return 1;
}

HANDLE CreateJobObjectW(void *attributes, const WCHAR *name) { return new_record(JOB); }

BOOL SetInformationJobObject(HANDLE h, int info_class, void *info, DWORD length) {
    record *job = as_record(h, JOB);
    if (!job) { errno = 6; return 0; }
    if (info_class != 9 || length < sizeof job->limit) { errno = 87; return 0; }
    memcpy(&job->limit, info, sizeof job->limit);
    return 1;
}

BOOL AssignProcessToJobObject(HANDLE h, HANDLE process) {
    record *job = as_record(h, JOB), *p = as_record(process, PROCESS);
    if (!job || !p) { errno = 6; return 0; }
    job->process = p;
    p->job = job;
    return 1;
}

BOOL TerminateJobObject(HANDLE h, DWORD code) {
    record *job = as_record(h, JOB), *p;
    if (!job) { errno = 6; return 0; }
    if (!(p = job->process)) return 1;
    if (!reap(p, 0) && !p->killed) { p->killed = 1; p->kill_code = code; }
    kill(-p->pid, SIGKILL);
    if (!p->reaped) kill(p->pid, SIGKILL);
    return 1;
}

static int read_proc(pid_t pid, const char *name, char *buffer, size_t size) {
    char path[64];
    snprintf(path, sizeof path, "/proc/%d/%s", (int)pid, name);
    int fd = open(path, O_RDONLY | O_CLOEXEC);
    if (fd < 0) return 0;
    ssize_t n = read(fd, buffer, size - 1);
    close(fd);
    buffer[n > 0 ? n : 0] = 0;
    return n > 0;
}

static uint64_t proc_field(const char *text, const char *key) {
    const char *at = strstr(text, key);
    return at ? strtoull(at + strlen(key), NULL, 10) : 0;
}

static int64_t to_100ns(struct timeval tv) { return tv.tv_sec * 10000000LL + tv.tv_usec * 10LL; }

/* Times, I/O and peak memory from /proc while the process runs, from wait4's rusage once it ended. */
static void sample(record *p) {
    ACCOUNTING_INFORMATION *a = &p->accounting;
    char text[4096];
    if (reap(p, 0)) {
        a->TotalUserTime = to_100ns(p->usage.ru_utime);
        a->TotalKernelTime = to_100ns(p->usage.ru_stime);
        if ((size_t)p->usage.ru_maxrss * 1024 > p->peak) p->peak = (size_t)p->usage.ru_maxrss * 1024;
        return;
    }
    char *fields;
    unsigned long user, kernel;
    long ticks = sysconf(_SC_CLK_TCK);
    if (read_proc(p->pid, "stat", text, sizeof text) && (fields = strrchr(text, ')'))
        && sscanf(fields + 2, "%*c %*d %*d %*d %*d %*d %*u %*u %*u %*u %*u %lu %lu", &user, &kernel) == 2) {
        a->TotalUserTime = user * 10000000LL / ticks;
        a->TotalKernelTime = kernel * 10000000LL / ticks;
    }
    if (read_proc(p->pid, "status", text, sizeof text) && proc_field(text, "VmHWM:") * 1024 > p->peak)
        p->peak = proc_field(text, "VmHWM:") * 1024;
    if (read_proc(p->pid, "io", text, sizeof text)) {
        a->Io.ReadOps = proc_field(text, "syscr:");
        a->Io.WriteOps = proc_field(text, "syscw:");
        a->Io.ReadBytes = proc_field(text, "rchar:");
        a->Io.WriteBytes = proc_field(text, "wchar:");
    }
}

BOOL QueryInformationJobObject(HANDLE h, int info_class, void *info, DWORD length, DWORD *return_length) {
    record *job = as_record(h, JOB), *p;
    if (!job) { errno = 6; return 0; }
    ACCOUNTING_INFORMATION accounting = { 0 };
    EXTENDED_LIMIT_INFORMATION extended = job->limit;
    if ((p = job->process)) {
        sample(p);
        accounting = p->accounting;
        accounting.TotalProcesses = 1;
        accounting.ActiveProcesses = !p->reaped;
        accounting.TotalTerminatedProcesses = p->killed;
        extended.Io = accounting.Io;
        extended.PeakProcessMemoryUsed = extended.PeakJobMemoryUsed = p->peak;
    }
    size_t size = info_class == 8 ? sizeof accounting : info_class == 9 ? sizeof extended : 0;
    if (!size) { errno = 87; return 0; }
    if (length < size) { errno = 24; return 0; }               /* ERROR_BAD_LENGTH */
    memcpy(info, info_class == 9 ? (void *)&extended : (void *)&accounting, size);
    if (return_length) *return_length = size;
    return 1;
}

BOOL CreatePipe(HANDLE *read_end, HANDLE *write_end, SECURITY_ATTRIBUTES *attributes, DWORD size) {
    int fds[2];
    if (pipe2(fds, attributes && attributes->bInheritHandle ? 0 : O_CLOEXEC)) return 0;
    *read_end = (HANDLE)(intptr_t)fds[0];
    *write_end = (HANDLE)(intptr_t)fds[1];
    return 1;
}

BOOL SetHandleInformation(HANDLE h, DWORD mask, DWORD flags) {
    if (!(mask & 1)) return 1;                                 /* HANDLE_FLAG_INHERIT */
    return fcntl(fd_of(h), F_SETFD, flags & 1 ? 0 : FD_CLOEXEC) == 0;
}

BOOL CloseHandle(HANDLE h) {
    record *job = as_record(h, JOB), *p = as_record(h, PROCESS);
    if (job) {
        if (job->limit.LimitFlags & LIMIT_KILL_ON_JOB_CLOSE) TerminateJobObject(job, 1);
        job->magic = 0;
        if (job->process) job->process->job = NULL;
        return 1;
    }
    if (p) {
        if (p->gate >= 0) { close(p->gate); p->gate = -1; }
        return 1;
    }
    if (close(fd_of(h)) == 0) return 1;
    errno = 6;
    return 0;
}

BOOL InitializeProcThreadAttributeList(ATTRIBUTE_LIST *list, DWORD count, DWORD flags, size_t *size) {
    if (!list || *size < sizeof *list) { *size = sizeof *list; errno = 122; return 0; }   /* ERROR_INSUFFICIENT_BUFFER */
    list->security_capabilities = 0;
    return 1;
}

BOOL UpdateProcThreadAttribute(ATTRIBUTE_LIST *list, DWORD flags, uintptr_t attribute, void *value, size_t size,
                               void *previous, size_t *return_size) {
    if (attribute == 0x20009) list->security_capabilities = 1; /* PROC_THREAD_ATTRIBUTE_SECURITY_CAPABILITIES */
    return 1;
}

void DeleteProcThreadAttributeList(ATTRIBUTE_LIST *list) {}

void *LocalFree(void *memory) { free(memory); return NULL; }
