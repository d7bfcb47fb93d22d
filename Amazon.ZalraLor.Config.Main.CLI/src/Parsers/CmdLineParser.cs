/*
 * Defines every CLI option on a case-insensitive Ec2ConfigCommandLineParser. Each option's
 * callback writes the parsed value into the CliArguments instance passed in by the caller, so that
 * object is the real output. The returned result only tells the caller whether help was shown or
 * errors occurred. On errors the text is logged and the help is shown before returning.
 */
using Amazon.ZalraLor.Config.Main.CLI.Model;
using Fclp;
using log4net;
using log4net.Repository.Hierarchy;
using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Cryptography;

namespace Amazon.ZalraLor.Config.Main.CLI.Parsers
{
    class CmdLineParser
    {
        private readonly ILog log = LogManager.GetLogger(typeof(CmdLineParser));

        public ICommandLineParserResult Parse(string[] args, CliArguments expecedArguments)
        {
            log.Debug("parsing command line arguments");
            // With case-insensitive matching, --Apply-Configuration and --apply-configuration set
            // the same flag.
            var parser = new Ec2ConfigCommandLineParser { IsCaseSensitive = false };

            // The short-and-long-name overload is the base parser's, so no extent is recorded for
            // it, and help text treats it as a top-level, visible option.
            parser.Setup<bool>('a', "apply-configuration")
                .Callback(a => expecedArguments.Apply = a)
                .WithDescription("Apply latest ssm configuration.")
                .SetDefault(false);

            parser.Setup<string>('d', "document-filepath")
                .Callback(d => expecedArguments.DocumentFilePath = d)
                .WithDescription("Submit document file for processing.")
                .SetDefault(string.Empty);

            parser.Setup<bool>('l', "list-documents")
                .Callback(d => expecedArguments.ListDocuments = d)
                .WithDescription("List documents present in local store.")
                .SetDefault(false);

            parser.Setup<string>('s', "submit-document")
                .Callback(name => expecedArguments.SubmitDocumentName = name)
                .WithDescription("Submit documentId that is already present in local store for execution.")
                .SetDefault(string.Empty);

       
            parser.Setup<bool>('r', "list-document-status")
                .Callback(r => expecedArguments.ListResults = r)
                .WithDescription("List document status.")
                .SetDefault(false);

            parser.Setup<string>('o', "document-result")
                .Callback(o => expecedArguments.DisplayResultOfDocumentName = o)
                .WithDescription("Display document result.")
                .SetDefault(string.Empty);

            parser.Setup<bool>('v', "verbose")
                .Callback(r => expecedArguments.Verbose = r)
                .WithDescription("\tverbose on.") //special indent because -v and -version have the same length
                .SetDefault(false);

            // Hidden from BuildHelpText but still parsed, at nesting level 0.
            parser.Setup<bool>("update", true)
                .Callback(u => expecedArguments.Update = u)
                .WithDescription("\tUpdate Ec2Config.")    //special indent to align indentation for sub-commands for --update
                .SetDefault(false);

            // Nesting level 1 marks this as a sub-option of --update for help layout. Because it
            // is also excluded from help, BuildHelpText skips it.
            parser.Setup<string>("version", 1, true)
                .Callback(v => expecedArguments.Version = v)
                .WithDescription("<version number>")
                .SetDefault(string.Empty);

            parser.Setup<bool>("allow-downgrade", 1, true)
                .Callback(f => expecedArguments.AllowDowngrade = f)
                .SetDefault(false);

            parser.Setup<string>("source", 1, true)
                .Callback(l => expecedArguments.Source = l)
                .SetDefault(string.Empty);
                
            // A single string argument binds to the base Setup, because both derived overloads
            // need a second argument. This option therefore gets a default extent and appears in
            // help at level 0.
            parser.Setup<bool>("ec2config-version")
                .Callback(v => expecedArguments.DisplayVersion = v)
                .WithDescription("Display current Ec2Config version.")
                .SetDefault(false);

            // Any of h, help or ? triggers this callback, which logs the custom help text at Info
            // level.
            parser.SetupHelp(new[] { "h", "help", "?" })
                .Callback(text => log.InfoFormat("Usage:{0}{1}", Environment.NewLine, parser.BuildHelpText()));


            // The callbacks registered above run during this call.
            var result = parser.Parse(args);
            if (result.HasErrors)
            {
                log.Error(result.ErrorText);
                parser.HelpOption.ShowHelp(parser.Options);
            }

            return result;
        }
    }
}
