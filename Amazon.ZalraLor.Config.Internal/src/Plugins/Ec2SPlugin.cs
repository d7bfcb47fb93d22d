/*
 * Applies a JSON list of bundle configurations to the static bundle repository. Apply parses the
 * list, checks every entry with the Enterprise Library validator before acting on any of them,
 * then wraps each entry in a Bundle and sends it to the repository method that matches its Action.
 * The returned Result starts as Failed, becomes Succeeded with code 0 when every entry is handled,
 * or Error with code 1 and the stack trace when anything throws. BundleRepository must be assigned
 * before Apply runs, and Apply stores its context so Parse and RequestStop can log.
 */
using System;
using System.Collections.Generic;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;
using Amazon.ZalraLor.Config.Internal.Model;
using Amazon.ZalraLor.Config.Internal.Repository;
using Microsoft.Practices.EnterpriseLibrary.Common.Configuration;
using Microsoft.Practices.EnterpriseLibrary.Validation;
using Newtonsoft.Json;
using ResultStatus = Amazon.ZalraLor.Config.Contracts.ResultStatus;

namespace Amazon.ZalraLor.Config.Internal.Plugins
{
    public class Ec2SPlugin : ConfigPlugin
    {
        /// <summary>
        /// Null until Apply has run, so Parse and RequestStop check it before logging.
        /// </summary>
        private PluginApplyContext context;

        public override string FriendlyName
        {
            get { return "bellatia:plugins"; }
        }

        /// <summary>
        /// Static, so every instance shares the same repository; if it is unset, the guard in Apply
        /// throws and Apply returns an Error result.
        /// </summary>
        internal static IBundleRepository BundleRepository { get; set; }

        public override Result Apply(PluginApplyContext applyContext, PluginArgs pluginArgs)
        {
            // Stays Failed only if neither the success path nor the catch block overwrites it.
            var result = new Result {Status = ResultStatus.Failed};
            try
            {
                Guard.AgainstNull(applyContext, "applyContext");
                Guard.AgainstNull(applyContext.Log, "context.Log");
                // These guards throw inside the try block, so a missing argument or repository
                // becomes an Error result instead of an exception to the caller.
                Guard.AgainstNull(pluginArgs, "pluginArgs");
                Guard.AgainstNull(pluginArgs.PluginConfiguration, "pluginArgs.PluginConfiguration");
                Guard.AgainstNull(BundleRepository, "BundleRepository");

                context = applyContext;
                var jsonData = pluginArgs.PluginConfiguration;
                applyContext.Log.Info("Bundle configuration : " + jsonData);

                // An empty JSON array gives an empty list, so both loops are skipped and the
                // result is Succeeded.
                var bundles = Parse(jsonData);
                Guard.AgainstNull(bundles, "bundleConfigDtos");
                var validator = EnterpriseLibraryContainer.Current.GetInstance<ValidatorFactory>().CreateValidator<BundleConfigDto>();
                // Every entry is validated before any repository call, so one invalid entry stops
                // the batch before anything is installed or changed.
                foreach (var bundle in bundles)
                {
                    var validationResults = validator.Validate(bundle);
                    if (!validationResults.IsValid)
                    {
                        foreach (var validationResult in validationResults)
                        {
                            applyContext.Log.Error(string.Format("{0}::{1} {2}", validationResult.Target, validationResult.Key, validationResult.Message));
                        }
                    }
                    // Throws on the first invalid bundle, so the validation errors of later
                    // bundles are never logged.
                    Guard.AgainstFalse(validationResults.IsValid, "Bundle configuration to install has invalid content ");
                }

                // Bundles are applied in list order; if a repository call throws, the remaining
                // bundles are skipped, and those already applied are not undone here.
                foreach (var bundle in bundles)
                {
                    // The config constructor converts the entry to a state DTO and also carries
                    // its Source and Extension.
                    var install = new Bundle(bundle);
                    switch (bundle.Action)
                    {
                        case BundleActionEnum.Install:
                            {
                                BundleRepository.Install(install);
                                break;
                            }
                        case BundleActionEnum.Uninstall:
                            {
                                BundleRepository.Uninstall(install);
                                break;
                            }
                        case BundleActionEnum.Enable:
                            {
                                BundleRepository.Enable(install);
                                break;
                            }
                        case BundleActionEnum.Disable:
                            {
                                BundleRepository.Disable(install);
                                break;
                            }
                        case BundleActionEnum.Clear:
                            {
                                BundleRepository.Clear(install);
                                break;
                            }
                        default:
                            // An action value outside the five handled cases ends the batch with
                            // an Error result.
                            throw new ArgumentOutOfRangeException();
                    }
                }
 
                result.Status = ResultStatus.Succeeded;
                result.ResultCode = 0;
                result.ResultStandardOut = "Bundle installation suceeded";

                applyContext.Log.Info(result.ToString());
            }
            catch (Exception ex)
            {
                result.Status = ResultStatus.Error;
                result.ResultCode = 1;
                // Callers receive the stack trace, not the exception message.
                result.ResultStandardOut = ex.StackTrace;
                applyContext.Log.Error("Failed to configure bundle : ", ex);
            }
            return result;
        }

        /// <summary>
        /// PopulateObject fills the pre-created list, so the JSON must be an array of bundle
        /// objects; a parse failure is logged with the raw JSON, when a context exists, and
        /// rethrown.
        /// </summary>
        public IEnumerable<BundleConfigDto> Parse(string json)
        {
            IList<BundleConfigDto> bundles = new List<BundleConfigDto>();
            try
            {
                JsonConvert.PopulateObject(json, bundles);
            }
            catch (Exception ex)
            {
                if(context != null) { context.Log.Error(string.Format("Unable to populate plugin config passed : {0}", json), ex); }
                throw;
            }
            return bundles;
        }
        /// <summary>
        /// Only logs the request; it does not interrupt an Apply that is in progress.
        /// </summary>
        public override void RequestStop(StopType stopType)
        {
            if (context != null)
            {
                context.Log.Info("Stop Requested");
            }
        }
    }
}
