/*
 * Reads string settings from AppConfig.json and runs delegates again when their exception message
 * matches a configured retry phrase. The retry helper reads its phrase list through
 * getConfiguration on every failure, so AppConfig.json needs a non-empty errorMessageForRetry
 * value.
 */
using Microsoft.TeamFoundation.SourceControl.WebApi;
using Microsoft.TeamFoundation.TestManagement.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

namespace DiscoveryUtilityUI.OtherResources
{
    class Util
    {

        private static string JSON_CONFIG_FILE = "AppConfig.json";
        /// <summary>
        /// Built once from the entry assembly's folder, so the file is looked up beside the
        /// executable rather than in the current directory.
        /// </summary>
        private static string CONFIG_FILE_PATH = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\" + JSON_CONFIG_FILE;

        /// <summary>
        /// to get value for provided configurationKey from AppConfig.json file
        /// </summary>
        /// <param name="configurationKey"></param>
        /// <returns></returns>
        public static string getConfiguration(string configurationKey)
        {
            string Value = null;
            try
            {
                // The file is read and parsed again on every call with no caching, so edits take
                // effect on the next lookup.
                JObject jsonDataObj = JObject.Parse(File.ReadAllText(CONFIG_FILE_PATH));
                Value = (string)jsonDataObj.GetValue(configurationKey);

                // A missing key also gives null, so absent and empty values both raise a plain
                // Exception.
                if (Value == null || Value.Equals(""))
                {
                    throw new Exception("Value for Key :" + configurationKey + " found empty or null in AppConfig.json file.");
                }
                return Value;
            }
            catch (FileNotFoundException e)
            {
                // Only FileNotFoundException and JsonReaderException are rewrapped; other errors
                // propagate unchanged.
                throw new Exception("AppConfig.json not found: " + e.Message);
            }
            catch (JsonReaderException e)
            {
                throw new Exception("Could not parse AppConfig.json to json object: " + e.Message);
            }

        }


        //Retry connection errors
        public static T callFunctionWithRetryConnectionError<T>(Func<T> method)
        {
            int count = 0;
            while (count <= 5)
            {
                try
                {
                    return method.Invoke();
                }
                catch (Exception e)
                {
                    bool errorExist = false;
                    string errorMessage = " Error Message:" + e.Message;
                    string stackTrace = "\n Stack Trace: " + e.StackTrace;
                    Logger.WriteToLog(ELogLevel.DEBUG, "\n Error:" + errorMessage + stackTrace);
                    // If this lookup throws, its exception escapes instead of e. Phrases are
                    // comma-separated and matched as case-insensitive substrings, e.g.
                    // "timeout,reset" matches "Connection Reset".
                    var errorList = getConfiguration("errorMessageForRetry").Split(',').ToList();
                    foreach (string errorStr in errorList)
                    {
                        if (e.Message != null && e.Message.ToLower().Contains(errorStr.ToLower()))
                        {
                            errorExist = true;
                            count += 1;
                            Logger.WriteToLog(ELogLevel.DEBUG, "\n Error Retried");
                            break;
                        }
                    }
                    // Each matching failure raises count, so the sixth one makes it 6 and is
                    // rethrown: at most six calls, with no delay between them.
                    if (!errorExist || count > 5)
                        throw e;
                }
            }
            return default(T);
        }
    }
}
