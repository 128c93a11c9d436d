/*
 * Stand-in for WinSparkle.dll, for machines other than Windows, where the real library does not
 * exist. It holds only the win_sparkle_* functions that Updater declares, written from those
 * declarations: it accepts a non-empty key and answers every check, with or without UI, through
 * the did-not-find-update callback, the only one it keeps. It fetches no feed and
 * installs nothing. On Windows the real WinSparkle.dll goes beside the exe instead.
 */
#include <stddef.h>

typedef void (*notify)(void);
typedef int (*can_shutdown)(void);
typedef int (*run_installer)(const void *path);

static notify did_not_find_update;

void win_sparkle_set_app_details(const void *company, const void *app, const void *version) { (void)company; (void)app; (void)version; }
void win_sparkle_set_app_build_version(const void *version) { (void)version; }
void win_sparkle_set_appcast_url(const char *url) { (void)url; }
int win_sparkle_set_eddsa_public_key(const char *key) { return key != NULL && key[0] != '\0'; }
void win_sparkle_set_automatic_check_for_updates(int enabled) { (void)enabled; }
void win_sparkle_set_did_not_find_update_callback(notify callback) { did_not_find_update = callback; }
void win_sparkle_set_update_cancelled_callback(notify callback) { (void)callback; }
void win_sparkle_set_can_shutdown_callback(can_shutdown callback) { (void)callback; }
void win_sparkle_set_shutdown_request_callback(notify callback) { (void)callback; }
void win_sparkle_set_error_callback(notify callback) { (void)callback; }
void win_sparkle_set_user_run_installer_callback(run_installer callback) { (void)callback; }
void win_sparkle_set_registry_path(const char *path) { (void)path; }
void win_sparkle_set_update_dismissed_callback(notify callback) { (void)callback; }
void win_sparkle_init(void) { }

/* No feed is fetched, so every check ends as one that found no update. */
static void check(void)
{
    if (did_not_find_update != NULL) did_not_find_update();
}

void win_sparkle_check_update_with_ui(void) { check(); }
void win_sparkle_check_update_without_ui(void) { check(); }

void win_sparkle_cleanup(void) { did_not_find_update = NULL; }
