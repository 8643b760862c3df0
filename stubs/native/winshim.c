/*
 * Stand-in for the Windows logon and net-use services under Mono on Linux: advapi32 LogonUser,
 * kernel32 CloseHandle and netapi32 NetUseAdd, checked against this machine's local accounts
 * (/etc/shadow); NetUseAdd asks the stand-in DNS (stubs/bin/nslookup.exe on PATH) for the server.
 * Built by stubs/with-hosts; Mono finds it through CatChecker.ServicesLibrary.dll.config.
 */
#define _GNU_SOURCE
#include <crypt.h>
#include <errno.h>
#include <fcntl.h>
#include <pwd.h>
#include <shadow.h>
#include <spawn.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

extern char **environ;

#define ERROR_BAD_NETPATH 53
#define ERROR_LOGON_FAILURE 1326
#define NERR_InvalidComputer 2351

typedef struct {
    uint16_t *ui2_local, *ui2_remote, *ui2_password;
    uint32_t ui2_status, ui2_asg_type, ui2_refcount, ui2_usecount;
    uint16_t *ui2_username, *ui2_domainname;
} USE_INFO_2;

/* the account's uid when the password is right, else 0; reads the shadow entry as the real user
   (root), whichever user the process acts as at the moment, then acts as that user again */
static uid_t check_account(const char *user, const char *password)
{
    uid_t euid = geteuid();
    struct spwd *sp;
    struct passwd *pw = user ? getpwnam(user) : NULL;
    struct crypt_data *data;
    const char *hash;
    uid_t uid = 0;

    seteuid(getuid());
    sp = user ? getspnam(user) : NULL;
    seteuid(euid);
    if (!sp || !pw || !password)
        return 0;
    data = calloc(1, sizeof *data);
    hash = data ? crypt_r(password, sp->sp_pwdp, data) : NULL;
    if (hash && strcmp(hash, sp->sp_pwdp) == 0)
        uid = pw->pw_uid;
    free(data);
    return uid;
}

/* UTF-16 (as LPWStr arrives) to a new UTF-8 string; characters beyond the BMP are not joined */
static char *utf8(const uint16_t *s)
{
    size_t n = 0, i = 0;
    char *out;

    while (s && s[n])
        n++;
    out = malloc(3 * n + 1);
    for (n = 0; out && s && s[n]; n++) {
        if (s[n] < 0x80) {
            out[i++] = (char)s[n];
        } else if (s[n] < 0x800) {
            out[i++] = (char)(0xC0 | s[n] >> 6);
            out[i++] = (char)(0x80 | (s[n] & 0x3F));
        } else {
            out[i++] = (char)(0xE0 | s[n] >> 12);
            out[i++] = (char)(0x80 | (s[n] >> 6 & 0x3F));
            out[i++] = (char)(0x80 | (s[n] & 0x3F));
        }
    }
    if (out)
        out[i] = 0;
    return out;
}

/* whether the stand-in DNS knows the host: the zone first, then this machine's resolver */
static int resolves(char *host)
{
    char *argv[] = { "nslookup.exe", host, NULL };
    posix_spawn_file_actions_t actions;
    pid_t pid;
    int status = -1;

    posix_spawn_file_actions_init(&actions);
    posix_spawn_file_actions_addopen(&actions, 1, "/dev/null", O_WRONLY, 0);
    if (posix_spawnp(&pid, argv[0], &actions, NULL, argv, environ) == 0)
        waitpid(pid, &status, 0);
    posix_spawn_file_actions_destroy(&actions);
    return status == 0;
}

int LogonUser(const char *user, const char *domain, const char *password, int type, int provider, intptr_t *token)
{
    uid_t uid = check_account(user, password);

    if (!uid) {
        errno = ERROR_LOGON_FAILURE;
        return 0;
    }
    *token = uid;
    return 1;
}

int CloseHandle(intptr_t handle)
{
    return 1;
}

/* server (LPWStr) names the computer to run the call on; this stand-in runs it on this one only (NULL) */
uint32_t NetUseAdd(const uint16_t *server, uint32_t level, USE_INFO_2 *info, uint32_t *parm_error)
{
    char *remote = utf8(info->ui2_remote), *user = utf8(info->ui2_username), *password = utf8(info->ui2_password);
    char *host = remote + strspn(remote, "\\");
    uint32_t ret = ERROR_BAD_NETPATH;

    host[strcspn(host, "\\")] = 0;
    if (server && *server) {
        ret = NERR_InvalidComputer;
    } else if (*host && resolves(host)) {
        ret = check_account(user, password) ? 0 : ERROR_LOGON_FAILURE;
    }
    free(remote);
    free(user);
    free(password);
    return ret;
}
