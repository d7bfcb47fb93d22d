/*
 * Process entry point. It tags log output with a global NDC property, then Init configures logging
 * at most once. Init creates a CliAgent only if none was assigned beforehand, then runs it with
 * the raw arguments. Any exception that escapes is logged and ends the process with exit code 1.
 * Every other path, including a non-admin user or bad arguments, returns normally and exits with
 * code 0.
 */
using Amazon.ZalraLor.Config.Main.CLI.Model;
using Amazon.ZalraLor.Config.Main.CLI.Parsers;
using Amazon.ZalraLor.Config.Main.CLI.Utils;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using System;
using System.Diagnostics;

namespace Amazon.ZalraLor.Config.Main.CLI
{
    class Program
    {
        #region private fields
        private static ILog log = LogManager.GetLogger(typeof(Program));
        #endregion

        #region public properties
        //Entry for setting dependencies before Main is called,  used by unit test project
        public static CliAgent CliAgent { get; set; }
        #endregion

        #region public methods

        public static void Main(string[] args)
        {
            //Set NDC
            log4net.GlobalContext.Properties["NDC"] = "EC2ConfigCLI";


            try
            {
                Init();
                CliAgent.Execute(args);
            }
            catch (Exception e)
            {
                log.ErrorFormat("EC2ConfigCLI agent Failed. ErrorType:{0}, ErrorMessage:{1}", e.GetType(), e.Message);
                Environment.Exit(1);
            }
        }
        #endregion

        #region privates
        private static void Init()
        {
            //Configure logging
            if (!Initialization.Initialized)
            {
                Initialization.Initialize();
            }
            // The logger is fetched again now that log4net has been configured.
            log = LogManager.GetLogger(typeof(Program));
            log.Debug("Initialization completed.");

            //Resolve dependency
            if (CliAgent == null)
            {
                // An agent assigned to the CliAgent property before Main runs is kept.
                CliAgent = new CliAgent();
            }
        }
        #endregion
    }
}
