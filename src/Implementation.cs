using System;
using System.Globalization;
using System.Reflection;

using RenbeBex.util;

namespace RenbeBex
{
    /// <summary>
    /// Implementation class that gathers and returns version,
    /// build and owner information from the assembly
    /// </summary>
    public sealed class Implementation
    {
        
        /// <summary>
        /// Private static field. Holds the organization's UID root
        /// </summary>
        private static string CIMD_UID = "1.2.826.0.1.3680043.2.403.1.40";

        /// <summary>
        /// Private member that gets the assembly's version information
        /// </summary>
        private static Version assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;

        /// <summary>
        /// Private member that gets the assembly's name
        /// </summary>
        private static string assemblyName = Assembly.GetExecutingAssembly().GetName().Name;

        /// <summary>
        /// Private bypassAlma variable
        /// </summary>
        private static string bypassAlma = null;

        /// <summary>
        /// Private static variable that holds the ClassUID value
        /// </summary>
        private static string classUid;

        /// <summary>
        /// Private static variable that holds the versionName value
        /// </summary>
        private static string versionName;


        /// <summary>
        /// Default constructor for the Implementation class
        /// It is private to make this class non-instantiable
        /// </summary>
        private Implementation()
        {
            // No instance is ever created, and all members are static.
        }

        /// <summary>
        /// Static ClassUID property.
        /// </summary>
        public static string ClassUID
        {
            get { return classUid; }
        }

        /// <summary>
        /// Static VersionName property
        /// </summary>
        public static string VersionName
        {
            get { return versionName; }
        }

        /// <summary>
        /// Static property for the AssemblyName
        /// </summary>
        public static string AssemblyName
        {
            get { return assemblyName; }
        }

        /// <summary>
        /// Static property for AssemblyVersion
        /// </summary>
        public static Version AssemblyVersion
        {
            get { return assemblyVersion; }
        }


        /// <summary>
        /// Static Property for bypassing the ALMA Framework.
        /// </summary>
        public static string BypassAlma
        {
            get
            {
                // The setting is read once on first access and then cached, and "false" is the
                // default when it is absent.
                if (bypassAlma == null)
                    bypassAlma = (string)Settings.ConfigurationSettings("bypassAlma", "false");

                return bypassAlma;
            }
        }


        /// <summary>
        /// Static constructor for the Implementation class
        /// </summary>
        static Implementation()
        {
            // the class UID is built once from the UID root and the assembly version
            classUid = StringUtils.CheckUID(string.Format(CultureInfo.InvariantCulture,
                          "{0}.{1}.{2}.{3}.{4}", CIMD_UID, assemblyVersion.Major,
                          assemblyVersion.Minor, assemblyVersion.Build, assemblyVersion.Revision));

            versionName = string.Format(CultureInfo.InvariantCulture, "LansaNix_{0}.{1}",
                          assemblyVersion.Major, assemblyVersion.Minor);
        }
    }
}
