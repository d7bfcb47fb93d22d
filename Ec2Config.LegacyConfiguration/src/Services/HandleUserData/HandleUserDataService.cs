/*
 * Runs startup scripts for the instance: first an optional local PowerShell script, then batch and
 * PowerShell scripts taken from user data. GetCommandContent scans the user data string for tag
 * pairs. The runAsLocalSystem and powershellArguments tags set instance fields that the later
 * script runs read, so those tags must be parsed before ProcessScriptContent runs. A persist tag
 * rewrites the config file so this plugin's state becomes Enabled. Each script is written to the
 * scripts directory and then run one of two ways: under the local administrator account through
 * RunAsService, with output captured in temp files, or directly under the service account, with
 * output read from pipes.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Amazon.ZalraLor.Config.ConsoleLogger;
using Ec2Config.LegacyConfiguration.Services.RunAs;
using Ec2Config.LegacyConfiguration.Services.SetPassword;
using Ec2ConfigLibrary.DataSets;
using Ec2ConfigLibrary.Model;
using Ec2ConfigLibrary.Utils;

namespace Ec2Config.LegacyConfiguration.Services.HandleUserData
{
    [Ec2ConfigPluginLoad(Public = true)]
    public class HandleUserDataService : IServices2
    {
        private GlobalConfigProxyClass GlobalConfigSetting = new GlobalConfigProxyClass();
        private const string PluginName = "Ec2HandleUserData";
        private const string UserBatchFile = "UserScript.bat";
        private const string UserPowershellFile = "UserScript.ps1";

        private const string StartBatchTag = "<script>";
        private const string EndBatchTag = "</script>";

        private const string StartPowershellTag = "<powershell>";
        private const string EndPowershellTag = "</powershell>";

        private const string StartPersistantTag = "<persist>";
        private const string EndPersistantTag = "</persist>";

        private const string StartRunAsLocalSystem = "<runAsLocalSystem>";
        private const string EndRunAsLocalSystem = "</runAsLocalSystem>";

        private const string StartPowershellArguments = "<powershellArguments>";
        private const string EndPowershellArguments = "</powershellArguments>";

        /// <summary>
        /// Number of one-second polls that IsAdminPasswordReady makes before giving up, so a caller
        /// waits about 15 seconds at most.
        /// </summary>
        private const int SecondsToWaitForPass = 15;

        /// <summary>
        /// These fields are set from user data tags in PollUserDataForStartUpScripts; the two flags
        /// are only ever set to true in this class.
        /// </summary>
        private bool runasLocalSystem;
        private bool powershellArgsProvided;
        private string powershellArgs;

        internal enum ScriptType
        {
            Batch,
            Powershell
        };

        private string cmdPath
        {
            get
            {
                return Path.Combine(Environment.SystemDirectory, "cmd.exe");
            }
        }

        private string powershellPath
        {
            get
            {
                return Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe");
            }
        }

        public ThreadPolicy GetThreadPolicy()
        {
            return ThreadPolicy.New;
        }

        public RebootPolicy GetRebootPolicy()
        {        
            return RebootPolicy.DoNotReboot;
            }

        /// <summary>
        /// The plugin is disabled by default; a persist tag in user data re-enables it in the
        /// config file.
        /// </summary>
        public DefaultStatePolicy GetDefaultState()
        {
            return DefaultStatePolicy.Disabled;
        }

        public bool ShouldExecuteBeforeReady()
        {
            return false;
        }

        /// <summary>
        /// The local script runs before user data is parsed, so it uses the default PowerShell
        /// arguments unless an earlier Execute on the same object set the fields.
        /// </summary>
        public void Execute()
        {
            LogIt("Message: Start running user scripts");
            ProcessLocalStartupScripts();
            PollUserDataForStartUpScripts();
        }

        private void PollUserDataForStartUpScripts()
        {
            // Null or empty user data ends the method after a log entry.
            var metadata = Util.SystemDetails.UserData;
            try
            {
                if (string.IsNullOrEmpty(metadata))
                {
                    LogIt("Message: No meta data found for this instance");
                    return;
                }
            }
            catch (Exception e)
            {
                LogIt("Error: Exception Caught trying to poll user-data: " + e);                
            }


            // Order matters: the run-as and argument settings are stored before
            // ProcessScriptContent reads them. Any exception skips the remaining steps and is
            // logged to both the file and the console.
            try
            {
                ProcessRunAsLocalSystemContent(metadata);
                ProcessPowerShellArgumentsContent(metadata);
                ProcessPersistentContent(metadata);
                ProcessScriptContent(metadata);
            }
            catch (Exception e)
            {

                LogToConsole("User Data Script Exception: " + e);
            }
        }

        /// <summary>
        /// Sleep interval between HasExited checks in ExecuteProcess.
        /// </summary>
        private static readonly TimeSpan PasswordPollWaitTime = TimeSpan.FromSeconds(1);

        private void ProcessPowerShellArgumentsContent(string metadata)
        {
            // The tag content is used verbatim after trimming, and it replaces the default
            // "-ExecutionPolicy unrestricted" rather than adding to it.
            powershellArgs = GetCommandContent(metadata, StartPowershellArguments, EndPowershellArguments);
            if (!string.IsNullOrEmpty(powershellArgs))
            {
                powershellArgs = powershellArgs.Trim();

                if (!string.IsNullOrEmpty(powershellArgs))
                {
                    powershellArgsProvided = true;
                    LogIt("Message: powershell arguments provided:" + powershellArgs);
                }
            }
        }


        private void ProcessRunAsLocalSystemContent(string metadata)
        {
            var setting = GetCommandContent(metadata, StartRunAsLocalSystem, EndRunAsLocalSystem);

            // Only the word true, in any case and with surrounding whitespace allowed, enables
            // local system; any other value leaves the field unchanged.
            if (!string.IsNullOrEmpty(setting) && setting.Trim().Equals("true", StringComparison.OrdinalIgnoreCase))
            {
                runasLocalSystem = true;
                LogIt("Message: Requested to run as local system");
            }
        }

        private void ProcessPersistentContent(string metadata)
        {
            var setting = GetCommandContent(metadata, StartPersistantTag, EndPersistantTag);

            if (!string.IsNullOrEmpty(setting) && setting.Trim().Equals("true", StringComparison.OrdinalIgnoreCase))
            {
                // Reads the whole config file, sets the first plugin entry named Ec2HandleUserData
                // to Enabled, and writes the file back; if no entry matches, the file is still
                // rewritten. A read failure is not caught here, so it propagates and skips the
                // script step.
                var configSettings = new Ec2ConfigurationSettings();
                configSettings.ReadXml(ConfigConstants.ConfigFile);

                foreach (var plugin in configSettings.Plugin)
                {
                    if (plugin.Name == PluginName)
                    {
                        plugin.State = "Enabled";
                        break;
                    }
                }

                try
                {
                    DataSetXmlFile.WriteToFileSafely(configSettings, ConfigConstants.ConfigFile);
                    LogIt("Message: Re-enabled userdata execution");
                }
                catch (Exception ex)
                {
                    LogIt("Error: Unable to Enable Ec2HandleUserData plugin : " + ex);
                }
            }
        }

        private void ProcessScriptContent(string metadata)
        {
            // Computed once for both scripts. When local system was not requested, this can block
            // for about 15 seconds waiting for the password, and it falls back to the system
            // account if the password is still not ready.
            var runAsAdmin = !runasLocalSystem && IsAdminPasswordReady;

            // The batch script runs before the PowerShell script, and each is written to a fixed
            // file name, overwriting any earlier copy.
            var command = GetCommandContent(metadata, StartBatchTag, EndBatchTag);
            if (!string.IsNullOrEmpty(command))
            {
                var commandFile = StoreFileAndGetPath(UserBatchFile, command);
                ExecuteCommand(commandFile, ScriptType.Batch, runAsAdmin);
            }

            var powershell = GetCommandContent(metadata, StartPowershellTag, EndPowershellTag);
            if (!string.IsNullOrEmpty(powershell))
            {
                var powershellFile = StoreFileAndGetPath(UserPowershellFile, powershell);
                ExecuteCommand(powershellFile, ScriptType.Powershell, runAsAdmin);
            }

            // Called after both script steps whether or not any script ran.
            Password.ResetPassword();
        }

        private void ExecuteCommand(string command, ScriptType scriptType, bool runAsAdmin)
        {
            if (runAsAdmin)
            {
                ExecuteCommandAsAdmin(command, scriptType);
            }
            else
            {
                ExecuteCommandAsSystem(command, scriptType);
            }
        }

        /// <summary>
        /// Returns the process exit code. Example: for C:\S\UserScript.ps1 with no argument tag,
        /// args is "-ExecutionPolicy unrestricted . 'C:\S\UserScript.ps1'"; with tag content
        /// -NoProfile it becomes "-NoProfile . 'C:\S\UserScript.ps1'". Batch files are started
        /// directly with empty arguments.
        /// </summary>
        private int ExecuteCommandAsSystem(string command, ScriptType scriptType)
        {
            string fileName = string.Empty;
            string args = string.Empty;

            if (scriptType == ScriptType.Powershell)
            {
                fileName = powershellPath;
                args = String.Format("-ExecutionPolicy unrestricted . '{0}'", command);
                if (powershellArgsProvided)
                {
                    args = String.Format("{0} . '{1}'",
                        powershellArgs,
                        command);
                }
            }
            else if (scriptType == ScriptType.Batch)
            {
                fileName = command;
            }

            LogIt(string.Format("Message: Executing {0} {1} from System account", fileName, args));
            Process process = CreateProcess(fileName, args);
            int exitCode = ExecuteProcess(ref process);
            return exitCode;
        }

        /// <summary>
        /// Wraps the script in a cmd /C line whose 1&gt; and 2&gt; redirect into two fresh temp
        /// files, because the output is read back from those files after RunCommandAsUser returns.
        /// On success, both files are logged and then deleted; otherwise only the exit code is
        /// logged.
        /// </summary>
        private void ExecuteCommandAsAdmin(string command, ScriptType scriptType)
        {
            var outputFilePath = Path.GetTempFileName();
            var errorFilePath = Path.GetTempFileName();
            string adminName = ConfigConstants.LocalAdminAccount();

            switch (scriptType)
            {
                case ScriptType.Batch:
                    // Produces cmd.exe /C ""X.bat" 1> "out" 2> "err"": the whole command after /C
                    // sits in one extra pair of quotes, and inside it the script path and both
                    // targets are quoted.
                    command = cmdPath + @" /C """  + '"'+ command + @""" 1> """ + outputFilePath + @""" 2> """ + errorFilePath + @"""""";
                    break;
                case ScriptType.Powershell:
                    if (powershellArgsProvided)
                    {
                        command = cmdPath + @" /C """ + powershellPath + @" " + powershellArgs + @" . '" + command + @"' 1> """ + outputFilePath + @""" 2> """ + errorFilePath + @"""""";
                    }
                    else
                    {
                        command = cmdPath + @" /C """ + powershellPath + @" -ExecutionPolicy unrestricted . '" + command + @"' 1> """ + outputFilePath + @""" 2> """ + errorFilePath + @"""""";
                    }
                    break;
            }

            LogIt(String.Format("Message: Executing {0} from {1} account", command, adminName));
            RunAsService service = new RunAsService();
            if (service.RunCommandAsUser(adminName, Password.SecurePassword, command, PluginName))
            {
                LogIt("Message: The errors from user scripts: " + GetLogFileContents(errorFilePath));
                LogIt("Message: The output from user scripts: " + GetLogFileContents(outputFilePath));
                DeleteFile(errorFilePath);
                DeleteFile(outputFilePath);
            }
            else
            {
                LogIt("Error: Error executing the user scripts: " + service.ProcessExitCode);
            }
        }

        /// <summary>
        /// Returns empty when the file is missing or unreadable, so the logging calls never throw
        /// from here.
        /// </summary>
        private string GetLogFileContents(string filePath)
        {
            try
            { 
                if (File.Exists(filePath))
                {
                    return File.ReadAllText(filePath);
                }
            }
            catch (Exception e)
            {
                LogIt(String.Format("Error: Failed retrieving the contents of the file {0}: {1}", filePath, e));
            }

            return string.Empty;
        }

        private void DeleteFile(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch (Exception e)
            {
                LogIt(String.Format("Error: Failed deleting file {0}: {1}", filePath, e));
            }
        }

        /// <summary>
        /// Both streams are redirected, so ExecuteProcess has to drain them; otherwise a script
        /// that writes a lot could block once a pipe fills.
        /// </summary>
        private Process CreateProcess(string fileName, string args)
        {
            return new Process
            {
                StartInfo =
                {
                    FileName = fileName,
                    Arguments = args,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    UseShellExecute = false
                }
            };
        }

        /// <summary>
        /// Counts case-sensitive, non-overlapping matches by how much the string shrinks: removing
        /// two 8-character "&lt;script&gt;" tags shortens it by 16, and 16 / 8 = 2.
        /// </summary>
        private int CountSubstringOccurrences(string orig, string sub)
        {
            return (orig.Length - orig.Replace(sub, string.Empty).Length) / sub.Length;
        }

        /// <summary>
        /// Returns the text strictly between a single open tag and a single close tag. It returns
        /// empty when meta is empty, when either tag is missing or appears more than once, or when
        /// the close tag comes first.
        /// </summary>
        private string GetCommandContent(string meta, string openTag, string closeTag)
        {
            //returns the content of the script tags (start and end)
            if (string.IsNullOrEmpty(meta))
            {
                LogIt("Message: No meta data to execute");
                return string.Empty;
            }

            if (!meta.Contains(openTag) || !meta.Contains(closeTag))
            {
                LogIt(String.Format("Message: Could not find {0} and {1}", openTag, closeTag));
                return string.Empty;
            }

            if (CountSubstringOccurrences(meta, openTag) > 1
                || CountSubstringOccurrences(meta, closeTag) > 1)
            {
                LogIt("Message: There are too many open or close script tags.");
                return string.Empty;
            }

            int startIndex = meta.IndexOf(openTag, StringComparison.OrdinalIgnoreCase) + openTag.Length;
            // endIndex points at the last content character. Example: in "<script>ab</script>",
            // startIndex is 8 and endIndex is 9, giving Substring(8, 2) = "ab"; for
            // "<script></script>", startIndex 8 exceeds endIndex 7, so empty content is reported
            // as the order message.
            int endIndex = meta.IndexOf(closeTag, StringComparison.OrdinalIgnoreCase) - 1;

            if (startIndex > endIndex)
            {
                LogIt(String.Format("Message: The {0} occurs before the {1}", openTag, closeTag));
                return string.Empty;
            }

            return meta.Substring(startIndex, endIndex - startIndex + 1);
        }

        /// <summary>
        /// Starts the process and reads stderr on a separate thread and stdout on this one, so
        /// neither pipe stalls the child. It logs a reminder with the PID whenever more than 120
        /// seconds pass between checks, then logs both outputs and returns the exit code. A null
        /// process yields 0.
        /// </summary>
        private int ExecuteProcess(ref Process proc)
        {
            if (proc == null)
                return 0;

            proc.Start();

            LogToConsole("Message: Executing User Data with PID: " + proc.Id);
            var refTime = DateTime.Now;
            string stdoutContent = string.Empty;
            string stderrContent = string.Empty;
            var errorStream = proc.StandardError;
            var stderrReader = new Thread(() => stderrContent = errorStream.ReadToEnd());
            stderrReader.Start();

            while (!proc.HasExited)
            {
                Thread.Sleep(PasswordPollWaitTime);

                if ((DateTime.Now - refTime).TotalSeconds > 120)
                {
                    LogIt(proc.StartInfo.FileName + " is currently executing. To end it kill the process with id: " + proc.Id);
                    refTime = DateTime.Now;
                }

                // Read any output before it gets bigger than process I/O buffer (buffer size is like 64k)
                stdoutContent += proc.StandardOutput.ReadToEnd();
            }

            proc.WaitForExit();

            // Join ensures stderrContent is fully assigned before it is logged; the final stdout
            // read picks up anything still left after exit.
            stderrReader.Join();
            stdoutContent += proc.StandardOutput.ReadToEnd();

            LogToConsole(string.Format("Message: ExitCode of User Data with PID: {0} is {1}", proc.Id, proc.ExitCode));
            LogIt("Message: The errors from user scripts: " + stderrContent);
            LogIt("Message: The output from user scripts: " + stdoutContent);
            return proc.ExitCode;
        }

        /// <summary>
        /// Empty content returns empty without writing anything; otherwise any existing file of
        /// that name is overwritten.
        /// </summary>
        public string StoreFileAndGetPath(string fileName, string content)
        {
            if (string.IsNullOrEmpty(content))
            {
                return string.Empty;
            }

            File.WriteAllText(Path.Combine(ConfigConstants.ScriptsDirectory, fileName), content);
            return Path.Combine(ConfigConstants.ScriptsDirectory, fileName);
        }

        private void LogIt(string message)
        {
            LogWriter.Instance().WriteToLog("Ec2HandleUserData: " + message);
        }

        private void LogToConsole(string message)
        {
            LogIt(message);
            Ec2ConsoleLog.Instance.WriteToConsole(message, true);
        }

        /// <summary>
        /// Returns true at once if the password is ready; otherwise it checks once per second for
        /// up to SecondsToWaitForPass checks, so a password that never becomes ready costs about 15
        /// seconds.
        /// </summary>
        public bool IsAdminPasswordReady
        {
            get
            {
                if (!Password.IsPasswordReady)
                {
                    for (int i = 0; i < SecondsToWaitForPass; i++)
                    {
                        if (Password.IsPasswordReady)
                        {
                            return true;
                        }

                        Thread.Sleep(1000);
                    }

                    return false;
                }

                return true;
            }
        }

        private void ProcessLocalStartupScripts()
        {
            // The script runs when either the region is in the list or the app setting is true,
            // and only if LocalStartupScript.ps1 exists; it always runs under the service account.
            if (IsLocalStartupScriptsSupportedRegion || ExecuteStartupScriptsEnabled)
            {
                LogIt("Message: Executing Local Startup Scripts.");
                string fileName = Path.Combine(ConfigConstants.ScriptsDirectory, "LocalStartupScript.ps1");

                if (File.Exists(fileName))
                {
                    var exitCode = ExecuteCommandAsSystem(fileName, ScriptType.Powershell);
                    LogToConsole(string.Format("Message: ExitCode of Local Startup User Data is {0}", exitCode));
                }
            }
        }

        private bool IsLocalStartupScriptsSupportedRegion
        {
            get
            {
                var supportedRegions = new[] {"us-east-iso-1"};
                // The region comparison ignores case.
                return supportedRegions.Contains(Util.SystemDetails.InstanceRegion, StringComparer.OrdinalIgnoreCase);
            }
        }

        private bool ExecuteStartupScriptsEnabled
        {
            get { return AppConfigFindBoolean("ExecuteStartupScriptsEnabled", false); }
        }

        /// <summary>
        /// A missing or unparsable value yields defaultValue; bool.TryParse accepts true or false
        /// in any case, and exceptions from reading settings are logged and also fall back to the
        /// default.
        /// </summary>
        public bool AppConfigFindBoolean(string appConfigKey, bool defaultValue)
        {
            bool executeStartupScripts = defaultValue;
            try
            {
                if (!bool.TryParse(ConfigurationManager.AppSettings[appConfigKey], out executeStartupScripts))
                {
                    executeStartupScripts = defaultValue;
                }
            }
            catch (Exception ex)
            {
                LogIt(String.Format("Failed to parse appconfigkey={0}. Using default value={1}. Error={2}", appConfigKey, defaultValue, ex));
            }
            return executeStartupScripts;
        }
    }
}
