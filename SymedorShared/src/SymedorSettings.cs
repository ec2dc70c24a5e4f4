/*
 * Process-wide mutable static fields for account, token, host and version values. Any code may
 * read or overwrite them, and the expirations stay null until assigned.
 */
using System;

namespace Symedor.Shared
{
    public static class SymedorSettings
    {
        public static string AccessToken;
        public static string Email;
        public static string ExportHost;
        public static string AccExportHost;
        public static DateTime? AccessTokenExpiration;
        public static string RefreshToken;
        public static DateTime? RefreshTokenExpiration;
        public static string UserId;
        public static string UserName;
        public static string Version = "!=(6||8)";
    }
}
