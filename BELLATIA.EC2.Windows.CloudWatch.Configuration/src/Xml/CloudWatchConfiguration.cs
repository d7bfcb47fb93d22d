/*
 * Builds a configuration from XML text. The constructor checks its arguments, parses the document
 * and hands the single engine element to the Xml EngineConfiguration, which reads the poll
 * interval, components and flows. If the text is not well-formed XML, reading is retried once with
 * the embedded default document, and a second XML failure is rethrown.
 */
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using BELLATIA.EC2.Windows.CloudWatch.Interfaces.Configuration;
using Newtonsoft.Json;

namespace BELLATIA.EC2.Windows.CloudWatch.Configuration.Xml
{
    public class CloudWatchConfiguration : ICloudWatchConfiguration
    {
        private const string EngineConfigurationElement = "engine";
        /// <summary>
        /// Fallback engine document used when the supplied text is not well-formed XML. It has a 15
        /// second poll interval and four components: two event log readers, an IIS request log
        /// reader and an uploader with batch size, key, group and stream parameters. Its two flows
        /// route components 1 and 2, then component 3, into component 4.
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

        /// <summary>
        /// Limits the fallback to one attempt per instance; without it, a failure inside the
        /// default document would recurse into ReadConfiguration again.
        /// </summary>
        private bool _usingDefaultConfiguration;
        /// <summary>
        /// Both arguments are required, and an empty string counts as missing. Any exception other
        /// than XmlException raised while reading escapes this constructor.
        /// </summary>
        public CloudWatchConfiguration(string configurationXml, IHostInformation hostInformation)
        {
            if (string.IsNullOrEmpty(configurationXml))
            {
                throw new System.ArgumentNullException("configurationXml");
            }

            if (hostInformation == null)
            {
                throw new System.ArgumentNullException("hostInformation");
            }

            ReadConfiguration(configurationXml);
        }

        private void ReadConfiguration(string configurationXml)
        {
            try
            {
                // Descendants finds engine elements at any depth, and Single requires exactly one.
                // Zero or several throw InvalidOperationException, which is not an XmlException
                // and so gets no fallback.
                var configurationXDocument = XDocument.Parse(configurationXml, LoadOptions.None);
                EngineConfiguration = new EngineConfiguration(configurationXDocument.Descendants(EngineConfigurationElement).Single());
            }
            catch (XmlException)
            {
                // Only malformed XML reaches this branch, such as a truncated file. The flag is
                // set before the recursive call, so a failure in the default document lands in the
                // else branch and is rethrown instead of looping.
                if (!_usingDefaultConfiguration)
                {
                    _usingDefaultConfiguration = true;
                    ReadConfiguration(DefaultEngineConfigurationXml);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Set only by ReadConfiguration. After a successful fallback, it describes the default
        /// document rather than the caller's text.
        /// </summary>
        public IEngineConfiguration EngineConfiguration { get; private set; }

        [JsonIgnore]
        public IHostInformation HostInformation { get; private set; }
    }
}
