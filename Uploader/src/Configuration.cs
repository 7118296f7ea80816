/*
 * Resolves service host names and URLs: a non-empty appSettings entry, or for the Norbenor host a
 * value set at runtime, wins; otherwise a resource string is returned. EditMediaUrl is built from
 * EncodingUrl and EditMediaSuffix, so overriding either one changes it.
 */
using System.Configuration;
using Uploader.Properties;

namespace Uploader
{
    // Provides global access to commonly accessed settings.
    public static class Configuration
    {
        /// <summary>
        /// Runtime override; setting it to null or empty brings the resource default back.
        /// </summary>
        private static string _norbenorHostName;

        public static string NorbenorHostName
        {
            get
            {
                if (!string.IsNullOrEmpty(_norbenorHostName))
                    return _norbenorHostName;
                return Resources.NorbenorHostName;
            }
            set { _norbenorHostName = value; }
        }

        public static string S3HostName
        {
            get
            {
                // An empty appSettings entry counts as missing, so it still falls back to the
                // resource value.
                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["S3HostName"]))
                    return ConfigurationManager.AppSettings["S3HostName"];

                return Resources.S3HostName;
            }
        }

        public static string EncodingUrl
        {
            get
            {
                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["EncodingUrl"]))
                    return ConfigurationManager.AppSettings["EncodingUrl"];

                return Resources.EncodingUrl;
            }
        }

        public static string EditMediaUrl
        {
            get
            {
                return EncodingUrl.Replace("http://", "https://") + EditMediaSuffix;
            }
        }

        public static string EditMediaSuffix
        {
            get
            {
                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["EditMediaSuffix"]))
                    return ConfigurationManager.AppSettings["EditMediaSuffix"];
                return Resources.EditMediaSuffix;
            }
        }

        /// <summary>
        /// Read only from resources, like SignUpUrl, WebInterfaceUrl and SendErrorUrl; appSettings
        /// cannot override it.
        /// </summary>
        public static string ChangePlanUrl
        {
            get { return Resources.ChangePlanUrl; }
        }

        public static string SignUpUrl
        {
            get { return Resources.SignUpUrl; }
        }

        public static string UpdateUrl
        {
            get
            {
                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["UpdateUrl"]))
                    return ConfigurationManager.AppSettings["UpdateUrl"];

                return Resources.UpdateUrl;
            }
        }

        public static string WebInterfaceUrl
        {
            get { return Resources.WebInterfaceUrl; }
        }

        public static string SendErrorUrl
        {
            get { return Resources.SendErrorUrl; }
        }
    }
}
