// Nextcloud connection for TAP-Uploader; the real server's values go here. As shipped they point
// at the local Nextcloud stand-in from stubs/.
static const char *NEXTCLOUD_HOST = "localhost:8443";
static const char *NEXTCLOUD_USER = "plasma";
static const char *NEXTCLOUD_APP_PASSWORD = "stand-in-app-password";
static const char *NEXTCLOUD_FOLDER = "/Plasma";
