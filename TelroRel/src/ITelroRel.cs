/*
 * Declares the badge placement values and the interface through which shared code reaches platform
 * services such as dialing, exiting, alerts, push token setup, file opening and the app version,
 * obtained with DependencyService.Get.
 */
namespace TelroRel
{
    public enum BadgePosition
    {
        PositionTopRight,
        PositionTopLeft,
        PositionBottomRight,
        PositionBottomLeft,
        PositionCenter,
        PositionTopCenter,
        PositionBottomCenter,
        PositionLeftCenter,
        PositionRightCenter,
    }

    public interface ITelroRel
    {
        void Dial(string number);

        void Exit();

        void Alert(string titel, string text);

        string InitToken();

        string OpenFile(string filename, string application, string tmpfile);

        string GetDownloadPath(string verz, int fallbackConfig = 0);

        bool HasPermissionFilesystem();

        string GetAppVersion();   
    }
}
