/*
 * Keeps a small JSON status file on the system drive that records how far a sequence of audit-mode
 * installers has got: the index of the next installer and the success flag of each one run so far.
 * Creating an adapter builds the path, creates the folder and writes a starting record if none
 * exists, while the static readers and the remover fill in the path lazily instead. Each public
 * operation waits up to half a second for a named system-wide mutex, reads or writes the file
 * through GetStatusData and SaveStatusData, and releases the mutex in a finally block. When the
 * wait times out, the operation reports failure without touching the file.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Threading;
using log;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using utilities;

namespace OSRIUtils
{
    public class AuditInstallerAdadpter
    {
        /// Specific the folder in C:\ to save status.json
        private const string AUDIT_STATUS_JSON_PATH = @"torritix\audit";
        /// File Name of recording the installtion status.
        private const string AUDIT_STATUS_JSON_NAME = "status.json";
        /// Wait time for acquiring the mutex.
        private const int TIMEOUT_FM_INIT_MS = 500;
        /// <summary>
        /// The Global prefix puts the mutex in the machine-wide namespace, so processes in
        /// different sessions that use this name take turns on status.json.
        /// </summary>
        private const string FM_MUTEXT_TEXT_NAME = "Global\\{DMBFMMu-35C3408D-717A-4BFF-9BC6-FF5DDB803716-sU%$@*G11}";

        /// <summary>
        /// Full path of status.json, shared by every instance and the static methods; with a system
        /// directory of C:\Windows\System32 the root is C:\ and the path becomes
        /// C:\torritix\audit\status.json.
        /// </summary>
        private static string s_statusDataPath;

        /// <summary>
        /// Building the adapter fixes s_statusDataPath, which UpdateInstallationStatus uses without
        /// filling it in itself.
        /// </summary>
        public AuditInstallerAdadpter()
        {
            InitializeStatusData();
        }

        /// <summary>
        /// Update the status.json with current installation status.
        /// </summary>
        /// <param name="argCurrentIndex">Current index of status buddle.</param>
        /// <param name="argInstallationSucceed">The installation succeed.</param>
        /// <param name="errorMessage">The error message.</param>
        public bool UpdateInstallationStatus(int argCurrentIndex, Boolean argInstallationSucceed, out string errorMessage)
        {
            errorMessage = string.Empty;

            Mutex sFMMutex = null;
            bool mutexOwned = false;
            try
            {
                sFMMutex = new Mutex(false, FM_MUTEXT_TEXT_NAME);
                // If another holder keeps the mutex past 500 ms, WaitOne returns false and the
                // else branch below closes the handle and returns false.
                mutexOwned = sFMMutex.WaitOne(TIMEOUT_FM_INIT_MS);
            }
            catch (AbandonedMutexException)
            {
                // The last owner ended without releasing it; the wait still gives it to this thread.
                mutexOwned = true;
            }

            if (sFMMutex == null)
            {
                errorMessage = "System was unable to update status file.";
                return false;
            }

            if (mutexOwned)
            {
                try
                {
                    bool savePass = false;

                    AuditInstallerStatusDatum statusData = new AuditInstallerStatusDatum();
                    if (GetStatusData(ref statusData, out errorMessage))
                    {
                        // The stored index becomes the one after the installer just reported, so a
                        // reader resumes at the next installer; reporting index 2 stores 3.
                        statusData.CurrentInstallerIndex = argCurrentIndex + 1;


                        // The result is appended rather than stored at argCurrentIndex, so
                        // position i holds the i-th call's result and matches installer i only
                        // when each installer reports once, in order. Example: [true] plus a
                        // failed run becomes [true, false].
                        Boolean[] installationResults = statusData.InstallationResults;
                        Array.Resize(ref installationResults, installationResults.Length + 1);
                        installationResults[installationResults.Length - 1] = argInstallationSucceed;
                        statusData.InstallationResults = installationResults;

                        // Only reached when the read succeeded; a missing or unparsable file
                        // returns false with GetStatusData's message and nothing is written.
                        savePass = this.SaveStatusData(statusData, out errorMessage);
                    }

                    return savePass;
                }
                finally
                {
                    // Release the mutex.
                    sFMMutex.ReleaseMutex();
                    sFMMutex.Close();
                }
            }
            else
            {
                // The wait timed out, so this thread does not own the mutex; it is only closed,
                // since ReleaseMutex would throw for a non-owner.
                sFMMutex.Close();
                errorMessage = "System was unable to update status file.";
                return false;
            }
            
        }

        /// <summary>
        /// Retrieve the current status and the index.
        /// </summary>
        /// <param name="argCurrentStatusIndex">Current index of status buddle.</param>
        /// <param name="errorMessage">The error message.</param>
        public static AuditInstllationStatus GetCurrentStatusIndex(out int argCurrentStatusIndex, out string errorMessage)
        {
            argCurrentStatusIndex = -1;
            errorMessage = string.Empty;

            Mutex sFMMutex = null;
            bool mutexOwned = false;
            try
            {
                sFMMutex = new Mutex(false, FM_MUTEXT_TEXT_NAME);
                mutexOwned = sFMMutex.WaitOne(TIMEOUT_FM_INIT_MS);
            }
            catch (AbandonedMutexException)
            {
                mutexOwned = true;
            }

            if (sFMMutex == null)
            {
                errorMessage = "System was unable to access status file.";
                return AuditInstllationStatus.Failed;
            }

            if (mutexOwned)
            {
                try
                {
                    // The static entry points may run before any adapter exists, so the path is
                    // filled in here if still empty; the folder is not created.
                    InitializeStatusDataPath();

                    AuditInstllationStatus retStatus = AuditInstllationStatus.Failed;
                    // A missing file, whether never created or deleted by RemoveStatusData, is
                    // reported as Unstarted rather than Failed, with the index left at -1.
                    if (!File.Exists(s_statusDataPath))
                    {
                        retStatus = AuditInstllationStatus.Unstarted;
                    }
                    else
                    {
                        AuditInstallerStatusDatum statusData = new AuditInstallerStatusDatum();
                        if (GetStatusData(ref statusData, out errorMessage))
                        {
                            // This is the next installer to run as stored by
                            // UpdateInstallationStatus; a freshly initialized file gives 0.
                            argCurrentStatusIndex = statusData.CurrentInstallerIndex;
                            retStatus = AuditInstllationStatus.Succeed;
                        }
                        else
                        {
                            retStatus = AuditInstllationStatus.Failed;
                        }
                    }

                    return retStatus;
                }
                finally
                {
                    // Release the mutex.
                    sFMMutex.ReleaseMutex();
                    sFMMutex.Close();
                }
            }
            else
            {
                sFMMutex.Close();
                errorMessage = "System was unable to access status file.";
                return AuditInstllationStatus.Failed;
            }
        }

        /// <summary>
        /// Get the result of selected installer.
        /// </summary>
        /// <param name="argInstallerIndex">Index of installer.</param>
        /// <param name="argInstallerResult">result of installer.</param>
        /// <param name="errorMessage">Error message of action.</param>
        public static AuditInstllationStatus GetInstallationResult(int argInstallerIndex, out Boolean argInstallerResult, out string errorMessage)
        {
            errorMessage = string.Empty;
            argInstallerResult = false;

            Mutex sFMMutex = null;
            bool mutexOwned = false;
            try
            {
                sFMMutex = new Mutex(false, FM_MUTEXT_TEXT_NAME);
                mutexOwned = sFMMutex.WaitOne(TIMEOUT_FM_INIT_MS);
            }
            catch (AbandonedMutexException)
            {
                mutexOwned = true;
            }

            if (sFMMutex == null)
            {
                errorMessage = "System was unable to access status file.";
                return AuditInstllationStatus.Failed;
            }

            if (mutexOwned)
            {
                try
                {
                    InitializeStatusDataPath();

                    AuditInstllationStatus retStatus = AuditInstllationStatus.Failed;
                    if (!File.Exists(s_statusDataPath))
                    {
                        retStatus = AuditInstllationStatus.Unstarted;
                    }
                    else
                    {
                        AuditInstallerStatusDatum statusData = new AuditInstallerStatusDatum();
                        // A read or parse failure keeps the status Failed and passes
                        // GetStatusData's message out.
                        if (GetStatusData(ref statusData, out errorMessage))
                        {
                            // Valid indexes run from 0 to Length - 1; with two recorded results,
                            // index 2 leaves the status Failed, this message set and
                            // argInstallerResult false.
                            if (argInstallerIndex < 0 || argInstallerIndex >= statusData.InstallationResults.Length)
                            {
                                errorMessage = "Index of installer is out of the range of the installer list.";
                            }
                            else
                            {
                               argInstallerResult = statusData.InstallationResults[argInstallerIndex];
                               retStatus = AuditInstllationStatus.Succeed;
                            }
                        }
                    }

                    return retStatus;
                }
                finally
                {
                    // Release the mutex.
                    sFMMutex.ReleaseMutex();
                    sFMMutex.Close();
                }
            }
            else
            {
                sFMMutex.Close();
                errorMessage = "System was unable to access status file.";
                return AuditInstllationStatus.Failed;
            }
        }

        /// <summary>
        /// Remove the json if it exists.
        /// </summary>
        public static void RemoveStatusData()
        {
            Mutex sFMMutex = null;
            bool mutexOwned = false;
            try
            {
                sFMMutex = new Mutex(false, FM_MUTEXT_TEXT_NAME);
                mutexOwned = sFMMutex.WaitOne(TIMEOUT_FM_INIT_MS);
            }
            catch (AbandonedMutexException)
            {
                mutexOwned = true;
            }

            if (sFMMutex == null)
            {
                LogWrapper.Logger.Error(string.Format("System was unable to delete audit status file at {0}.", s_statusDataPath));
                return;
            }

            if (mutexOwned)
            {
                try
                {
                    InitializeStatusDataPath();

                    // After deletion, GetCurrentStatusIndex reports Unstarted and
                    // UpdateInstallationStatus fails until a new adapter writes a fresh record.
                    if(!FileUtils.DeleteFileQuietly(s_statusDataPath))
                    {
                        LogWrapper.Logger.Error(string.Format("System was unable to delete audit status file at {0}.", s_statusDataPath));
                    }
                }
                finally
                {
                    // Release the mutex.
                    sFMMutex.ReleaseMutex();
                    sFMMutex.Close();
                }
            }
            else
            {
                sFMMutex.Close();
                LogWrapper.Logger.Error(string.Format("System was unable to delete audit status file at {0}.", s_statusDataPath));
            }
        }

        /// <summary>
        /// Create status file if not exist.
        /// </summary>
        private void InitializeStatusData()
        {
            // Uses the same path rule as InitializeStatusDataPath, but also creates the folder and
            // always recomputes the path, replacing any value already in the static field.
            DirectoryInfo windowsDir = new DirectoryInfo(Environment.SystemDirectory);
            s_statusDataPath = Path.Combine(windowsDir.Root.Name, AUDIT_STATUS_JSON_PATH);
            if (!Directory.Exists(s_statusDataPath))
            {
                Directory.CreateDirectory(s_statusDataPath);
            }
            s_statusDataPath = Path.Combine(s_statusDataPath, AUDIT_STATUS_JSON_NAME);

            // An existing file is kept, so progress survives across adapter instances; only a
            // missing file gets the starting record of index 0 and an empty result list. This
            // write happens without taking the named mutex.
            if (!File.Exists(s_statusDataPath))
            {
                AuditInstallerStatusDatum statusData = new AuditInstallerStatusDatum();
                statusData.CurrentInstallerIndex = 0;

                string errorMessage = string.Empty;
                if (this.SaveStatusData(statusData, out errorMessage))
                {
                    LogWrapper.Logger.Info("Audit installer status was initialized.");
                }
                else
                {
                    LogWrapper.Logger.Error("System failed to initialize audit installer status. Error: " + errorMessage);
                }
            }
        }

        /// <summary>
        /// Computes the same path as the constructor when the static field is still empty, without
        /// creating the folder or the file.
        /// </summary>
        private static void InitializeStatusDataPath()
        {
            if (string.IsNullOrEmpty(s_statusDataPath))
            {
                DirectoryInfo windowsDir = new DirectoryInfo(Environment.SystemDirectory);
                s_statusDataPath = Path.Combine(windowsDir.Root.Name, AUDIT_STATUS_JSON_PATH);
                s_statusDataPath = Path.Combine(s_statusDataPath, AUDIT_STATUS_JSON_NAME);
            }
        }

        /// <summary>
        /// Read status data from disk file.
        /// </summary>
        private static Boolean GetStatusData(ref AuditInstallerStatusDatum argStatusData, out string errorMessage)
        {
            // Every caller holds the mutex; this helper only uses the path already stored in
            // s_statusDataPath.
            if (!File.Exists(s_statusDataPath))
            {
                errorMessage = "Installation has not been started yet.";
                return false;
            }

            // The file is read with the system default code page, matching how SaveStatusData
            // writes it, then re-encoded as UTF-8 bytes for the JSON serializer.
            StreamReader fileReader = new StreamReader(s_statusDataPath, Encoding.Default);
            string statusDatailJsonText = string.Empty;
            errorMessage = string.Empty;
            bool readPass = false;
            try
            {
                statusDatailJsonText = fileReader.ReadToEnd();
                readPass = true;
            }
            catch (Exception ex)
            {
                errorMessage = "Error occured when read audit installer status data. Error: " + ex.Message;
            }
            finally
            {
                fileReader.Close();
            }

            // An empty file counts as a successful read but skips parsing, so argStatusData keeps
            // what the caller passed in; every caller passes a new datum, which gives index 0 and
            // no results.
            if (readPass && !string.IsNullOrEmpty(statusDatailJsonText))
            {
                MemoryStream statusDatailMStream = new MemoryStream(Encoding.UTF8.GetBytes(statusDatailJsonText));
                DataContractJsonSerializer jsonSerializer = new DataContractJsonSerializer(typeof(AuditInstallerStatusDatum)); 
                try
                {
                    argStatusData = jsonSerializer.ReadObject(statusDatailMStream) as AuditInstallerStatusDatum;
                }
                catch (Exception ex)
                {
                    readPass = false;
                    errorMessage = "Error occured when parse audit installer status data. Error: " + ex.Message;
                }
                statusDatailMStream.Close();
            }

            return readPass;
        }

        private Boolean SaveStatusData(AuditInstallerStatusDatum argStatusData, out string errorMessage)
        {
            errorMessage = string.Empty;
            bool writePass = false;

            string statusDatailJsonText = string.Empty;
            // Serializes to UTF-8 JSON in memory first, so an exception from the serializer leaves
            // SaveStatusData before the file is opened and the existing file stays as it was.
            using (MemoryStream ms = new MemoryStream())
            {
                DataContractJsonSerializer jsonSerializer = new DataContractJsonSerializer(typeof(AuditInstallerStatusDatum)); 
                jsonSerializer.WriteObject(ms, argStatusData);
                byte[] json = ms.ToArray();
                ms.Close();
                statusDatailJsonText = Encoding.UTF8.GetString(json, 0, json.Length);
            } 

            // Opening with append false truncates the file, so each save replaces the whole
            // record; an exception while opening is not caught here and passes to the caller.
            using (StreamWriter fileWriter = new StreamWriter(s_statusDataPath, false, Encoding.Default))
            {
                try
                {
                    fileWriter.Write(statusDatailJsonText);
                    writePass = true;
                }
                catch (Exception ex)
                {
                    errorMessage = "Error occured when write audit installer status data. Error: " + ex.Message;
                }
                finally
                {
                    fileWriter.Close();
                }
            }
            return writePass;
        }
    }
    
    /// <summary>
    /// The data structure of status data json file
    /// </summary>
    [DataContract]
    public class AuditInstallerStatusDatum
    {
        private int m_currentInstallerIndex = 0;
        private Boolean[] m_installationResults = null;

        /// <summary>
        /// New instances start with an empty array so callers can read Length and resize it;
        /// instances built by DataContractJsonSerializer take both values from the JSON instead,
        /// since that serializer does not run constructors.
        /// </summary>
        public AuditInstallerStatusDatum()
        {
            m_installationResults = new Boolean[0];
        }

        /// <summary>
        /// The index of current installer.
        /// </summary>
        [DataMember]
        public int CurrentInstallerIndex
        {
            get { return this.m_currentInstallerIndex; }
            set { this.m_currentInstallerIndex = value; }
        }

        /// <summary>
        /// The result list of installers.
        /// </summary>
        [DataMember]
        public Boolean[] InstallationResults
        {
            get { return this.m_installationResults; }
            set { this.m_installationResults = value; }
        }
    }
}
