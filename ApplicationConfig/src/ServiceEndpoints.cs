using System;

namespace ApplicationConfig
{
    /// <summary>
    /// The one setting behind every Microsoft Graph, sign-in and connectivity address. By default
    /// these are the real services; the environment variable TEAMSBACKUP_SERVICE_ROOT (for
    /// example http://127.0.0.1:5080) points all of them at one other server.
    /// </summary>
    public static class ServiceEndpoints
    {
        public const string RootVariable = "TEAMSBACKUP_SERVICE_ROOT";

        private static string Root => Environment.GetEnvironmentVariable(RootVariable)?.TrimEnd('/');

        public static string GraphRoot => Root ?? "https://graph.microsoft.com";
        public static string GraphV1 => GraphRoot + "/v1.0";
        public static string GraphBeta => GraphRoot + "/beta";
        public static string LoginRoot => Root ?? "https://login.microsoftonline.com";
        public static string ConnectivityCheck => (Root ?? "https://clients3.google.com") + "/generate_204";
    }
}
