/*
 * Holds process-wide settings for one server instance, the daily log writer, a lookup of
 * MarshalledMercator methods by parameter type, and the registry of active EngineCloser objects.
 * WebLog serializes appends across processes through a named mutex when one exists and writes
 * without it otherwise.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;
using System.Threading;
using ThreadState = System.Threading.ThreadState;
using MercatorPenguinServer.MultiMain;
using System.Reflection;
using System.Linq;
using System.Text.Json;
using MercatorUi;

namespace PenguinServerMercatorInstance
{
	static class Divers
	{
		internal static string basePath;
		internal static string mainDir;
		internal static string logDir;
		internal static string dossier;
		internal static string name;
		internal static int tcpPort;
		internal static MarshalledMercator mercatorInstance;


        internal static void WebLog(string message)
        {

            Mutex logger = null;
            try
            {
                // The mutex name is basePath with backslashes replaced by underscores plus
                // "logger"; if it cannot be opened, logging continues without a lock.
                logger = Mutex.OpenExisting(basePath.Replace("\\", "_") + "logger");
            }
            catch
            {
            }
            // The yyyyMMdd name gives one file per day. logDir is joined by plain concatenation,
            // so it must end with a separator.
            string logfilename = logDir + DateTime.Now.ToString("yyyyMMdd", System.Globalization.DateTimeFormatInfo.InvariantInfo) + ".ilog";
            try
            {
                if (logger == null)
                {
                }
                else
                    logger.WaitOne();
            }
            catch
            {
            }
            try
            {
                // Each line holds the time to the millisecond, a tab, the instance name, the
                // process id and the message.
                System.IO.File.AppendAllText(logfilename, DateTime.Now.ToString("HH:mm:ss.fff", System.Globalization.DateTimeFormatInfo.InvariantInfo) + " \t" + name + $" PID={Environment.ProcessId} " + message + "\r\n");
            }
            finally
            {
                try
                {
                    // Releasing in finally keeps the mutex from staying held after a failed write;
                    // release errors are swallowed.
                    logger?.ReleaseMutex();
                }
                catch
                {
                }
            }

        }

		internal static Dictionary<string, MethodInfo> allMethodsOfMarshalledMercatorWith1Parameter;
		
		internal static void PopulateAllMethodsOfMarshalledMercatorWith1Parameter()
		{
			string methodName = "";
			try
			{
				allMethodsOfMarshalledMercatorWith1Parameter = new Dictionary<string, MethodInfo>();
				// Public methods with exactly one parameter, except Equals and BillingClose, are
				// keyed by that parameter's full type name. If two methods share a parameter type,
				// Add throws; the error is logged with that method's name and later methods are
				// not registered.
				foreach (MethodInfo methodInfo in typeof(MarshalledMercator).GetMethods().Where(mi => mi.Name != "Equals" && mi.Name != "BillingClose" && mi.GetParameters().Count() == 1))
				{
					methodName = methodInfo.Name;
					allMethodsOfMarshalledMercatorWith1Parameter.Add(methodInfo.GetParameters().First().ParameterType.ToString(), methodInfo);
				}

			}
			catch (Exception ex)
			{
				PenguinServerMercatorInstance.Divers.WebLog("Registering method " + methodName + " : " + ex.ToString());
			}

		}
		/// <summary>
		/// Used as a set: EngineCloser adds itself on construction and removes itself on Stop or
		/// when its engine is disposed.
		/// </summary>
		internal static Dictionary<EngineCloser, object> allEngineClosers = new Dictionary<EngineCloser, object>();
	}

	
}
