using System;
using System.Linq;
using System.Xml;
using System.IO;
using System.Configuration;
using System.Diagnostics;

using RenbeBex.data;

namespace RenbeBex.util
{
    /// <summary>
    /// Reads application settings from LansaNixSettings.xml file
    /// located in the current folder.
    /// If a file named after the current process with the extension
    /// ".xml" exists, that file is used instead
    /// </summary>
    public class Settings
    {
        /* File exists or is missing */
        private static bool fileExists = true;

        /* Settings file name */
        private static string fileName = "LansaNixSettings.xml";

        /// <summary>
        /// Cached after the first successful load. Both lookup methods read through it, and it
        /// stays null when no settings file was found.
        /// </summary>
        private static XmlDocument settingsDocument = null;

        private Settings() { }

        /*
         * Reads settings from file 
         */
        private static void LoadSettings()
        {
            string s = Process.GetCurrentProcess().ProcessName;
            s = s + ".xml";

            // A file named after the process, e.g. "MyApp.xml", takes priority. Both names are
            // resolved against the current working directory.
            if (File.Exists(s)) fileName = s;
              
            if (File.Exists(fileName))
            {
                FileInfo f = new FileInfo(fileName);
                StreamReader tf = f.OpenText();

                XmlDocument document = new XmlDocument();
                // No external DTD or entity references are fetched while the XML is loaded.
                document.XmlResolver = null;
                string strResult = tf.ReadToEnd();
                tf.Close();
                document.LoadXml(strResult);
                // Kept only once it has loaded, so a malformed file fails again on the next call.
                settingsDocument = document;

                // debug
                Logator.Info(string.Format("Settings read:\n{0}", strResult));
            }
            else
            {
                fileExists = false;
            }
        }

        #region ConfigurationSettings

        /// <summary>
        /// The function imitates 'ConfigurationSettings' function from .NET library,
        /// if a setting is not found, the default value is returned
        /// </summary>
        /// <param name="key">Attribute name for retreival</param>
        /// <param name="defaultValue">Value to return if the attribute was not found in
        /// configuration file</param>
        /// <returns>A setting value</returns>
        public static object ConfigurationSettings(string key, object defaultValue)
        {
            // Loads at most once. After the file is found missing, fileExists stays false and
            // later calls return defaults without checking the disk again.
            if ((fileExists) && (settingsDocument == null))
            {
                LoadSettings();
            }
            object res;
            //Limiting the scope of settings document to
            //element of name 'key'
            if (settingsDocument != null)
            {
                // Matches the first element named key anywhere in the document. key must be a
                // valid XPath name.
                XmlNode el = settingsDocument.DocumentElement.
                                       SelectSingleNode("//" + key);

                if (el == null)
                { 
                    res = defaultValue;
                }
                else
                {
                    // Found values are always returned as strings, whatever the type of
                    // defaultValue.
                    res = el.InnerText;
                }
            }
            else
            {
                res = defaultValue;
            }

            return res;
        }

        /// <summary>
        /// Imitates ConfigurationSettings(key, other).
        /// If the configuration setting does not exist, the value returned
        /// depends on key.
        /// <list type="bullet">
        /// <item>
        /// For "tempFile" - a random file name in the system temporary folder
        /// </item>
        /// <item>
        /// For any other key - null
        /// </item>
        /// </list>
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static object ConfigurationSettings(string key)
        {
            object res = null;

            // Seeded from a new GUID, not the clock, so two calls in quick succession get
            // different names.
            Random rnd = new Random(Guid.NewGuid().GetHashCode());

            if ((fileExists) && (settingsDocument == null))
            {
                LoadSettings();
            }

            if (settingsDocument != null)
            {
                // Only "tempFile" is handled here. Any other key returns null even when the file
                // defines it.
                switch (key)
                {
                    case "tempFile":

                        XmlNode el = settingsDocument.DocumentElement.
                                                SelectSingleNode("//"+key);

                        // If <tempFile>* is not defined use default
                        // folder
                        if (el == null)
                        {
                            // GetTempPath ends with a separator, so plain concatenation gives a
                            // full path.
                            res = Path.GetTempPath() + Path.GetRandomFileName();
                        }
                        else
                        {
                            // Tries at most maxTempFiles (3000 by default)
                            // random names to find a free one
                            int nFiles = 0;
                            // A non-numeric maxTempFiles value makes Convert.ToInt32 throw a
                            // FormatException.
                            int maxFiles =
                                Convert.ToInt32(
                                    ConfigurationSettings("maxTempFiles", 3000));

                            if (!Directory.Exists(el.InnerText))
                            {
                                Directory.CreateDirectory(el.InnerText);
                            }

                            // Always tries at least once. It stops at the first name with no
                            // existing file or after maxFiles attempts.
                            do
                            {   
                                // Gives names like "<folder>\tmp123456", with the number from 0 to
                                // 2147483646.
                                res = Path.Combine(el.InnerText, 
                                    "tmp" + rnd.Next(Int32.MaxValue));

                                nFiles++;

                            } while ((File.Exists(res as string)) && (nFiles < maxFiles));

                            // In some unlikely event every attempt
                            // up to the maximum found a file
                            if (File.Exists(res as string))
                            {
                                // Derives from ConfigurationErrorsException, so handlers for
                                // configuration errors also catch it.
                                throw new MaxNumberOfFilesException(
                                   string.Format("Max number of files in the compression folder <{0}>", 
                                    el.InnerText));
                            }
                        }

                        break;
                }
            }
            else
            {
            if (key == "tempFile")
            {
                // Without a settings file, "tempFile" gets the same system temp name as when the
                // element is missing.
                res = Path.GetTempPath() + Path.GetRandomFileName();
            }

            }

            return res;
        }

        #endregion
    }





    /// <summary>
    /// Need to distinguish the exceptions like that
    /// </summary>
    public class MaxNumberOfFilesException : ConfigurationErrorsException
    {
        public MaxNumberOfFilesException()
        {
        }

        public MaxNumberOfFilesException(string msg)
            : base(msg)
        {

        }

        public MaxNumberOfFilesException(string msg, Exception cause)
            : base(msg, cause)
        {
        }
    }

    /// <summary>
    /// The exception is to signalize that the temporary file
    /// was not returned to managed code
    /// </summary>
    public class BadDcmtkFileException : IOException
    {
        public BadDcmtkFileException()
            : base()
        { }

        /// <summary>
        /// The path becomes the exception message.
        /// </summary>
        public BadDcmtkFileException(String fullPath)
            : base(fullPath)
        { }

        public BadDcmtkFileException(String fullPath, Exception cause)
            : base(fullPath, cause)
        { }

    }
}
