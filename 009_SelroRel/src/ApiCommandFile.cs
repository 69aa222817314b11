/*
 * Numbers file commands: uploads start at 1, downloads and log fetches at 10.
 */
namespace SelroRel
{
    public enum ApiCommandFile
    {
        Upload = 1,
        UploadDB,
        Download = 10,
        GetDB,
        GetMonitorLog,
        GetReportsLog,
        GetModels1Log,
        GetModels2Log

    }
}
