/*
 * Prepares unpartitioned disks on a Windows machine at startup: it loads plugin settings, adjusts
 * the OS TRIM setting, enumerates disks through WMI, records a device-name mapping for each disk,
 * and then partitions, formats and assigns a letter to each disk that reports zero partitions.
 * Settings are read from an InitializeDrivesSettings block in user data first, then from an XML
 * file in the config directory, and otherwise fall back to defaults. Execute changes TRIM before
 * any diskpart work and restores it afterwards, passing the original state from one helper to the
 * other. Each command builder fills the shared commandsForDiskpart list, and the matching
 * SetupDisk method sends that list to diskpart on standard input, so a builder must run
 * immediately before its runner.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Management;
using Amazon.ZalraLor.Config.ConsoleLogger;
using Ec2ConfigLibrary.Model;
using Ec2ConfigLibrary.Utils;
using static Ec2ConfigLibrary.Utils.Util;

namespace Ec2Config.LegacyConfiguration.Services.InitializeDrives
{
	/// <summary>
	/// Plugin entry point; the four policy methods below report that it runs synchronously, is
	/// enabled by default, runs before the ready state, and asks for a reboot when it succeeds.
	/// </summary>
	[Ec2ConfigPluginLoad(Public = true)]
	public class InitializeDrivesService : IServices2
	{
        /// <summary>
        /// The file name comes from the settings type name, so the path ends in
        /// "InitializeDrivesSettings.xml" inside ConfigConstants.ConfigFileDirectory; it is used
        /// only when user data holds no usable settings block.
        /// </summary>
        static readonly string SettingsFilePath = Path.Combine(ConfigConstants.ConfigFileDirectory,
            typeof (InitializeDrivesSettings).Name + ".xml");

        /// <summary>
        /// Limit for each single diskpart run on the 2008 path; it is passed to the runner as a
        /// number of seconds.
        /// </summary>
        private const int DiskFormatTimeoutSeconds = 120;
	    /// <summary>
	    /// Serves two purposes: it is the number of WMI enumeration passes in Execute and the
	    /// number of diskpart attempts per disk in SetupDisk2008.
	    /// </summary>
	    private const int DiskFormatAttemptTimes = 3;
        private const int SuccessExitCode = 0;
        /// <summary>
        /// Per-disk diskpart script shared between the builder methods and the SetupDisk runners;
        /// InitializeCommandsForDiskpart replaces it with a new list for every disk, so scripts
        /// never carry commands over from an earlier disk.
        /// </summary>
        private List<string> commandsForDiskpart;
        private readonly ISettingsDeserializer deserializer;
        private const string InitializeDrivesSettingsTagName = "InitializeDrivesSettings";
        private const string PluginName = "Ec2InitializeDrives";
        /// <summary>
        /// Disks whose Size in bytes exceeds this value get "convert gpt"; 2199023255551 is 2^41 −
        /// 1, so a 3,000,000,000,000-byte disk is converted and a 500 GB disk is not.
        /// </summary>
        private const long mbrPartitionLimits = 2199023255551;

        public InitializeDrivesService()
	    {
	        deserializer = new SettingsGroupDeserializer();
	    }

		public ThreadPolicy GetThreadPolicy()
		{
			return ThreadPolicy.Synchronous;
		}

		public RebootPolicy GetRebootPolicy()
		{
			return RebootPolicy.RebootIfSuccess;
		}

		public DefaultStatePolicy GetDefaultState()
		{
            return DefaultStatePolicy.Enabled;
		}

        public bool ShouldExecuteBeforeReady()
        {
            return true;
        }

		public void Execute()
		{
			// Updated before each stage so the catch block below can name the stage that threw.
			var stepInfo = "Initializing";
			InitializeDrivesSettings settings = GetSettings();
            IFsUtil fsUtil = new FsUtil();
            ManagementObjectSearcher searcher = null;
		    // Stays null if the OS TRIM state can't be read; the restore step then skips
		    // restoring.
		    bool? isOriginalTrimEnabled = null;

		    // This check runs before any TRIM change, so a disabled run leaves the OS settings
		    // untouched.
		    if (settings.IsDisabled)
		    {
                LogIt("InitializeDrives is disabled. Skip execution.");
		        return;
		    }

		    // Returns true only when TRIM was actually changed; that flag, together with the
		    // captured original state, controls whether the restore step after the disk loop does
		    // anything.
		    bool isTrimSettingsModified = SetupTrimBeforeFormattingDisks(stepInfo, fsUtil,
                settings.ShouldFormatWithTrim, ref isOriginalTrimEnabled);

			try
			{
			    // Each pass queries WMI again, and only disks that still report zero partitions
			    // are set up in that pass.
			    for (int enumerationAttempt = 0; enumerationAttempt < DiskFormatAttemptTimes; enumerationAttempt++)
			    {
				stepInfo = "Enumerating disks";
                // Queries every physical disk in the root\CIMV2 namespace; the searcher variable
                // is replaced on each pass, and the finally block disposes the last one.
                searcher = new ManagementObjectSearcher("root\\CIMV2","select * from Win32_DiskDrive");
				ManagementObjectCollection disks = searcher.Get();

                // Index 0 is "a"; these letters build xvd-style device names from SCSI target IDs.
                var letters = new string[]
                                  {
                                      "a", "b", "c", "d", "e", "f", "g", "h", "i", "j", "k", "l", "m",
                                      "n", "o", "p", "q", "r", "s", "t", "u", "v", "w", "x", "y", "z"
                                  };

                // Reset on every pass and incremented before setup, so the first ephemeral disk
                // found in a pass is passed as 1 and is labelled "Temporary Storage 1".
                int numOfEphemeralDrives = 0;
                foreach (ManagementObject disk in disks)
                {
                    LogIt(string.Format("Found Disk Name:{0}; Index:{1}; SizeBytes:{2};", disk["Name"], disk["Index"], disk["Size"]));
                    UInt32 diskId = Convert.ToUInt32(disk["Index"]);
                    // The target ID goes through a 16-bit conversion before widening, so only
                    // values that fit in a short are accepted here.
                    Int32 scsiTargetId = Convert.ToInt16(disk["SCSITargetId"]);
                    Int32 secondaryIndex = scsiTargetId;
                    String rootDrive = "xvd";
                    bool isDiskEphemeral = false;


                    // Device mapping
                    try
                    {
                        // Disk index 0 is always mapped to "/dev/sda1" and is never counted as
                        // ephemeral.
                        if( diskId == 0 )
                        {
                            // OS is on the disk with disk ID 0.
                            SystemDetails.DriveMappings.ModifyDiskIndex( "/dev/sda1", Convert.ToInt16( diskId) );
                        }
                        else
                        {
                            // If the targetID is above 25, we will need to add an additional xvd<letter> drive (i.e. xvdba)
                            if( scsiTargetId > 25 )
                            {
                                // Example: target 27 gives xvdIndex 1 and secondaryIndex 1, so
                                // rootDrive becomes "xvda" and the name is "xvdab"; target 5 skips
                                // this block and gives "xvdf".
                                int xvdIndex = scsiTargetId/26;
                                secondaryIndex = scsiTargetId - ( xvdIndex * 26 );
                                rootDrive += letters[xvdIndex - 1];
                            }

                            string driveLetter = letters[secondaryIndex];

                            SystemDetails.DriveMappings.ModifyDiskIndex(rootDrive + driveLetter, Convert.ToInt16(diskId));
                            // Whether the disk is ephemeral decides both the drive-letter choice
                            // and the "Temporary Storage" label during setup.
                            isDiskEphemeral = SystemDetails.DriveMappings.IsEphemeralDisk(Convert.ToInt16(diskId));
                            if (isDiskEphemeral)
                            {
                                numOfEphemeralDrives++;
                            }
                        }
                    }
                    catch
                    {
                        LogIt("Unable to add disk ID " + diskId + " drive mapping list");
                    }


					LogIt("Checking for partitions");
					stepInfo = "Checking for partitions";
					// WMI's Partitions value is compared as text, so only an exact "0" triggers
					// setup.
					var partitions = disk["Partitions"].ToString();
					LogIt("disk[\"Partitions\"] = " + partitions);

					if (partitions == "0")
					{
						LogIt("Disk " + disk["Name"] + " does not have a partition, so will create one.");
					    // Major version 5 takes the diskpart-then-format.com path; 6 and above do
					    // everything inside the diskpart script; other versions leave the disk
					    // untouched.
					    if (Environment.OSVersion.Version.Major == 5)
					    {
					        SetupDisk2003(disk, ref stepInfo, numOfEphemeralDrives, isDiskEphemeral);
					    }
					    else if (Environment.OSVersion.Version.Major >= 6)
					    {
					        SetupDisk2008(disk, ref stepInfo, numOfEphemeralDrives, isDiskEphemeral);
					    }
					}
				}
			    }
			}
			catch (Exception e)
			{
				LogIt("Exception caught on step: " + stepInfo + Environment.NewLine + e.Message +
				      Environment.NewLine + " at " +
				      e.StackTrace);
			}
			finally
			{
				searcher.Dispose();
			}

			// Restores the TRIM state captured before formatting, using the flag and original
			// value from SetupTrimBeforeFormattingDisks.
			SetupTrimAfterFormattingDisks(stepInfo, fsUtil, isTrimSettingsModified, isOriginalTrimEnabled);

		    LogIt("Initialization finished. Plugin exiting...");
		}

        /// <summary>
        /// - UserData 
        /// - Local File
        /// - Default empty settings 
        /// </summary>
        /// <returns></returns>
        private InitializeDrivesSettings GetSettings()
        {
            // A failure in one source is logged and the next source is tried; only when both
            // sources give nothing do the defaults apply.
            try
            {
                var userData = SystemDetails.UserData;
                if (!string.IsNullOrEmpty(userData))
                {
                    const string tagStart = "<" + InitializeDrivesSettingsTagName + ">";
                    const string tagEnd = "</" + InitializeDrivesSettingsTagName + ">";

                    // The search covers the first start tag and the last end tag, so for
                    // "x<InitializeDrivesSettings>…</InitializeDrivesSettings>y" the extracted
                    // text runs from the opening "<" through the final ">".
                    var start = userData.IndexOf(tagStart, StringComparison.Ordinal);
                    var end = userData.LastIndexOf(tagEnd, StringComparison.Ordinal);

                    if (start >= 0 && end >= 0)
                    {
                        // The length adds tagEnd.Length so the closing tag is included and the
                        // deserializer receives well-formed XML.
                        var drivesSettingXml = userData.Substring(start, (end - start) + tagEnd.Length);
                        // Deserializer errors, such as a missing or unknown SettingsGroup, are
                        // caught below, and the local file is tried next.
                        return deserializer.DeserializeXml(drivesSettingXml);
                    }
                }
            }
            catch( Exception e )
            {
                LogIt(
                    "Failed to read settings from user data, ignoring. " +
                    e.Message + " " + Environment.NewLine + " " + e.StackTrace);
            }

            try
            {
                // The file is read only when user data was empty, had no complete tag pair, or
                // could not be parsed.
                if( File.Exists( SettingsFilePath ) )
                {
                    return deserializer.Deserialize( SettingsFilePath );
                }
            }
            catch( Exception e )
            {
                LogIt(
                    "Failed to read settings at " + SettingsFilePath + ", ignoring. " +
                    e.Message + " " + Environment.NewLine + " " + e.StackTrace);
            }

            // No settings found, do not set up TRIM and DisableInitializeDrives setting
            return InitializeDrivesSettings.GetDefaultSettings();
        }


        /// <summary>
        /// Disable Trim since diskpart and format commands generates high SSD load.  SSD volume size 
        /// grater then 100G might take more then 2 minutes.
        /// This method must be called before the execution of diskpart/format commands.
        /// </summary>
        /// <param name="stepInfo"></param>
        /// <param name="fsUtil"></param>
        /// <param name="isTrimRequested">User specified TRIM settings</param>
        /// <param name="isOriginalTrimEnabled"></param>
        /// <returns></returns>
        private bool SetupTrimBeforeFormattingDisks(string stepInfo, IFsUtil fsUtil, bool? isTrimRequested,
            ref bool? isOriginalTrimEnabled)
	    {
	        // Defaults to false, so when no TRIM preference is given, TRIM is turned off during
	        // formatting.
	        bool shouldEnableTrim = false;
	        bool isTrimSettingsModified = false;

	        try
	        {
	            // If this read fails, isOriginalTrimEnabled stays null and the code below always
	            // tries to apply shouldEnableTrim.
	            isOriginalTrimEnabled = fsUtil.IsTrimEnabled();
	        }
	        catch (Exception ex)
            {
                LogIt(
                    "Failed to get TRIM settings from OS. Ignoring plugin TRIM settings. " +
                    stepInfo + " Error: " + ex.Message + " \r\n " + ex.StackTrace);
	        }

            // Use default false if value is null.
            if(isTrimRequested != null)
	        {
                shouldEnableTrim = (bool)isTrimRequested;
            }

            // If the requested setting equals isOriginalTrimEnabled, then do not modify TRIM setting.
            if ((isOriginalTrimEnabled == null) || (isOriginalTrimEnabled != shouldEnableTrim ) )
            {
                try
                {
                    fsUtil.EnableTrim(shouldEnableTrim);

                    // Only restore TRIM setting later if it has been changed once.
                    isTrimSettingsModified = true;
                    LogIt(shouldEnableTrim ? "Enable TRIM." : "Disable TRIM.");
                }
                catch (Exception ex)
                {
                    LogIt(
                        "Failed to set TRIM settings to OS. Ignoring plugin TRIM settings. " +
                        "To verify settings, use 'fsutil behavior query DisableDeleteNotify' command. " +
                        stepInfo + " Error: " + ex.Message + " \r\n " + ex.StackTrace);
                }
            }

            return isTrimSettingsModified;
	    }

        /// <summary>
        /// Restore the original TRIM setting after all partitioning and formatting are done.
        /// Failures are logged and do not block plugin execution.
        /// 
        /// If TRIM setting is not modified, (isTrimSettingsModified is false),
        /// or if the original TRIM status is undetermined, skip this step.
        /// </summary>
        /// <param name="stepInfo"></param>
        /// <param name="fsUtil"></param>
        /// <param name="isTrimSettingsModified"></param>
        /// <param name="isOriginalTrimEnabled"></param>
        private void SetupTrimAfterFormattingDisks(string stepInfo, IFsUtil fsUtil, bool isTrimSettingsModified,
            bool? isOriginalTrimEnabled)
        {
            if( !isTrimSettingsModified || isOriginalTrimEnabled == null )
			{
				return;
			}

            try
            {
                // Reapplies the value read before formatting; this runs only when a change was
                // made and the original state was known.
                fsUtil.EnableTrim(isOriginalTrimEnabled.Value);
                LogIt(isOriginalTrimEnabled.Value ? "Enable TRIM." : "Disable TRIM.");
            }
            catch (Exception ex)
            {
                LogIt(
                    "Failed to set TRIM settings to OS. To verify settings, use 'fsutil behavior query DisableDeleteNotify' command. " +
                    stepInfo + " Error: " + ex.Message +
                    " \r\n " + ex.StackTrace);
            }
        }

		private void SetupDisk2003(ManagementObject disk, ref string stepInfo, int numOfEphemeralDisks, bool isDiskEphemeral)
		{
			try
			{
				// On this path, diskpart creates and assigns the volume, format.com formats it,
				// and label.exe names it as separate steps.
				stepInfo = "Setting up disk [2003]";

                // Must run before diskpart because it rebuilds commandsForDiskpart for this disk
                // and returns the letter that the later format and label commands target.
                var rootDrive = InitializeDiskCommandStrings2003(disk, numOfEphemeralDisks, isDiskEphemeral);
                var diskIndex = Convert.ToUInt32(disk["Index"]);

                #region Diskpart

				// Create volume
				stepInfo = "Running diskpart";

			    LogIt("Running diskpart...");
                
                string stdError;
                // The whole script is sent once on standard input with no timeout or retry.
                int diskpartReturnCode = Util.RunExternalCommands.RunExternalCmdWithStandardInput("diskpart", commandsForDiskpart, out stdError);

			    if (diskpartReturnCode != SuccessExitCode)
			    {
                    LogIt("Diskpart returned error exit code: " + diskpartReturnCode + " while initializing disk");
			        if (!String.IsNullOrEmpty(stdError))
			        {
                         LogIt("Errors: " + Environment.NewLine + stdError);
			        }
                    // A diskpart failure ends setup for this disk before format, label or the
                    // warning file.
                    return;
			    }

                LogIt("Execution of diskpart succeed");

                #endregion

                #region Format

				// Format the volume
				stepInfo = "Formatting disk...";
				LogIt("Running format...");

			    string stdOut;
			    // Quick NTFS format of the new volume; /Y suppresses the confirmation prompt so
			    // the command can run without user input.
			    string formatCommand = rootDrive + ": /Q /FS:NTFS /Y";
                string formatCommandPath = string.Format("{0}\\format.com", Environment.SystemDirectory);
                // The system directory is read from the environment, so format.com is found under
                // the current Windows system folder.
                int formatReturnCode = Util.RunExternalCommands.RunExternalCmd(formatCommandPath,
			                                              formatCommand, out stdOut);

                if (formatReturnCode != SuccessExitCode)
                {
                    LogIt("Format returned error exit code: " + formatReturnCode + " while initializing disk.");
			        if (!String.IsNullOrEmpty(stdOut))
                    {
                        LogIt("Errors: " + Environment.NewLine + stdOut);
                    }
                }
                else
                {
                    LogIt("Execution of format succeed");
                }

                #endregion

                // This rechecks the mapping by disk index instead of using the isDiskEphemeral
                // argument; labelling and the warning file only happen for ephemeral disks.
                if (SystemDetails.DriveMappings.IsEphemeralDisk(Convert.ToInt16(diskIndex)))
                {
                    // Label the volume as Temporary Storage # on any instance that supports temporary storage volumes
					LogIt("Running label...");
                    // The number is the ephemeral count at the time this disk was reached, for
                    // example "D: Temporary Storage 2" for the second ephemeral disk with letter
                    // D.
                    string labelCommmand = rootDrive + ": Temporary Storage " + numOfEphemeralDisks;

                    string stdError2;
                    int labelReturnCode = Util.RunExternalCommands.RunExternalCmd("label",
                                                  labelCommmand, out stdError2);

                    if (labelReturnCode != SuccessExitCode)
                    {
                        LogIt("Label returned error exit code: " + labelReturnCode + " whlie initializing disk.");
                        if (!String.IsNullOrEmpty(stdError2))
                        {
                            LogIt("Errors: " + Environment.NewLine + stdError2);
                        }
                    }
                    else
                    {
                        LogIt("Execution of label succeed");
                    }

					CreateWarningTextFile(rootDrive);
				}
			}
			catch (Exception e)
			{
				LogIt("Unexpected error occurred while initializing drive: " + e.Message);
			}
		}

		private void SetupDisk2008(ManagementObject disk, ref string stepInfo, int numOfEphemeralDisks, bool isDiskEphemeral)
		{
			try
			{
				// On this path the diskpart script itself formats, labels and assigns the letter,
				// so diskpart is the only external command.
				stepInfo = "Setting up disk [2008]";

                var rootDrive = InitializeDiskCommandStrings2008(disk, numOfEphemeralDisks, isDiskEphemeral);

				// Create volume
				stepInfo = "Running diskpart";

			    string stdError = null;
			    LogIt("Running diskpart...");
			    var diskpartInvokeCounter = 0;
			    var isInitSuccess = false;
			    // Stops after DiskFormatAttemptTimes attempts or the first zero exit code; a
			    // nonzero exit code leads to another attempt.
			    while (diskpartInvokeCounter < DiskFormatAttemptTimes && !isInitSuccess)
			    {
			        diskpartInvokeCounter++;
			        int diskpartReturnCode;
			        try
			        {
			            LogIt("DiskPart will use the following commands : ");
			            foreach (var cmd in commandsForDiskpart) {
							LogIt("Command --> " + cmd);
						}
			            // Each attempt resends the same command list, which starts with "sel disk"
			            // and "clean", so a retry begins again from a selected, clean disk.
			            diskpartReturnCode =
			                Util.RunExternalCommands.RunExternalCmdWithStandardInputWithTimeOutSeconds("diskpart",
                                commandsForDiskpart, out stdError, DiskFormatTimeoutSeconds);
			        }
			        catch (TimeoutException e)
			        {
			            // fail to even start the process
			            if (e.InnerException is TimeoutException)
			            {
			                LogIt(e.Message);
			                break;
			            }

			            // retry if the process controlled by the command fails to response
			            continue;
			        }

			        // The exit code is checked only when the run finished within the timeout;
			        // timed-out attempts skip this check through the catch above.
			        if (diskpartReturnCode != SuccessExitCode)
			        {
			            LogIt("Diskpart returned exit code " + diskpartReturnCode + " while initializing disk.");
			            if (!String.IsNullOrEmpty(stdError))
			            {
			                LogIt("Errors: " + Environment.NewLine + stdError);
			            }
			        }
			        else
			        {
			            isInitSuccess = true;
			        }
			    }

                LogIt("Execution of diskpart succeed");

				// The warning file is written to the returned letter, which can be empty when
				// diskpart chose the letter itself.
				if (isDiskEphemeral)
					CreateWarningTextFile(rootDrive);
			}
			catch (Exception e)
			{
				LogIt("Error while initializing drive: " + e.Message);
			}
		}

        private String InitializeDiskCommandStrings2003(ManagementObject disk, int numOfEphemeralDisks, bool isDiskEphemeral)
        {
            string rootDrive = string.Empty;
            // The WMI disk index selects the disk in diskpart and also determines the fixed drive
            // letter for non-ephemeral disks.
            uint diskIndex = Convert.ToUInt32(disk["Index"]);

            // Must be called first: it replaces the shared list with "sel disk N" and, for large
            // disks, "convert gpt".
            InitializeCommandsForDiskpart(disk);

            commandsForDiskpart.Add("clean");
            commandsForDiskpart.Add("online disk noerr");
            if (isDiskEphemeral)
            {
                // Ephemeral disks take the next free letter from the drive mappings instead of a
                // letter fixed by the index.
                rootDrive = SystemDetails.DriveMappings.GetNextAvailableDriveLetter(false);
            }
            else if (diskIndex < 26)
            {
                // 99 is 'c', so index 1 gives 'd' and 23 gives 'z'; for 24 and 25 the unsigned
                // subtraction wraps, so 24 gives 97 ('a') and 25 gives 98 ('b'). Indexes 26 and
                // above get no letter.
                var diskLetter = (diskIndex > 23 ? diskIndex - 26 : diskIndex) + 99u;
                rootDrive = Convert.ToChar(diskLetter).ToString();
            }
            LogIt("The disk with index " + disk["Index"] + " will be assigned letter " + rootDrive);

            // On this path the volume is a simple volume on a dynamic disk; formatting happens
            // later through format.com.
            commandsForDiskpart.Add("Convert dynamic");
            commandsForDiskpart.Add("Create volume simple");
            commandsForDiskpart.Add("ASSIGN letter=" + rootDrive);
            return rootDrive;
        }

        private String InitializeDiskCommandStrings2008(ManagementObject disk, int numOfEphemeralDisks, bool isDiskEphemeral)
        {
            string rootDrive = string.Empty;
            uint diskIndex = Convert.ToUInt32(disk["Index"]);

            InitializeCommandsForDiskpart(disk);

            // The script order is select disk, optional GPT conversion, clean, bring online, clear
            // read-only, create a primary partition, bring the volume online, format, assign and
            // exit.
            commandsForDiskpart.Add("clean");
            commandsForDiskpart.Add("online disk noerr");
            commandsForDiskpart.Add("attributes disk clear readonly");
            commandsForDiskpart.Add("Create Part Primary");
            commandsForDiskpart.Add("ONLINE VOLUME");
            if (isDiskEphemeral)
            {
                // Ephemeral disks take the next free letter from the drive mappings; other disks
                // use the index-based letter below.
                rootDrive = SystemDetails.DriveMappings.GetNextAvailableDriveLetter(false);
            }
            else if (diskIndex < 26)
            {
                // Same mapping as the 2003 builder: 'c' + index, with indexes 24 and 25 wrapping
                // to 'a' and 'b'.
                var diskLetter = (diskIndex > 23 ? diskIndex - 26 : diskIndex) + 99u;
                rootDrive = Convert.ToChar(diskLetter).ToString();
            }

            LogIt("The disk with index " + disk["Index"] + " will be assigned letter " + rootDrive);
            if (isDiskEphemeral)
            {
                // The label carries the running ephemeral count, for example "Temporary Storage 1"
                // for the first ephemeral disk in the pass.
                commandsForDiskpart.Add("format FS=NTFS LABEL=\"Temporary Storage " + numOfEphemeralDisks + "\" QUICK");
                if (!string.IsNullOrEmpty(rootDrive))
                {
                    commandsForDiskpart.Add("ASSIGN letter=\"" + rootDrive + "\"");
                }
                else
                {
                    // With no letter chosen, plain ASSIGN lets diskpart pick the letter.
                    commandsForDiskpart.Add("ASSIGN");
                }
                commandsForDiskpart.Add("exit");
            }
            else
            {
                // Non-ephemeral disks are formatted without a label; letter assignment follows the
                // same rule as in the ephemeral branch.
                commandsForDiskpart.Add("format FS=NTFS QUICK");
                if (!string.IsNullOrEmpty(rootDrive))
                {
                    commandsForDiskpart.Add("ASSIGN letter=\"" + rootDrive + "\"");
                }
                else
                {
                    commandsForDiskpart.Add("ASSIGN");
                }
                commandsForDiskpart.Add("exit");
            }
            return rootDrive;
        }

        private void CreateWarningTextFile(String drive)
        {
            try
            {
                //Create a warning file
                using (StreamWriter sw = File.CreateText(drive + ":\\Important.txt"))
                {
                    sw.WriteLine("This is an 'Instance Store' disk and is provided at no additional charge.");
                    sw.WriteLine("");
                    sw.WriteLine("*This disk offers increased performance since it is local to the host");
                    sw.WriteLine("*The number of Instance Store disks available to an instance vary by instance type");
                    sw.WriteLine("*DATA ON THIS DRIVE WILL BE LOST IN CASES OF IMPAIRMENT OR STOPPING THE INSTANCE. PLEASE ENSURE THAT ANY IMPORTANT DATA IS BACKED UP FREQUENTLY");
                    sw.WriteLine("");
                    sw.WriteLine("For more information, please refer to: http://docs.example/InstanceStorage.html");
                }
            }
            catch
            {
                LogIt("Unable to create 'Instance Store' warning file on drive");
            }

        }

		/// <summary>
		/// Every message goes through the shared log writer with the plugin prefix so the lines can
		/// be told apart in the common log.
		/// </summary>
		private static void LogIt(String message)
		{
			LogWriter.Instance().WriteToLog("Ec2InitializeDrives: " + message);
		}

        /// <summary>
        /// Builds a three-command diskpart script that lists the disks, selects the given index and
        /// prints its details.
        /// </summary>
        private static List<String> InitializeDiskDetailsCommandStrings(uint diskIndex)
        {

            return new List<String> {
                "list disk",
                "sel disk " + diskIndex,
                "detail disk"
                };            
        }

        /// <summary>
        /// http://technet.microsoft.com/en-us/library/cc766465(WS.10).aspx
        /// 
        /// 
        /// With releases of MBR up to 2006, MBR will only allow up to 4 physical partitions, or 3 physical partitions and 1 extended partition.
        /// With the advent of GPT, Windows can boot off a vol up to 18 exabyte.
        /// </summary>
        private void InitializeCommandsForDiskpart(ManagementObject disk)
        {
            uint diskIndex = Convert.ToUInt32(disk["Index"]);
            long diskSize = Convert.ToInt64(disk["Size"]);
            // A new list is created for each call, so the builders always start from a script that
            // holds only this disk's commands.
            commandsForDiskpart = new List<String>();
            commandsForDiskpart.Add("sel disk " + diskIndex.ToString());

            // Converting to GPT before "clean" and partitioning lets a disk larger than the MBR
            // limit be used at its full size.
            if (diskSize > mbrPartitionLimits)
            {
                commandsForDiskpart.Add("convert gpt");
            }
        }
	}
}
