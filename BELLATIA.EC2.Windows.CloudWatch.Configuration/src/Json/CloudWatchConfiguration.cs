/*
 * Root object of a JSON configuration. Json.NET builds it through its constructor, which receives
 * the engine section as a concrete Json EngineConfiguration, and that engine carries the
 * components and flow strings. Host information is excluded from serialization, so it never
 * round-trips through the JSON text.
 */
using BELLATIA.EC2.Windows.CloudWatch.Interfaces.Configuration;
using Newtonsoft.Json;

namespace BELLATIA.EC2.Windows.CloudWatch.Configuration.Json
{
    public class CloudWatchConfiguration : ICloudWatchConfiguration
    {
        private const string EngineConfigurationElement = "engine";
        /// <summary>
        /// Embedded XML document describing a complete engine: a 15 second poll interval and four
        /// components, namely two event log readers, one IIS request log reader and one uploader
        /// with batch size, key, group and stream parameters. Its two flows route components 1 and
        /// 2 into component 4, then component 3 into component 4.
        /// </summary>
        private const string DefaultEngineConfigurationXml = 
                                    @"<?xml version=""1.0"" encoding=""utf-8""?>
                                                                <cloudWatchConfiguration>
                                                                  <engine pollIntervalSeconds=""15"">
                                                                    <components>
                                                                      <component id=""1"" name=""BELLATIA.EC2.Windows.CloudWatch.EventLogReader"">
                                                                        <parameters>
                                                                          <parameter name=""LogName"" value=""Application""/>
                                                                          <parameter name=""Levels"" value=""1""/>
                                                                        </parameters>
                                                                      </component>
                                                                      <component id=""2"" name=""BELLATIA.EC2.Windows.CloudWatch.EventLogReader"">
                                                                        <parameters>
                                                                          <parameter name=""LogName"" value=""System""/>
                                                                          <parameter name=""Levels"" value=""7""/>
                                                                        </parameters>
                                                                      </component>
                                                                      <component id=""3"" name=""BELLATIA.EC2.Windows.CloudWatch.IisRequestLogReader"">
                                                                        <parameters>
                                                                          <parameter name=""LogDirectoryPath"" value=""C:\Inetpub\Logs\IIS1345""/>
                                                                        </parameters>
                                                                      </component>
                                                                      <component id=""4"" name=""BELLATIA.EC2.Windows.CloudWatch.LogsUploader"">
                                                                        <parameters>
                                                                          <parameter name=""BatchSizeKb"" value=""64""/>
                                                                          <parameter name=""BellatiaAccessKey"" value=""""/>
                                                                          <parameter name=""BellatiaSecretKey"" value=""""/>
                                                                          <parameter name=""LogGroup"" value=""Default-Log-Group""/>
                                                                          <parameter name=""LogStream"" value=""{instanceid}""/>
                                                                        </parameters>
                                                                      </component>
                                                                    </components>
                                                                    <dataFlows>
                                                                      <flow>(1,2),4</flow>
                                                                      <flow>3,4</flow>
                                                                    </dataFlows>
                                                                  </engine>
                                                                </cloudWatchConfiguration>";

        private bool _usingDefaultConfiguration;
        /// <summary>
        /// With only this parameterized public constructor, Json.NET matches the parameter against
        /// the JSON property holding the engine section. A missing section arrives as null, which
        /// HostConfiguration then reports as a CloudwatchConfigurationException.
        /// </summary>
        public CloudWatchConfiguration(EngineConfiguration engineConfiguration)
        {
            EngineConfiguration = engineConfiguration;
        }

        /// <summary>
        /// Typed as the interface and publicly settable, so any IEngineConfiguration can replace
        /// the one supplied at construction.
        /// </summary>
        public IEngineConfiguration EngineConfiguration { get; set; }

        /// <summary>
        /// Marked JsonIgnore, so host details are neither read from nor written to JSON. Nothing in
        /// this class sets it, so it stays null on objects built here.
        /// </summary>
        [JsonIgnore]
        public IHostInformation HostInformation { get; private set; }
    }
}
