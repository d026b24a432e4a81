/*
 * Names shared by the installer and the service: the service name, the event log name and the
 * event source.
 */
namespace File_Transfer_Application_WS
{
    internal static class Constants
    {
        public static string ServiceName = "File Transfer Application Service";
        public static string EventLogName = "File Transfer Application";
        public static string EventSourceName = "FTA";
    }
}
