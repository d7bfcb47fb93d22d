/*
 * Keeps an in-memory list of bundle states, identified by case-insensitive name plus exact
 * version. The list is read from and written to a JSON file. Load replaces the list from the file.
 * InsertOrUpdateBundleState and PopulateCurrentBundleState first validate the incoming dto against
 * its attribute rules, then look up the matching stored entry. Save writes the list back as
 * indented JSON. Save and those two lookup methods are synchronized on the instance, but Load,
 * LogBundleStates and the BundleStateDtos getter are not, so calls that load or enumerate must not
 * overlap with updates.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;
using Microsoft.Practices.EnterpriseLibrary.Common.Configuration;
using Microsoft.Practices.EnterpriseLibrary.Validation;
using Microsoft.Practices.EnterpriseLibrary.Validation.Validators;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Amazon.ZalraLor.Config.Internal.Model
{
    /// <summary>
    /// Bundle State Store
    /// A simple reading/writing of list of bundles with their state
    /// </summary>
    public class BundleStateDao
    {
        /// <summary>
        /// Logging for this Type.
        /// </summary>
        static readonly ILogger Log = LogFactory.GetLogger(typeof(BundleStateDao));
        /// <summary>
        /// Created once in the constructor from the validation attributes on BundleStateDto, then
        /// reused by both lookup methods.
        /// </summary>
        readonly Validator<BundleStateDto> bundleStateDtoValidator;

        /// <summary>
        /// Latest bundle states
        /// </summary>
        private IList<BundleStateDto> bundleStateDtos;

        /// <summary>
        /// c'tor
        /// </summary>
        public BundleStateDao()
        {
            // Starting with an empty collection lets lookups and Save work before Load, or when no
            // state file exists.
            bundleStateDtos = new Collection<BundleStateDto>();
            // Resolves the factory from the Enterprise Library container, which therefore has to
            // be available when the store is constructed.
            ValidatorFactory validatorFactory = EnterpriseLibraryContainer.Current.GetInstance<ValidatorFactory>();
            bundleStateDtoValidator = validatorFactory.CreateValidator<BundleStateDto>();
        }

        /// <summary>
        /// Bundle store.  List of bundles in the system.
        /// </summary>
        public IEnumerable<BundleStateDto> BundleStateDtos
        {
            get
            {
                // Returns the live list, not a copy, so entries added later by
                // InsertOrUpdateBundleState appear through it.
                return bundleStateDtos;
            }
        }

        /// <summary>
        /// Loads the list of bundles
        /// </summary>
        /// <param name="bundleStateFile"></param>
        public void Load(string bundleStateFile)
        {
            Guard.AgainstEmptyOrWhiteSpace(bundleStateFile, "bundleStateFile");
            // A missing file is not an error; the current list is left as it is, which is empty
            // right after construction.
            if (!File.Exists(bundleStateFile))
            {
                Log.Debug("No knowns bundles exist");
                Log.Debug("Bundle Store is clean");
                return;
            }

            using (StreamReader streamReader = File.OpenText(bundleStateFile))
            {
                JsonSerializer serializer = new JsonSerializer();
                try
                {
                    // The whole list is replaced and earlier in-memory entries are dropped; a null
                    // deserialization result becomes an empty collection.
                    bundleStateDtos = (IList<BundleStateDto>)serializer.Deserialize(
                                                             streamReader, typeof(IList<BundleStateDto>)) ??
                                      new Collection<BundleStateDto>();
                }
                catch (Exception e)
                {
                    Log.Info(string.Format("Bundle store failed to deserialize, possibly corrupt: {0}",bundleStateFile), e);
                    // Rethrown after logging, so the caller sees the original exception and the
                    // list keeps its previous contents.
                    throw;
                }
            }
        }

        /// <summary>
        /// Persists the list of bundles.
        /// </summary>
        /// <param name="bundleStateFile"></param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Save(string bundleStateFile)
        {
            Guard.AgainstEmptyOrWhiteSpace(bundleStateFile, "bundleStateFile");
            var serializer = new JsonSerializer { Formatting = Formatting.Indented };
            string directoryName = Path.GetDirectoryName(bundleStateFile);
            // GetDirectoryName yields an empty string for a bare file name, so a directory is
            // created only when the path has one.
            if (!string.IsNullOrEmpty(directoryName))
            {
                Directory.CreateDirectory(directoryName);
            }
            // With no entries, nothing is written and any existing file keeps its old content,
            // although the directory has already been created above.
            if (BundleStateDtos == null || !BundleStateDtos.Any())
            {
                return;
            }
            try
            {
                // StreamWriter on a path overwrites the file, so the saved list fully replaces
                // what was there.
                using (var sw = new StreamWriter(bundleStateFile))
                {
                    using (var writer = new JsonTextWriter(sw))
                    {
                        serializer.Serialize(writer, BundleStateDtos);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(string.Format("Bundle store failed to serialize to file {0}",bundleStateFile), e);
                throw;
            }
        }

        /// <summary>
        /// Insert or update the bundle state to which ever it is based
        /// on name & version
        /// </summary>
        /// <param name="bundleStateDto"></param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void InsertOrUpdateBundleState(BundleStateDto bundleStateDto)
        {
            Guard.AgainstNull(bundleStateDto, "bundleStateDto");
            ValidationResults validationResults = bundleStateDtoValidator.Validate(bundleStateDto);
            // Results are logged before the check so that each failure message is visible.
            ValidationUtils.ShowValidationResults(validationResults, Log);
            Guard.AgainstFalse(validationResults.IsValid, "bundleStateDto values have failed validation");
            //check if bundle by name and version exists, if not, insert 
            IEnumerable<BundleStateDto> existingBundleStates =
                BundleStateDtos.Where(
                                      p =>
                                         string.Equals(p.Name, bundleStateDto.Name,StringComparison.InvariantCultureIgnoreCase) && Equals(p.Version, bundleStateDto.Version));
            if (!existingBundleStates.Any())
            {
                // The caller's object itself is stored, so later changes the caller makes to it
                // also change the store.
                bundleStateDtos.Add(bundleStateDto);
            }
            else
            {
                //update
                Guard.AreEqual(existingBundleStates.Count(), 1, "Bundle by name and version must be unique ");
                // Only State is copied; the stored entry keeps its own Name casing and Version
                // object.
                existingBundleStates.First().State = bundleStateDto.State;
            }
        }

        /// <summary>
        /// Logs stored bundles
        /// </summary>
        public void LogBundleStates()
        {
            foreach (BundleStateDto name in BundleStateDtos)
            {
                Log.Debug(name.ToString());
            }
        }

        /// <summary>
        /// Populates the current state of the  bundle.
        /// If the bundle is present, its stored state is set on the passed-in dto
        /// Else the dto is default to NOT_PRESENT
        /// </summary>
        /// <param name="bundleStateDto"></param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void PopulateCurrentBundleState(BundleStateDto bundleStateDto)
        {
            Guard.AgainstNull(bundleStateDto, "bundleStateDto");
            ValidationResults validationResults = bundleStateDtoValidator.Validate(bundleStateDto);
            ValidationUtils.ShowValidationResults(validationResults, Log);
            Guard.AgainstFalse(validationResults.IsValid, "bundleStateDto values have failed validation");
            //check if bundle by name and version exists
            IEnumerable<BundleStateDto> existingBundleStates =
                BundleStateDtos.Where(
                                      p =>
                                        string.Equals(p.Name,bundleStateDto.Name,StringComparison.InvariantCultureIgnoreCase) && Equals(p.Version, bundleStateDto.Version));
            if (!existingBundleStates.Any())
            {
                // The caller's dto is changed in place instead of returning a value; no stored
                // match means NotPresent.
                bundleStateDto.State = BundleStateEnum.NotPresent;
            }
            else
            {
                Guard.AreEqual(existingBundleStates.Count(),1, "Bundle by name and version must be unique ");
                // Copies the stored state onto the caller's dto; the stored entry is not modified.
                bundleStateDto.State = existingBundleStates.First().State;
            }
        }
    }

    /// <summary>
    /// The class attribute makes the Enterprise Library validator also call the [SelfValidation]
    /// method below.
    /// </summary>
    [HasSelfValidation]
    public class BundleConfigDto
    {
        /// <summary>
        /// StringEnumConverter reads and writes the action as its name text rather than a number.
        /// </summary>
        [JsonProperty("action", Required = Required.Always)]
        [JsonConverter(typeof (Newtonsoft.Json.Converters.StringEnumConverter))]
        public BundleActionEnum Action { get; set; }

        [JsonProperty("extension", Required = Required.Default)]
        public string Extension { get; set; }

        [JsonProperty("name", Required = Required.Always)]
        [NotNullValidator(ErrorMessage = "Bundle Name cannot be empty")]
        [StringLengthValidator(5,100,MessageTemplate="BundleName must be within [5 , 100] charatcers long.")]
        public string Name { get; set; }

        [JsonProperty("source", Required = Required.Default)]
        public string Source { get; set; }

        [JsonProperty("version", Required = Required.Always)]
        [JsonConverter(typeof (Newtonsoft.Json.Converters.VersionConverter))]
        [NotNullValidator(ErrorMessage = "version cannot be null or empty")]
        public Version Version { get; set; }

        [SelfValidation]
        public void Validate(ValidationResults validationResults)
        {
            // If the results already hold a failure, the version and source checks are skipped, so
            // only the earlier messages are reported.
            if (!validationResults.IsValid)
            {
                return;
            }
            string message;
            if (!ValidationUtils.ValidateVersion(Version, out message))
            {
                validationResults.AddResult(
                                            new ValidationResult(message,
                                                                 this,
                                                                 "Version",
                                                                 null,
                                                                 null));
                // Returning here means the source is not checked when the version has already
                // failed.
                return;
            }
            //if action is uninstall, then skip trying to validate source
            if (!BundleActionEnum.Install.Equals(Action))
            {
                return;
            }
            if (!ValidationUtils.ValidateSource(Source, out message))
            {
                validationResults.AddResult(
                                            new ValidationResult(message,
                                                                 this,
                                                                 "Source",
                                                                 null,
                                                                 null));
            }
        }
    }
}
