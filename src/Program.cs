/*
 * Runs a command-line tool that parses one subcommand from many verb option types and dispatches
 * it to a handler that works on schema files, setting packages or devices, returning a process
 * exit code. Main verifies signatures, loads app settings and builds the shared
 * ConfigurationControl, then parses the arguments. A chain of WithParsed handlers first applies
 * checks that several commands share (log path, model name, network settings file, SNMP community
 * names, EULA agreement) and then runs the matching command. Handlers fail either by returning an
 * exit code or by calling Environment.Exit, often through helpers such as
 * VerifyOptionsAndExitIfNotEnough, ExitIfInvalidOption, SearchDeviceAndExitIfFailed and
 * PostProcess.
 */
using CommandLine;
using CommandLine.Text;
using ConvertSettingLib;
using Umbrella.Common.Data;
using Umbrella.Common.Data.ConfigurationControl;
using Umbrella.Common.Data.Device;
using Umbrella.Common.Data.Deploy;
using Umbrella.Common.Data.Log;
using Umbrella.Common.Data.Result;
using Umbrella.Common.Data.Snmp;
using Umbrella.Common.Deployment;
using Umbrella.Common.Log;
using Umbrella.Common.Util;
using Umbrella.Common.Util.Deploy;
using Umbrella.Common.Util.Http;
using Umbrella.PF.BusinessLogic.Deploy;
using Umbrella.PF.BusinessLogic.Deploy.Mapply;
using Umbrella.PF.BusinessLogic.LightSolution;
using Umbrella.PF.BusinessLogic.Password;
using Umbrella.PF.BusinessLogic.Send;
using Umbrella.PF.BusinessLogic.UsbControl;
using Umbrella.PF.Control.Deploy;
using static Umbrella.PF.Control.Deploy.PhoenixSessionManager;
using Newtonsoft;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Configuration;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SettingCommand
{
    /// <summary>
    /// Every handler is a static method, and state passes between them through static fields that
    /// Main fills in before parsing: logger, configuration, _myAppDir and parserResult. Handlers
    /// rely on Main having set these fields first.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Passed to SettingUtils.GetMyLocalAppDirectory in Main; the directory it yields is where
        /// the EULA agreement marker file is created and looked up.
        /// </summary>
        private const string MY_APP_NAME =
            "SettingCommand";

        /// <summary>
        /// Shared by every command for progress and result lines. The ILogOption handler is
        /// registered first in the parse chain, so when --log-style options give a path, LogPath is
        /// redirected before any command writes to it.
        /// </summary>
        internal static AppLogger logger = new AppLogger();

        // ReSharper disable once InconsistentNaming
        [SuppressMessage("ReSharper", "InconsistentNaming")]
        private const string _appSettingsFile =
            "app_settings.json";

        /// <summary>
        /// Created in Main before parsing, because the option handlers write the network setting
        /// file and SNMP community names into it before the command handler passes it on to device
        /// search, deploy, retrieve and read operations.
        /// </summary>
        internal static ConfigurationControl configuration;

        /// <summary>
        /// Stays null until Main sets it from GetMyLocalAppDirectory. IsEulaAgreed and AgreeEula
        /// combine it with the marker name, so they must not run before that assignment.
        /// </summary>
        private static string _myAppDir;

        /// <summary>
        /// Each name starts with a space because it is matched against the end of the command line
        /// as accumulated so far, so the argument after it is masked. For example, "tool apply
        /// --password abc" accumulates "tool apply --password", which ends with " --password", so
        /// "abc" is logged as "****". The leading space also keeps " --password" from matching the
        /// tail of "--newpassword".
        /// </summary>
        private static readonly String[] SecretOptionNames =
            {
                " --password",
                " --newpassword",
                " --cuilockpassword",
                " --devicepassword",
                " --dkeypassword"
            };

        /// <summary>
        /// Builds the marker file name from a SHA-256 hash of the EULA resource text. Whenever that
        /// text changes the name changes too, so an agreement recorded for an earlier text is no
        /// longer found and the user must agree again.
        /// </summary>
        private static string EULA_AGREED_FILE
        {
            get
            {
                // The hash provider is disposed as soon as the single hash is computed; the
                // property recomputes the hash on every read.
                using (var sha256 = new SHA256CryptoServiceProvider())
                {
                    var hashValue = sha256.ComputeHash(
                                                       Encoding.UTF8.GetBytes(
                                                                              Resources.EULA));
                    // Each hash byte is formatted as lowercase hex with no zero padding and then
                    // concatenated. Byte 0x0A contributes "a" and byte 0xFF contributes "ff", so
                    // the suffix length depends on the hash value, while the same EULA text always
                    // yields the same name.
                    return $"eula_agreed_{hashValue.Select(b => b.ToString("x", System.Globalization.CultureInfo.InvariantCulture))
                                                   .Aggregate((a, b) => a + b)}";
                }
            }
        }

        // ReSharper disable once InconsistentNaming
        private static ParserResult<object> parserResult;

        // ReSharper disable once CyclomaticComplexity
        private static Int32 Main(String[] args)
        {
            // The signature check of the current folder and its subfolders runs before anything
            // else. If it throws for any reason, Main returns UnknownError at once and prints
            // nothing.
            try
            {
                WinVerifyTrustClass.VerifySignatureCurrentFolderAndSubFolder();
            }
            catch (Exception)
            {
                return ExitCode.ToExitCode(
                                           CallbackResult.UnknownError);
            }
            
            // Command handlers overwrite this value. The EULA and license handlers never assign
            // it, so those commands end with Success unless an exception occurs.
            var exitCode = ExitCode.Success;
            
            // Any exception thrown during setup, parsing or a command handler is printed as
            // "Result: Error" with its message and turns into UnknownError. Paths that call
            // Environment.Exit end the process without reaching this catch.
            try
            {
                // TLS設定
                ProtocolSetup.SetTlsVersion();

                SettingUtils.RegisterLicense();
                // Must be set before parsing, because the EULA check registered in the parse chain
                // reads the marker from this directory.
                _myAppDir = SettingUtils.GetMyLocalAppDirectory(
                                                                MY_APP_NAME);
                // Load is asynchronous, and Wait blocks until the settings are read so that
                // SettingDebugger.Setup below sees the loaded Debug section. A load failure
                // surfaces here as an exception and ends in the outer catch.
                var asManager = new AppSettingsManager();
                asManager.Load(
                               GetAppSettingsJsonPath())
                         .Wait();

                SettingDebugger.Setup(
                                      asManager.AppSettings
                                               .Debug);

                // Built before ParseArguments because the option handlers in the chain mutate it
                // before any command uses it.
                configuration = new ConfigurationControl();

                // 使用しないオプションの検査    
                var invalidCommand = ConfigurationManager.AppSettings["InvalidCommand"]?.Split(',');

                // Null when no arguments are given. Contains(null) on the split array is then
                // false, so the check below passes and the parser reports the missing verb.
                var command = args.FirstOrDefault();

                // InvalidCommand in app.config is a comma-separated list compared exactly against
                // the first argument, with no trimming. For the value "pack, unpack", "pack" is
                // rejected but "unpack" is not, because the second entry is " unpack" with a
                // leading space.
                if (invalidCommand != null &&
                    invalidCommand.Contains(
                                            command))
                {
                    Console.WriteLine(Resources.SPECIFYING_AN_INVALID_COMMAND);
                    return ExitCode.ToExitCode(
                                               AppLayerResult.InvalidOptionParsed);
                }

                // The parser picks one of the listed verb types from the arguments. The result is
                // kept in a static field because Usage and ManageCertificate.Execute read it
                // later.
                parserResult = Parser.Default
                                     .ParseArguments(
                                                     args,
                                                     typeof(MergeSchemaOptions),
                                                     typeof(ConvertSettingOptions),
                                                     typeof(ExportProfileCommandOptions),
                                                     typeof(ApplyCommandOptions),
                                                     typeof(MapplyCommandOptions),
                                                     typeof(ApplyMupCommandOptions),
                                                     typeof(ConfirmMupCommandOptions),
                                                     typeof(RetrieveCommandOptions),
                                                     typeof(ActivateCommandOptions),
                                                     typeof(ListActiveFuncCommandOptions),
                                                     typeof(MlistActiveFuncCommandOption),
                                                     typeof(ListFilterCommandOptions),
                                                     typeof(ManageCertificateCommandOptions),
                                                     typeof(SetPasswordCommandOption),
                                                     typeof(MsetPasswordCommandOption),
                                                     typeof(PackCommandOptions),
                                                     typeof(UnpackCommandOptions),
                                                     typeof(DkeyCreateCommandOptions),
                                                     typeof(SendCommandOptions),
                                                     typeof(ReadCommandOptions),
                                                     typeof(CpSendCommandOptions),
                                                     typeof(CustomUILockCommandOptions),
                                                     typeof(CustomUIUnlockCommandOptions),
                                                     typeof(EulaOptions),
                                                     typeof(LicenseOptions));

                // Every WithParsed handler runs, in registration order, whenever the parsed object
                // is assignable to its type parameter, so the shared option checks run before the
                // command itself. Apply, ListActiveFunc and SetPassword pass their options to
                // Mapply, MlistActiveFunc and MsetPassword, so those option types are subtypes.
                // The Mapply, MlistActiveFunc and MsetPassword handlers therefore test for the
                // subtype and keep the exitCode already set, so the command does not run twice.
                parserResult.WithParsed<ILogOption>(option =>
                    {
                        // An empty or missing log path leaves the logger on its default target.
                        var logPath = option.LogPath;
                        if (!String.IsNullOrEmpty(logPath))
                        {
                            // The parent folder is created when it does not exist, so a log path
                            // in a new directory is accepted. Directory is asserted non-null
                            // because a FileInfo built from a file path has a parent.
                            var logFileInfo = new FileInfo(logPath);
                            if (!logFileInfo.Directory!
                                            .Exists)
                            {
                                logFileInfo.Directory
                                           .Create();
                            }

                            logger.LogPath = logPath;
                        }

                        // Echoes the full command line with a timestamp, masking the value that
                        // follows any secret option. Aggregate seeds with the first argument (the
                        // executable), and each step may replace b with "****" before joining it
                        // to the string accumulated so far.
                        logger.WriteLine(
                                         $@"[{DateTime.Now}] {Environment.GetCommandLineArgs()
                                                                         .Aggregate((a,
                                                                                     b) =>
                                                                                    {
                                                                                        SecretOptionNames.ForEach(
                                                                                                      s =>
                                                                                                      {
                                                                                                          if (a.EndsWith(
                                                                                                                  s,
                                                                                                                  StringComparison.InvariantCultureIgnoreCase))
                                                                                                          {
                                                                                                              b = "****";
                                                                                                          }
                                                                                                      });

                                                                                        return $"{a} {b}";
                                                                                    })}");
                    })
                              .WithParsed<DeviceIdentificationOption>(option =>
                               {
                                   // A model name of one or two characters is rejected and ends
                                   // the process, for example "AB". Names left null or empty skip
                                   // the check.
                                   if (!String.IsNullOrEmpty(option.ModelName) && option.ModelName.Length < 3)
                                   {
                                       Console.WriteLine(Resources.MODEL_NAME_ERROR);
                                       Environment.Exit(ExitCode.ToExitCode(AppLayerResult.InvalidOptionParsed));
                                   }
                               })
                              .WithParsed<INetworkSettingPathOption>(option =>
                              {
                                  // The network setting file, when given, must exist and must load
                                  // into the shared configuration. Either failure exits the
                                  // process before the command runs.
                                  if (option.NetworkSettingPath != null)
                                  {
                                      var networkSettingPath = option.NetworkSettingPath;
                                      if (!File.Exists(networkSettingPath))
                                      {
                                          Console.WriteLine(
                                                            Resources.SPECIFIED_NETWORKSETTINGPATH_DOES_NOT_EXIST);
                                          Environment.Exit(
                                                           ExitCode.ToExitCode(
                                                                               CallbackResult
                                                                                  .InvalidArgument));
                                      }
                                      // GetFileForMdt loads the file into the shared configuration
                                      // and returns a nonzero value on failure, which maps to
                                      // FailedLoadCollectionFile.
                                      if (configuration.GetFileForMdt(networkSettingPath) != 0)
                                      {
                                          Console.WriteLine(
                                                            Resources.FAILED_TO_READ_THE_NETWORK_SETTING_FILE);
                                          Environment.Exit(
                                                            ExitCode.ToExitCode(
                                                                                AppLayerResult
                                                                                   .FailedLoadCollectionFile));
                                      }
                                  }
                              })
                              .WithParsed<ICommunityNameGetAndSetOption>(option =>
                               {
                                   // The SNMPv1 read and write community names are written into
                                   // the shared SNMP section only when their options are given, so
                                   // each one is changed on its own without clearing the other.
                                   if (option.CommunityNameGet != null)
                                   {
                                       ConfigurationPropertySetHelper.CheckAndSet(configuration.SectionSnmp, s => s.Snmpv1ReadCommunityName, option.CommunityNameGet);
                                   }

                                   if (option.CommunityNameSet != null)
                                   {
                                       ConfigurationPropertySetHelper.CheckAndSet(configuration.SectionSnmp, s => s.Snmpv1WriteCommunityName, option.CommunityNameSet);
                                   }
                               })
                              .WithParsed<INeedEulaAgreed>(_ =>
                               {
                                   // When "eula" appears in the InvalidCommand list, the agreement
                                   // requirement is skipped for every command that needs it,
                                   // because the eula verb itself would then be unusable.
                                   if (invalidCommand != null &&
                                       invalidCommand.Contains(
                                                               "eula"))
                                   {
                                       return;
                                   }

                                   // Commands that implement INeedEulaAgreed end with
                                   // EulaNotAgreed unless the marker file for the current EULA
                                   // text exists in the app directory.
                                   if (!IsEulaAgreed())
                                   {
                                       Console.WriteLine(
                                                         Resources.EULA_AGREE_REQUIRED);
                                       Environment.Exit(
                                                        ExitCode.ToExitCode(
                                                                            AppLayerResult
                                                                               .EulaNotAgreed));
                                   }
                               })
                              .WithParsed<MergeSchemaOptions>(options =>
                                   { exitCode = MergeSchema(options); })
                              .WithParsed<ConvertSettingOptions>(options =>
                                   { exitCode = ConvertSetting(options); })
                              .WithParsed<ExportProfileCommandOptions>(options =>
                                   { exitCode = ExportProfile.Execute(options); })
                              .WithParsed<ApplyCommandOptions>(options =>
                                   { exitCode = Apply(options); })
                              .WithParsed<MapplyCommandOptions>(options =>
                                   { exitCode = options is ApplyCommandOptions ? exitCode : Mapply(options); })
                              .WithParsed<ApplyMupCommandOptions>(options =>
                                   { exitCode = ApplyMup.Execute(options); })
                              .WithParsed<ConfirmMupCommandOptions>(options =>
                                   { exitCode = ConfirmMup.Execute(options); })
                              .WithParsed<RetrieveCommandOptions>(options =>
                                   { exitCode = Retrieve(options); })
                              .WithParsed<ActivateCommandOptions>(options =>
                                   { exitCode = Activate.Execute(options); })
                              .WithParsed<ListActiveFuncCommandOptions>(options =>
                                   { exitCode = ListActiveFunc(options); })
                              .WithParsed<MlistActiveFuncCommandOption>(options =>
                                   { exitCode = options is ListActiveFuncCommandOptions ? exitCode : MlistActiveFunc(options); })
                              .WithParsed<ListFilterCommandOptions>(options =>
                                   { exitCode = ListFilter.Execute(options); })
                              .WithParsed<ManageCertificateCommandOptions>(options =>
                                   { exitCode = ManageCertificate.Execute(options, parserResult); })
                              .WithParsed<SetPasswordCommandOption>(options =>
                                   { exitCode = SetPassword(options); })
                              .WithParsed<MsetPasswordCommandOption>(options =>
                                   { exitCode = options is SetPasswordCommandOption ? exitCode : MsetPassword(options); })
                              .WithParsed<PackCommandOptions>(options =>
                                   { exitCode = Pack(options); })
                              .WithParsed<UnpackCommandOptions>(options =>
                                   { exitCode = Unpack(options); })
                              .WithParsed<DkeyCreateCommandOptions>(options =>
                                   { exitCode = DkeyCreate(options); })
                              .WithParsed<SendCommandOptions>(options =>
                                   { exitCode = Send.Execute(options); })
                              .WithParsed<ReadCommandOptions>(options =>
                                   { exitCode = Read(options); })
                              .WithParsed<CpSendCommandOptions>(options =>
                                   { exitCode = CpSend.Execute(options); })
                              .WithParsed<CustomUILockUnlockCommandOptions>(options =>
                                   { exitCode = CuiLockUnlock.Execute(options); })
                              .WithParsed<EulaOptions>(options =>
                                   { Eula(options); })
                              .WithParsed<LicenseOptions>(_ =>
                                   { Console.WriteLine(Resources.LICENSE); })
                              .WithNotParsed(options =>
                               {
                                   // Requests for help or the version are reported as NoError,
                                   // while any other parse failure returns InvalidOptionParsed.
                                   // The parser library prints the help or error text itself.
                                   exitCode = options.IsVersion() || options.IsHelp()
                                                ? ExitCode.ToExitCode(AppLayerResult.NoError)
                                                : ExitCode.ToExitCode(AppLayerResult.InvalidOptionParsed);
                               });
            }
            catch (Exception e)
            {
                Console.WriteLine(
                                  $@"Result: Error {e.Message}");

                return ExitCode.ToExitCode(
                                           CallbackResult
                                              .UnknownError);
            }

            return exitCode;
        }

        /// <summary>
        /// Built on each read from the stored parse result, so it is meaningful only after
        /// ParseArguments has run in Main.
        /// </summary>
        private static String Usage => HelpText.AutoBuild(parserResult, h => h, e => e);

        /// <summary>
        /// Merges a main JSON schema with one or more sub-schemas and writes the result. The checks
        /// run in a fixed order: required options, file existence, .json extensions, JSON parsing,
        /// then the merge, so the first problem found decides the exit code.
        /// </summary>
        private static Int32 MergeSchema(
            MergeSchemaOptions mergeSchemaOptions)
        {
            var mainSchemaPath = mergeSchemaOptions.MainSchemaPath;
            if (String.IsNullOrEmpty(mainSchemaPath))
            {
                Console.WriteLine(
                                  Resources.YOU_MUST_SPECIFY_A_MAIN_SCHEMA_FILE);
                Console.WriteLine(
                                  Usage);
                return ExitCode.ToExitCode(
                                           AppLayerResult.InvalidOptionParsed);
            }

            // The sub-schema option holds one or more paths joined by commas, checked only for
            // being non-empty here and split further below.
            var subSchemaPath = mergeSchemaOptions.SubSchemaPath;
            if (String.IsNullOrEmpty(subSchemaPath))
            {
                Console.WriteLine(
                                  Resources.YOU_MUST_SPECIFY_SUB_SCHEMA_FILES);
                Console.WriteLine(
                                  Usage);
                return ExitCode.ToExitCode(
                                           AppLayerResult.InvalidOptionParsed);
            }

            var outputFilePath = mergeSchemaOptions.OutputFilePath;
            if (String.IsNullOrEmpty(outputFilePath))
            {
                Console.WriteLine(
                                  Resources.YOU_MUST_SPECIFY_AN_OUTPUT_FILE);
                Console.WriteLine(
                                  Usage);
                return ExitCode.ToExitCode(
                                           AppLayerResult.InvalidOptionParsed);
            }

            // Only the main schema is checked here; the sub-schema paths are split and checked one
            // by one below.
            if (!File.Exists(mainSchemaPath))
            {
                Console.WriteLine(
                                  Resources.SPECIFIED_MAIN_SCHEMA_DOES_NOT_EXIST);
                Console.WriteLine(
                                  Usage);
                return ExitCode.ToExitCode(
                                           CallbackResult.InvalidArgument);
            }

            // Entries are not trimmed, so "a.json, b.json" yields " b.json" with a leading space
            // as the second path. That path is then checked for existence exactly as given.
            var subSchemaPaths = subSchemaPath.Split(
                                                     ',').ToList();

            foreach (var s in subSchemaPaths)
            {
                if (!File.Exists(s))
                {
                    Console.WriteLine(
                                      Resources.SPECIFIED_SUB_SCHEMA_DOES_NOT_EXIST);
                    Console.WriteLine(
                                      Usage);
                    return ExitCode.ToExitCode(
                                               CallbackResult.InvalidArgument);
                }
            }

            // The extension test ignores case, so "MAIN.JSON" is accepted.
            if (!Path.GetExtension(mainSchemaPath)
                     .Equals(".json", StringComparison.InvariantCultureIgnoreCase))
            {
                Console.WriteLine(
                                  Resources.SPECIFY_JSON_FILE_FOR_MAIN_SCHEMA);
                Console.WriteLine(
                                  Usage);

                return ExitCode.ToExitCode(
                                           AppLayerResult.InvalidOptionParsed);
            }

            foreach (var s in subSchemaPaths)
            {
                if (!Path.GetExtension(s)
                         .Equals(".json", StringComparison.InvariantCultureIgnoreCase))
                {
                    Console.WriteLine(
                                      Resources.SPECIFY_JSON_FILE_FOR_SUB_SCHEMA);
                    Console.WriteLine(
                                      Usage);

                    return ExitCode.ToExitCode(
                                               AppLayerResult.InvalidOptionParsed);
                }
            }

            var mainSchemaJson = File.ReadAllText(
                                                  mainSchemaPath);

            JObject mainSchemaJObject = null;
            var subSchemaJObjectList = new List<JObject>();
            // Only JsonReaderException maps to MergeSchemaSchemaParseError. An I/O error while
            // reading a sub-schema is not caught here and reaches Main's catch as UnknownError.
            try
            {
                mainSchemaJObject = JsonUtil.ParseToJObjectWoTimeZoneConversion(
                                                                                mainSchemaJson);

                foreach (var s in subSchemaPaths)
                {
                    subSchemaJObjectList.Add(
                                             JsonUtil.ParseToJObjectWoTimeZoneConversion(
                                                                                         File.ReadAllText(
                                                                                                          s)));
                }
            }
            catch (JsonReaderException)
            {
                Console.WriteLine(
                                  Resources.PARSE_ERROR);
                return ExitCode.ToExitCode(
                                           AppLayerResult.MergeSchemaSchemaParseError);
            }

            // mergedSchema is the same object as mainSchemaJObject, not a copy. Each merge changes
            // the main schema in place, and the next loop pass reads schema_revision from the
            // already merged object.
            var mergedSchema = mainSchemaJObject;

            try
            {
                foreach (var jObject in subSchemaJObjectList)
                {
                    // Re-read on every pass from the main object as merged so far. A missing token
                    // makes ToObject throw, and the catch below turns that into MergeSchemaError.
                    var schemaRevision =
                        mainSchemaJObject.SelectToken("properties.attributes.properties.schema_revision.default")
                                         .ToObject<Int32>();
                    // The minimum main-schema revision required by this sub-schema is read from
                    // the first item of its sub_schema_infomation array. For example, with main
                    // revision 5, a sub-schema whose minimum is 4 or 5 is merged and one whose
                    // minimum is 6 is skipped, with no message.
                    var minimumRevision =
                        jObject.SelectToken("properties.attributes.properties.sub_schema_infomation.items[0].properties.minimum_revision.default")
                               .ToObject<Int32>();

                    // 対象のスキーマのマージしてよいメイン側のスキーマの最小リビジョン番号がサブスキーマファイルのリビジョン番号より大きい場合はマージしない
                    if (schemaRevision >= minimumRevision)
                    {
                        // A clone is edited so that the parsed sub-schema object stays unchanged
                        // while minimum_revision is removed from what gets merged.
                        var subSchemaClone = jObject.DeepClone();
                        // マージ後に残っていても支障ないがややこしいので削除しておく
                        subSchemaClone.SelectToken(
                                                   "properties.attributes.properties.sub_schema_infomation.items[0].properties.minimum_revision")
                                      .Parent.Remove();
                        // Union array handling appends array items that are not already present,
                        // so sub-schema entries are added to the main arrays without duplicating
                        // equal items.
                        mergedSchema.Merge(subSchemaClone,
                                           new JsonMergeSettings
                                           {
                                               MergeArrayHandling = MergeArrayHandling.Union
                                           });
                    }
                }
            }
            catch
            {
                // Catches every exception from the merge loop, including missing tokens and failed
                // integer conversions, and reports them all as MergeSchemaError.
                Console.WriteLine(
                                  Resources.FAILED_TO_MERGE_SCHEMA_FILES);
                return ExitCode.ToExitCode(
                                           AppLayerResult.MergeSchemaError);
            }

            // The output folder is created when needed before writing; the merged schema is
            // written as indented JSON text by JObject.ToString.
            Umbrella.PF.BusinessLogic.Deploy.Mapply.Util.MakeSureFolderPath(
                                      outputFilePath);

            FileUtil.WriteAllText(
                                  path: outputFilePath,
                                  contents: mergedSchema.ToString());

            return ExitCode.Success;
        }

        /// <summary>
        /// Converts a setting file to a target schema revision. A .json source is converted
        /// directly. A .dpk or .edpk source is unpacked, its first .json entry is converted, and
        /// the package is rebuilt at the destination.
        /// </summary>
        private static Int32 ConvertSetting(
            ConvertSettingOptions convertSettingOptions)
        {
            var src = convertSettingOptions.Source;

            if (String.IsNullOrEmpty(src))
            {
                Console.WriteLine(
                                  Resources.YOU_MUST_SPECIFY_A_SOURCE_FILE);
                Console.WriteLine(
                                  Usage);
                return ExitCode.ToExitCode(
                                           AppLayerResult.InvalidOptionParsed);
            }

            var dst = convertSettingOptions.Destination;

            if (String.IsNullOrEmpty(dst))
            {
                Console.WriteLine(
                                  Resources.YOU_MUST_SPECIFY_A_DESTINATION_FILE);
                Console.WriteLine(
                                  Usage);
                return ExitCode.ToExitCode(
                                           AppLayerResult.InvalidOptionParsed);
            }

            // Existence is checked before the extension, so a missing file with a wrong extension
            // reports SPECIFIED_SOURCE_DOES_NOT_EXIST.
            if (!File.Exists(src))
            {
                Console.WriteLine(
                                  Resources.SPECIFIED_SOURCE_DOES_NOT_EXIST);
                Console.WriteLine(
                                  Usage);
                return ExitCode.ToExitCode(
                                           CallbackResult.InvalidArgument);
            }

            // Upper-cased so that the comparisons below ignore case; a source named "a.Dpk" takes
            // the package branch.
            var extension = Path.GetExtension(src)
                                .ToUpperInvariant();

            if (extension != ".JSON" &&
                extension != ".DPK" &&
                extension != ".EDPK")
            {
                Console.WriteLine(
                                  Resources.SPECIFY_FILE_FOR_SOURCE);
                Console.WriteLine(
                                  Usage);

                return ExitCode.ToExitCode(
                                           AppLayerResult.InvalidOptionParsed);
            }

            // A version of 0 means no version was given and selects the highest schema revision
            // known to SettingUtils; any other value is passed to the converter as is.
            var version = convertSettingOptions.Version == 0
                            ? SettingUtils.GetSchemaRevisionMax()
                            : convertSettingOptions.Version;
            var password = convertSettingOptions.Password;

            // Creates the destination folder before either branch, so it exists even when the
            // conversion later fails.
            Umbrella.PF.BusinessLogic.Deploy.Mapply.Util.MakeSureFolderPath(
                                      dst);

            if (extension == ".JSON")
            {
                logger.WriteLine(
                                 @"State: Started",
                                 withTimeStamp: true);

                // The converter returns a result code and the converted text. A negative code
                // means failure, and then nothing is written to the destination.
                var (result, convertedJson) = SettingVersionConverter.ConvertSetting(
                                                                             File.ReadAllText(
                                                                                              src),
                                                                             version);

                if (result < 0)
                {
                    logger.WriteLine(
                                     @"Result: Error",
                                     withTimeStamp: true);
                    return ExitCode.ToExitCode(
                                               AppLayerResult
                                                  .FailedSchemaConvert);
                }

                // The JSON branch writes to the destination path exactly as given, unlike the
                // package branch, which replaces the extension.
                FileUtil.WriteAllText(
                                      dst,
                                      convertedJson);

                logger.WriteLine(
                                 @"Result: Done",
                                 withTimeStamp: true);
                return ExitCode.Success;
            }

            if (extension == ".DPK" ||
                extension == ".EDPK")
            {
                logger.WriteLine(
                                 @"State: Started",
                                 withTimeStamp: true);

                // Each failure below first sets a specific exit code and then throws a plain
                // Exception. The local catch only logs "Result: Error", and the method returns
                // whatever code was set last, or UnknownError if the failure came from an
                // unexpected exception.
                var exitCode = ExitCode.ToExitCode(CallbackResult.UnknownError);
                try
                {
                    logger.WriteLine(
                                     @"Unpack: Started",
                                     withTimeStamp: true);

                    var inputFileInfo = new FileInfo(
                                                     src);

                    if (!inputFileInfo.Exists)
                    {
                        logger.WriteLine(
                                         @"Unpack: Make sure the file you want exists: "
                                       + inputFileInfo.FullName,
                                         withTimeStamp: true);
                        exitCode = ExitCode.ToExitCode(
                                                       CallbackResult.InvalidArgument);
                        throw new Exception();
                    }

                    FilePackager.EncryptInfo encryptInfo = null;
                    // Without a password the package is read unencrypted. With one, DPK_PLAIN plus
                    // that password is used both to extract here and to rebuild below.
                    if (!String.IsNullOrEmpty(password))
                    {
                        encryptInfo = new(
                                          FilePackager.Model.DPK_PLAIN)
                        {
                            Password = password
                        };
                    }

                    // SettingFileData built from the source FileInfo only supplies the raw bytes;
                    // extraction returns one SettingFileData per package entry.
                    var settingFileDatas = FilePackager.ExtractDpkData(
                                                                       new SettingFileData(
                                                                                           inputFileInfo,
                                                                                           null,
                                                                                           null).Contents,
                                                                       encryptInfo);

                    // A null or empty entry list is treated as a wrong password and mapped to
                    // ExCipherErrorPackageExtraction.
                    if (settingFileDatas is not {Count: > 0})
                    {
                        logger.WriteLine(
                                         @"Unpack: Package extraction error. Make sure you specified the correct password.",
                                         withTimeStamp: true);
                        exitCode = ExitCode.ToExitCode(
                                                       CallbackResult.ExCipherErrorPackageExtraction);
                        throw new Exception();
                    }

                    var unpackResult = true;
                    // The loop stops at the first entry whose Exists is false, and that turns the
                    // whole extraction into FailedExtractArchiveFile.
                    foreach (var settingFileData in settingFileDatas)
                    {
                        if (!settingFileData.Exists)
                        {
                            unpackResult = false;
                            break;
                        }
                    }

                    if (!unpackResult)
                    {
                        logger.WriteLine(
                                         @"Unpack: Cannot extract the package file.",
                                         withTimeStamp: true);
                        exitCode = ExitCode.ToExitCode(
                                                       AppLayerResult.FailedExtractArchiveFile);
                        throw new Exception();
                    }

                    logger.WriteLine(
                                     @"Unpack: Finished",
                                     withTimeStamp: true);

                    // convert
                    logger.WriteLine(
                                     @"Convert: Started",
                                     withTimeStamp: true);

                    SettingFileData specificSettingFileData = null;
                    // Only the first entry whose name ends in .json, in any case, is converted;
                    // all other entries go into the new package unchanged.
                    foreach (var settingFileData in settingFileDatas)
                    {
                        if (settingFileData.Name.EndsWith(
                                                           ".JSON",
                                                           StringComparison.InvariantCultureIgnoreCase))
                        {
                            specificSettingFileData = settingFileData;
                            break;
                        }
                    }

                    var (result, convertedJson) = SettingVersionConverter.ConvertSetting(
                                                                                 specificSettingFileData.ReadAllText(),
                                                                                 version);

                    if (result < 0)
                    {
                        logger.WriteLine(
                                         @"Convert: Cannot convert the setting file.",
                                         withTimeStamp: true);
                        exitCode = ExitCode.ToExitCode(
                                                       AppLayerResult.FailedSchemaConvert);
                        throw new Exception();
                    }

                    // The converted text replaces that entry's data in memory, so the rebuilt
                    // package carries the converted JSON under the same entry name.
                    specificSettingFileData.SetStringData(
                                                          convertedJson);

                    logger.WriteLine(
                                     @"Convert: Finished",
                                     withTimeStamp: true);
                    logger.WriteLine(
                                     @"Pack: Started",
                                     withTimeStamp: true);

                    foreach (var settingFileData in settingFileDatas)
                    {
                        if (!settingFileData.Exists)
                        {
                            logger.WriteLine(
                                             @"Pack: Make sure the file you want exists: "
                                           + settingFileData.FullName,
                                             withTimeStamp: true);
                            exitCode = ExitCode.ToExitCode(
                                                           CallbackResult.InvalidArgument);
                            throw new Exception();
                        }
                    }

                    // The destination extension is replaced: the file name without extension gets
                    // ".edpk" when a password is set and ".dpk" otherwise. For example,
                    // destination "out\a.json" with a password becomes "out\a.edpk", not
                    // "out\a.json".
                    var outputFileInfo = new FileInfo(
                                                      dst);

                    var fileName = Path.GetFileNameWithoutExtension(
                                                                    outputFileInfo.FullName);

                    var outputDir = outputFileInfo.Directory;
                    var destination = new StringBuilder();
                    destination.Append(
                                       fileName);

                    if (!String.IsNullOrEmpty(password))
                    {
                        // Rebuilt from the same password, so the new package is encrypted the same
                        // way the source was read.
                        encryptInfo = new(
                                          FilePackager.Model.DPK_PLAIN)
                        {
                            Password = password
                        };

                        destination.Append(
                                           ".edpk");
                    }
                    else
                    {
                        destination.Append(
                                           ".dpk");
                    }

                    // When the destination has no parent directory, an empty string is combined
                    // instead, giving a bare file name relative to the current directory.
                    var filename = Path.Combine(
                                                outputDir?.FullName ?? String.Empty,
                                                destination.ToString());

                    FileUtil.WriteAllBytes(
                                           filename,
                                           FilePackager.ArchiveToDpkData(
                                                                         settingFileDatas,
                                                                         encryptInfo));

                    // Success is judged only by the output file existing after the write; the
                    // package content is not read back.
                    if (!File.Exists(
                                     filename))
                    {
                        logger.WriteLine(
                                         @"Pack: Cannot create the package file.",
                                         withTimeStamp: true);
                        exitCode = ExitCode.ToExitCode(
                                                       AppLayerResult
                                                          .FailedCreateArchiveFile);
                        throw new Exception();
                    }

                    logger.WriteLine(
                                     @"Pack: The package file was created.: "
                                   + filename,
                                     withTimeStamp: true);
                    logger.WriteLine(
                                     @"Pack: Finished",
                                     withTimeStamp: true);
                    logger.WriteLine(
                                     @"Result: Done",
                                     withTimeStamp: true);
                    exitCode = ExitCode.Success;
                }
                catch (Exception)
                {
                    // Logs only the overall error; the step that failed has already logged its own
                    // message before throwing.
                    logger.WriteLine(
                                     @"Result: Error",
                                     withTimeStamp: true);
                }

                return exitCode;
            }
            
            return ExitCode.Success;
        }

        /// <summary>
        /// Takes a predicate and the message to show when it is false. On failure the message is
        /// framed by dash lines of the same length and followed by the usage text, and the process
        /// exits with InvalidOptionParsed. Callers pass several pairs through ForEach, so checks
        /// run in order and the first failure wins.
        /// </summary>
        internal static void VerifyOptionsAndExitIfNotEnough(
            (Func<Boolean> verifyBooleanFunc, String errMsg) verifyFuncAndErrMsgPair)
        {
            if (verifyFuncAndErrMsgPair.verifyBooleanFunc())
            {
                return;
            }
            // For a 30-character message the bar is 30 dashes, so the frame matches the message
            // width.
            var bar = new String(
                                 '-',
                                 verifyFuncAndErrMsgPair.errMsg.Length);
            Console.WriteLine(
                              bar);
            Console.WriteLine(
                              verifyFuncAndErrMsgPair.errMsg);
            Console.WriteLine(
                              bar);
            Console.WriteLine(
                              Usage);
            Environment.Exit(
                             ExitCode.ToExitCode(
                                                 AppLayerResult
                                                    .InvalidOptionParsed));
        }

        /// <summary>
        /// Runs the option's own validation. On failure it logs the message, adds the usage text
        /// only for InvalidOptionParsed, and exits with the returned result code, so callers
        /// continue only with valid options.
        /// </summary>
        internal static void ExitIfInvalidOption(IMultiCommonOptionExceptResultFilePath option)
        {
            var (isValid, errMsg, resultCode) = option.IsValid();
            if (isValid)
            {
                return;
            }

            logger.WriteLine(
                             errMsg,
                             withTimeStamp: true);

            if (resultCode == AppLayerResult.InvalidOptionParsed)
            {
                logger.WriteLine(
                                 Usage,
                                 withTimeStamp: true);
            }

            Environment.Exit(
                             ExitCode.ToExitCode(
                                                 resultCode));
        }

        /// <summary>
        /// Finds the device named by the identification options and returns it together with
        /// whether it came from a cache. The process exits instead of returning when no device is
        /// found or when the device is barred from these operations, so callers always get a usable
        /// device.
        /// </summary>
        internal static (DeviceData device, Boolean fromCache) SearchDeviceAndExitIfFailed(
            DeviceIdentificationOption options, ConfigurationControl configuration)
        {
            // Blocks on the asynchronous search with .Result, so the calling command waits here
            // until the search finishes.
            var (device, fromCache) =
                new DeviceDataCreator()
                   .SearchDeviceAsync(options, configuration)
                   .Result;
            if (device == null)
            {
                logger.WriteLine(
                                 @"Make sure the device is connected.",
                                 withTimeStamp: true);
                Environment.Exit(
                                 ExitCode.ToExitCode(
                                                     CallbackResult.NotFoundSpecifiedDevice));
            }

            // Devices that support ODM-type deployment or whose model type is ConfigurationControl
            // are passed to PostProcess with ProhibitedOperationBecauseConfigurationControl.
            // Because that result is not Success, PostProcess ends the process.
            if (device.IsSupportOdmTypeDeployment ||
                device.ModelType == ModelType.ConfigurationControl)
            {
                PostProcess(
                            new()
                            {
                                ClientId = device.ClientId,
                                MachineId = device.MachineId,
                                Result = CallbackResult
                                   .ProhibitedOperationBecauseConfigurationControl
                            });
            }

            return (device, fromCache);
        }

        /// <summary>
        /// Logs a result line and ends the process with the result's exit code whenever the result
        /// is not Success. Callers therefore continue after this call only on success, and any code
        /// after PostProcess runs only for successful operations.
        /// </summary>
        internal static void PostProcess(
            UmbrellaCallbackResult result, String message = null)
        {
            if (String.IsNullOrEmpty(message))
            {
                // Without an explicit message, the text is derived from the result code through
                // McommonProfile.ConvertResultToMessage.
                message = McommonProfile.ConvertResultToMessage(result.Result);
            }

            logger.WriteLine(
                             $@"Result: {message}",
                             withTimeStamp: true);
            if (result.Result != CallbackResult.Success)
            {
                logger.WriteLine(
                                 @"errors:",
                                 withTimeStamp: true);
                logger.WriteLine(
                                 @"  machineId: " + result.MachineId + @", message: " + message,
                                 withTimeStamp: true);
                // For deploy results, each detail line from ToErrorDetails is logged indented
                // under the machine id line before the process exits.
                if (result is DeployResult deployResult)
                {
                    deployResult.ToErrorDetails()
                                .ToList().ForEach(s => logger.WriteLine(
                               @"    " + s,
                               withTimeStamp: true));
                }

                Environment.Exit(ExitCode.ToExitCode(result
                                                        .Result));
            }
        }

        /// <summary>
        /// Builds deploy options from the shared sub-options: the port is SSL when ForceHttps is
        /// set and unsecured otherwise. Only apply-type options add verification and conversion
        /// settings; retrieve-type options get just the port.
        /// </summary>
        public static DeployOptions GetDeployOptions(IDeploySubOptions option)
        {
            var deployOptions = new DeployOptions
            {
                Port = option.ForceHttps ? DeployOptions.CommunicationPort.SSL : DeployOptions.CommunicationPort.Unsecured
            };

            if (option is IApplyCommonOption applyCommandOption)
            {
                // SkipValidate is copied only for the single-device apply options; the
                // profile-based mapply options leave it at its default.
                if (option is ApplyCommandOptions applyOption)
                {
                    deployOptions.SkipValidate = applyOption.SkipValidate;
                }

                deployOptions.SkipVerify = applyCommandOption.SkipVerify;
                // Each table path becomes a new object only when given, and stays null otherwise.
                // The format is always JSON, and IgnorePjlConvertError follows the option.
                deployOptions.ConvertOptions = new()
                {
                    Schema = applyCommandOption.SchemaPath == null ? null : new (applyCommandOption.SchemaPath),
                    PjlTable = applyCommandOption.PjlTablePath == null ? null : new (applyCommandOption.PjlTablePath),
                    EnumTable = applyCommandOption.EnumTablePath == null ? null : new (applyCommandOption.EnumTablePath),
                    
                    // エンコードはツールで指定するのなくなり、暗黙的に固定に決まる
                    Format = DeployOptions.ConvertSettingOptions.SettingFormat.Json,
                    IgnorePjlConvertError = applyCommandOption.IgnorePjlError
                };
            }

            return deployOptions;
        }

        /// <summary>
        /// Applies one setting file to one device. When a profile is given, the whole request is
        /// handled by Mapply instead. Otherwise the target, the file, the optional tables, the
        /// extension, the password, the device and the file content are checked in that order
        /// before deploying.
        /// </summary>
        private static Int32 Apply(
            ApplyCommandOptions applyCommandOption)
        {
            // プロファイルが指定された場合の処理
            if (applyCommandOption.IsSpecifyingProfile())
            {
                // ApplyCommandOptions is passed as MapplyCommandOptions, so profile-based apply
                // runs the same code path as the mapply command.
                return Mapply(applyCommandOption);
            }

            // 対象デバイスが指定されていない場合の処理
            if (!applyCommandOption.IsSpecifyingTargetDevice())
            {
                Console.WriteLine(Resources.YOU_MUST_SPECIFY_A_TARGET_DEVICE_OR_PROFILE);
                Console.WriteLine(Usage);
                return ExitCode.ToExitCode(AppLayerResult.InvalidOptionParsed);
            }

            // 設定ファイルが指定されていない場合の処理
            if (!applyCommandOption.IsSpecifyingSettingFile())
            {
                Console.WriteLine(Resources.YOU_MUST_SPECIFY_A_SETTINGS_FILE);
                Console.WriteLine(Usage);
                return ExitCode.ToExitCode(AppLayerResult.InvalidOptionParsed);
            }

            // Table files are checked only when given; the first failing check prints its message
            // and usage and returns its own code.
            if (applyCommandOption.PjlTablePath != null)
            {
                var (result, message, resultCode) = IsValidPjlTablePath(applyCommandOption.PjlTablePath);
                if (!result)
                {
                    Console.WriteLine(message);
                    Console.WriteLine(Usage);
                    return resultCode;
                }
            }

            if (applyCommandOption.EnumTablePath != null)
            {
                var (result, message, resultCode) = IsValidEnumTablePath(applyCommandOption.EnumTablePath);
                if (!result)
                {
                    Console.WriteLine(message);
                    Console.WriteLine(Usage);
                    return resultCode;
                }
            }

            // Accepts .json, .dpk and .edpk in any case. A file with no extension gets an empty
            // string here and is rejected with ExFileMgmtMissingMandatoryArgument.
            var extension = Path.GetExtension(applyCommandOption.FilePath);

            if (!extension.Equals(".json",
                                  StringComparison.InvariantCultureIgnoreCase) &&
                !extension.Equals(".dpk",
                                  StringComparison.InvariantCultureIgnoreCase) &&
                !extension.Equals(".edpk",
                                  StringComparison.InvariantCultureIgnoreCase))
            {
                Console.WriteLine(Resources.YOU_MUST_SPECIFY_A_SETTINGS_FILE);
                return ExitCode.ToExitCode(CallbackResult.ExFileMgmtMissingMandatoryArgument);
            }

            // An .edpk needs either a password or a deploy key file; with neither, the command
            // stops before any device search.
            var isAnEdpk = extension.Equals(".edpk",
                                            StringComparison.InvariantCultureIgnoreCase);

            // 適用設定ファイル指定
            // -------------------------------------------------------
            if (isAnEdpk &&
                applyCommandOption.Password == null &&
                applyCommandOption.DkeyFilePath == null)
            {
                Console.WriteLine(Resources.MAKE_SURE_YOU_SPECIFIED_THE_CORRECT_PASSWORD);
                Console.WriteLine(Usage);
                return ExitCode.ToExitCode(AppLayerResult.InvalidOptionParsed);
            }

            // Only a file reference is created here; the deploy reads the contents itself.
            var settingFileData = new SettingFileData(
                                                      new(applyCommandOption.FilePath),
                                                      null,
                                                      null);

            var communicationMode = SettingCommunicationMode.Standard;
            // DeployKey.Open may return null; each use below falls back to the command-line
            // password.
            var deployKey = DeployKey.Open(applyCommandOption);

            // A deploy key opened for an .edpk must carry an EDPK password, because that password
            // decrypts the package in place of --password.
            if (isAnEdpk &&
                deployKey is not null &&
                deployKey.EdpkPassword == null)
            {
                Console.WriteLine(Resources.THE_SPECIFIED_DEPLOY_KEY_FILE_DID_NOT_HAVE_AN_EDPK_PASSWORD);
                return ExitCode.ToExitCode(AppLayerResult.InvalidOptionParsed);
            }

            // Exits the process when the device is missing or barred, so the code below always has
            // a device.
            var (device, fromCache) = SearchDeviceAndExitIfFailed(applyCommandOption, configuration);

            // The deploy key's device password is written into the device object and also passed
            // to DeployAsync below, overriding --password.
            if (deployKey is not null)
            {
                device.DevicePassword = deployKey.DevicePassword;
            }

            // The file must decode to JSON whose attributes.software_id equals "pns_firmware". The
            // EDPK password, or --password, is used to open packages. A file that cannot be read
            // or parsed fails this check too.
            if (!IsPnsSettingFile(applyCommandOption.FilePath, deployKey?.EdpkPassword ?? applyCommandOption.Password))
            {
                Console.WriteLine(Resources.YOU_MUST_SPECIFY_A_SETTINGS_FILE);
                return ExitCode.ToExitCode(CallbackResult.ExFileMgmtMissingMandatoryArgument);
            }

            // 以下のオプションが指定されているときは指定した設定ファイルを直接出力する
            DeploySpecifiedFileOutput(applyCommandOption.FilePath,
                                      "apply_specified_file.bin",
                                      device);

            // The token is never cancelled here, but DeployAsync requires one.
            using var cancellationTokenSource = new CancellationTokenSource();

            // The session maintainer stays alive for the whole deploy and is disposed when the
            // block ends.
            using (new PhoenixSessionManagerMaintainer(communicationMode))
            {
                // Deploys to a one-device list and blocks on the task, taking the first and only
                // result. Each progress callback logs a State line. The same fallback, deploy key
                // first and then --password, serves as both the device password and the EDPK
                // password.
                var deployResult = new Deploy().DeployAsync(
                                                            umbrellaCallbackResult =>
                                                                logger.WriteLine(
                                                                                 $@"State: {umbrellaCallbackResult.Result.ToString()}",
                                                                                 withTimeStamp: true),
                                                            new List<DeviceData>
                                                            {
                                                                device
                                                            },
                                                            deployKey?.DevicePassword ??
                                                            applyCommandOption.Password,
                                                            settingFileData,
                                                            configuration,
                                                            cancellationTokenSource.Token,
                                                            fromCache: fromCache,
                                                            deployKey?.EdpkPassword ??
                                                            applyCommandOption.Password,
                                                            deployOptions: GetDeployOptions(applyCommandOption)
                                                           ).Result[
                                                                0
                                                               ];

                // Exits with the deploy's code on any failure, logging the error details; Success
                // is returned below only when the deploy succeeded.
                PostProcess(deployResult);
            }

            return ExitCode.Success;
        }

        /// <summary>
        /// Applies settings to many devices listed in a profile (CSV-style collection file). Its
        /// steps run in order: table checks, sub-option checks, profile loading and validation,
        /// profile creation, result file preparation, removal of invalid rows, optional copying of
        /// intermediate files, and execution. Each failure before execution returns its own exit
        /// code.
        /// </summary>
        private static Int32 Mapply(MapplyCommandOptions mapplyCommandOption)
        {
            // Unlike Apply, failures here go to the logger rather than the console, together with
            // the usage text.
            if (mapplyCommandOption.PjlTablePath != null)
            {
                var (result, message, resultCode) = IsValidPjlTablePath(mapplyCommandOption.PjlTablePath);
                if (!result)
                {
                    logger.WriteLine(message, withTimeStamp: true);
                    logger.WriteLine(Usage, withTimeStamp: true);
                    return resultCode;
                }
            }

            if (mapplyCommandOption.EnumTablePath != null)
            {
                var (result, message, resultCode) = IsValidEnumTablePath(mapplyCommandOption.EnumTablePath);
                if (!result)
                {
                    logger.WriteLine(message, withTimeStamp: true);
                    logger.WriteLine(Usage, withTimeStamp: true);
                    return resultCode;
                }
            }

            // Assigned inside the using block so the result is read before the manager is
            // disposed.
            bool hasError;

            using (var mapplyManager = new MapplyManager())
            {
                // Sub-option validation is static and runs before any profile is opened; usage is
                // added only for InvalidOptionParsed.
                var (isValidSubOptions, errMsg, resultCode) =
                    MapplyManager.IsValidSubOptions(mapplyCommandOption);
                if (!isValidSubOptions)
                {
                    logger.WriteLine(errMsg, withTimeStamp: true);
                    if (resultCode == AppLayerResult.InvalidOptionParsed)
                    {
                        logger.WriteLine(Usage, withTimeStamp: true);
                    }
                    return ExitCode.ToExitCode(resultCode);
                }

                MapplyProfileManager mapplyProfileManager;
                // Any exception while opening or parsing the profile, including a bad CSV
                // delimiter value, maps to OpenCollectionFileFailure.
                try
                {
                    mapplyProfileManager = new MapplyProfileManager
                        (mapplyCommandOption, CsvDelims.ConvertSubOptionValueToCsvDelimiter(mapplyCommandOption.CsvDelimiter));
                }
                catch (Exception)
                {
                    return ExitCode.ToExitCode(AppLayerResult.OpenCollectionFileFailure);
                }

                // Validates the profile as a whole against the options before individual profiles
                // are created.
                var(isValidProfile, message) = mapplyProfileManager.IsValidProfile(mapplyCommandOption);
                if (!isValidProfile)
                {
                    logger.WriteLine(message, withTimeStamp: true);
                    return ExitCode.ToExitCode(AppLayerResult.InvalidCollectionFile);
                }

                // A null profile list means creation failed, and errorMessage explains why.
                var (mcommonProfiles, errorMessage) =
                    mapplyProfileManager.CreateProfiles();
                
                if (mcommonProfiles == null)
                {
                    logger.WriteLine(errorMessage, withTimeStamp: true);
                    return ExitCode.ToExitCode(AppLayerResult.InvalidCollectionFile);
                }

                // The as-cast yields null for any element that is not a MapplyProfile rather than
                // throwing.
                var mapplyProfiles = mcommonProfiles.Select((p) => p as MapplyProfile).ToList();

                // mapply結果ファイルの準備とか
                var(resultFileOk, messages) =
                    mapplyManager.PrepareResultFile(mapplyCommandOption, mapplyProfileManager.GetProfileHeaders());
                // The result file must be prepared before invalid rows are removed, because
                // rejected rows are recorded there, as the message below points out.
                if (!resultFileOk)
                {
                    messages.ForEach(m => logger.WriteLine(m, withTimeStamp: true));
                    return ExitCode.ToExitCode(AppLayerResult.InvalidOptionParsed);
                }

                // プロファイル内の不正値点検
                var validMapplyProfiles = mapplyManager.RemoveInValidProfiles(mapplyProfiles);
                // When every row is invalid, nothing is deployed and the details are left in the
                // result file.
                if (validMapplyProfiles.Count == 0)
                {
                    logger.WriteLine("There is no valid data in the profile you specified.\nSee the result file.", withTimeStamp: true);
                    return ExitCode.ToExitCode(AppLayerResult.InvalidCollectionFile);
                }

                // With an output directory, each distinct file the valid profiles use is copied
                // there first; any copy failure lists the failed files and stops before deploying.
                if (mapplyCommandOption.OutputDirPath != null)
                {
                    var (outputDirCreateSuccess, failFiles) =
                        mapplyManager.CopyUniqueFileToOutputDir(validMapplyProfiles, mapplyCommandOption.OutputDirPath);
                    if (!outputDirCreateSuccess)
                    {
                        logger.WriteLine("Fail to create Intermediate file. Make sure you specified correct directory path.", withTimeStamp: true);
                        failFiles.ForEach(s => logger.WriteLine(s, withTimeStamp: true));
                        return ExitCode.ToExitCode(AppLayerResult.InvalidCollectionFile);
                    }
                }

                // メイン実行
                if (!mapplyCommandOption.CreateFileOnly)
                {
                    // CreateFileOnly stops after preparing files and skips the deploy; HasError
                    // still reflects the earlier steps.
                    mapplyManager.Execute(validMapplyProfiles, GetDeployOptions(mapplyCommandOption), configuration);
                }

                hasError = mapplyManager.HasError;
            }

            logger.WriteLine("Result: " + (hasError ? "Error" : "Done"), withTimeStamp: true);

            // Per-device errors do not fail the command outright; they return
            // ProcessedInMapplyMode, and a clean run returns NoError.
            return ExitCode.ToExitCode(hasError
                                        ? AppLayerResult.ProcessedInMapplyMode
                                        : AppLayerResult.NoError);
        }

        /// <summary>
        /// Reads settings from one device into a .dpk, .edpk, .ldpk or .eldpk file. With --file,
        /// the given setting file is sent as a retrieve profile. Without it, the device's settings
        /// are fetched directly. Target device and output path are required first.
        /// </summary>
        private static Int32 Retrieve(
            RetrieveCommandOptions retrieveOption)
        {
            // 対象デバイスが指定されていない場合の処理
            new[]
            {
                ((Func<Boolean>)(() => 
                    retrieveOption.IsSpecifyingTargetDevice()),
                 "You must specify a target device."),
                ((Func<Boolean>)(() => retrieveOption.OutputFilePath != null),
                 @"No output option set. Specify an output path using the --output option.")
            }.ToList().ForEach(e => VerifyOptionsAndExitIfNotEnough(e));

            // Path.GetExtension returns null for a null path, so the input-file checks below run
            // only when --file is given.
            var extension = Path.GetExtension(retrieveOption.FilePath);

            if (extension is not null)
            {
                if (!extension.Equals(
                                      ".json",
                                      StringComparison.InvariantCultureIgnoreCase) &&
                    !extension.Equals(
                                      ".dpk",
                                      StringComparison.InvariantCultureIgnoreCase) &&
                    !extension.Equals(
                                      ".edpk",
                                      StringComparison.InvariantCultureIgnoreCase))
                {
                    Console.WriteLine(
                                      Resources.YOU_MUST_SPECIFY_A_SETTINGS_FILE);
                    return ExitCode.ToExitCode(
                                               CallbackResult
                                                  .ExFileMgmtMissingMandatoryArgument);
                }

                // Same content check as Apply, with --password used to open an encrypted package.
                if (!IsPnsSettingFile(retrieveOption.FilePath, retrieveOption.Password))
                {
                    Console.WriteLine(Resources.YOU_MUST_SPECIFY_A_SETTINGS_FILE);
                    return ExitCode.ToExitCode(CallbackResult.ExFileMgmtMissingMandatoryArgument);
                }
            }

            // Upper-cased for comparison, so "OUT.Dpk" passes; the lower-case form is reused below
            // for the saved name.
            var outputExtension = Path.GetExtension(
                                             retrieveOption.OutputFilePath)
                                .ToUpperInvariant();
            if (outputExtension != ".DPK" &&
                outputExtension != ".EDPK" &&
                outputExtension != ".LDPK" &&
                outputExtension != ".ELDPK"
            )
            {
                logger.WriteLine(
                                 @"Specify the file whose extension is .dpk or .edpk for --output.",
                                 withTimeStamp: true);
                return ExitCode.ToExitCode(
                                           AppLayerResult.InvalidOptionParsed);
            }

            var communicationMode = SettingCommunicationMode.Standard;

            // Exits the process when the device is missing or barred.
            var (device, fromCache) = SearchDeviceAndExitIfFailed(retrieveOption, configuration);

            // 以下のオプションが指定されているときは指定した設定ファイルを直接出力する
            DeploySpecifiedFileOutput(retrieveOption.FilePath,
                                      "retrieve_specified_file.bin",
                                      device);

            // Keeps everything before the last dot and appends the lower-cased extension. For
            // example, "D:\backup\Dev1.EDPK" is saved as "D:\backup\Dev1.edpk".
            var outputFilePath = retrieveOption.OutputFilePath?.Substring(
                                                                          0,
                                                                          retrieveOption.OutputFilePath.LastIndexOf(
                                                                                                                    '.')) +
                                 outputExtension.ToLowerInvariant();

            using var cancellationTokenSource = new CancellationTokenSource();

            using (new PhoenixSessionManagerMaintainer(communicationMode))
            {
                var deploy = new Deploy();

                // Progress callback shared by both retrieve branches; it logs the State of each
                // callback and ignores the partial retrieve result.
                Action<(UmbrellaCallbackResult umbrellaCallbackResult, RetrieveResult retrieveResult)>
                    action = p => logger.WriteLine(
                                          $@"State: {p.umbrellaCallbackResult.Result.ToString()}",
                                          withTimeStamp: true);

                var deployOptions = GetDeployOptions(retrieveOption);

                if (retrieveOption.FilePath != null)
                {
                    // The output goes to a file at the absolute form of the computed path; the
                    // empty string and false are passed as shown to the OutputFileInfo
                    // constructor.
                    var outputFileInfo = new DeviceRetrieveProfile.OutputFileInfo(
                                                                                  DeviceRetrieveProfile.OutputFileInfo
                                                                                                       .DestinationType
                                                                                                       .File,
                                                                                  Path.GetFullPath(
                                                                                                   outputFilePath),
                                                                                  String.Empty,
                                                                                  false);

                    // Pairs the device with the --file setting file and the password; the password
                    // is used as given, including null.
                    var deviceRetrieveProfile = new DeviceRetrieveProfile(
                                                                          device,
                                                                          new(
                                                                              new(retrieveOption.FilePath),
                                                                              null,
                                                                              null),
                                                                          outputFileInfo,
                                                                          retrieveOption.Password);

                    // An existing output file is deleted before retrieving, so a leftover file
                    // cannot be taken for the new result.
                    if (File.Exists(outputFilePath))
                    {
                        File.Delete(outputFilePath);
                    }

                    // Runs a single-profile retrieve and blocks on it, taking the only result.
                    var umbrellaCallbackResult = deploy.RetrieveAsync(
                                                                     action,
                                                                     new List<DeviceRetrieveProfile>
                                                                     {
                                                                         deviceRetrieveProfile
                                                                     },
                                                                     configuration,
                                                                     cancellationTokenSource.Token,
                                                                     fromCache: fromCache,
                                                                     retrieveOptions: deployOptions
                                                                    ).Result[
                                                                         0
                                                                        ];

                    // Exits on failure, so the status write and the saved-path message below
                    // happen only on success.
                    PostProcess(umbrellaCallbackResult);

                    if (umbrellaCallbackResult.Result != CallbackResult.NotFoundSpecifiedDevice)
                    {
                        // Writes an ElectronicConfirmation status record for the device through
                        // PjlUtil.
                        PjlUtil.ExecuteWriteStatus(
                                                   deviceRetrieveProfile.Device,
                                                   LogCategory.ElectronicConfirmation);
                    }
                }
                else
                {
                    // The overload without a profile takes the destination type and path directly
                    // and sends the password as the PJL password.
                    var umbrellaCallbackResult = deploy.RetrieveAsync(
                                                                     action,
                                                                     new List<DeviceData>
                                                                     {
                                                                         device
                                                                     },
                                                                     DeviceRetrieveProfile
                                                                        .OutputFileInfo
                                                                        .DestinationType.File,
                                                                     outputFilePath,
                                                                     configuration,
                                                                     cancellationTokenSource.Token,
                                                                     fromCache: fromCache,
                                                                     retrieveOptions: deployOptions,
                                                                     pjlPassword: retrieveOption.Password
                                                                    ).Result[
                                                                         0
                                                                        ];

                    PostProcess(umbrellaCallbackResult);

                    if (umbrellaCallbackResult.Result != CallbackResult.NotFoundSpecifiedDevice)
                    {
                        PjlUtil.ExecuteWriteStatus(
                                                   device,
                                                   LogCategory.ElectronicConfirmation);
                    }
                }
            }
            
            // Reported only when both branches returned from PostProcess, which means the retrieve
            // succeeded.
            logger.WriteLine(
                             @"The retrieved file was saved to: " + outputFilePath,
                             withTimeStamp: true);

            return ExitCode.Success;
        }

        /// <summary>
        /// ファイルが mApply 設定ファイルかを検査する
        /// </summary>
        internal static Boolean IsPnsSettingFile(String filePath, String password)
        {
            // The extension is null only for a null path, which is treated as not a setting file.
            var extension = Path.GetExtension(filePath);

            if (extension == null)
            {
                return false;
            }

            // Every failure while reading, decrypting or parsing returns false instead of
            // throwing, so a wrong password looks the same as the wrong kind of file.
            try
            {
                var pnsValueJsonText = String.Empty;

                if (extension.Equals(".json",
                                     StringComparison.InvariantCultureIgnoreCase))
                {
                    pnsValueJsonText = File.ReadAllText(filePath);
                }
                else
                {
                    // Any non-JSON extension is treated as a package; only .edpk gets the
                    // password, and .dpk is read without one.
                    FilePackager.EncryptInfo encryptInfo = null;

                    if (extension.Equals(".edpk",
                                         StringComparison.InvariantCultureIgnoreCase))
                    {
                        encryptInfo = new(FilePackager.Model.DPK_PLAIN)
                        {
                            Password = password
                        };
                    }

                    // Only the first package entry is inspected, whatever its name.
                    var settingFileData = FilePackager.ExtractDpkData(File.ReadAllBytes(filePath),
                                                                      encryptInfo)
                                                      .FirstOrDefault();

                    // With no entries the text stays empty, and IsPnsJson returns false because
                    // parsing an empty string throws.
                    if (settingFileData is not null)
                    {
                        pnsValueJsonText = Encoding.UTF8.GetString(settingFileData.Contents);
                    }
                }

                // Delegates the content test so that plain JSON and package contents are judged
                // the same way.
                return IsPnsJson(pnsValueJsonText);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// mApply 設定ファイルかを検査する
        /// </summary>
        private static Boolean IsPnsJson(String json)
        {
            try
            {
                // True only when attributes.software_id is exactly the string "pns_firmware". A
                // missing attributes object gives null, which compares false, and text that is not
                // a JSON object throws and returns false.
                return (String)JObject.Parse(json!)["attributes"]?["software_id"] == "pns_firmware";
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Shows the light-solution functions activated on one device. When a profile is given, the
        /// request goes to MlistActiveFunc instead.
        /// </summary>
        private static Int32 ListActiveFunc(
            ListActiveFuncCommandOptions listActiveFuncOption)
        {
            if (listActiveFuncOption.IsSpecifyingProfile())
            {
                return MlistActiveFunc(listActiveFuncOption);
            }

            VerifyOptionsAndExitIfNotEnough((() =>
                                                                 listActiveFuncOption
                                                                    .IsSpecifyingTargetDevice(),
                                             @"You must specify a target device or profile."));

            // The cache flag is not needed here because the function query takes only the device
            // list and configuration.
            var (device, _) = SearchDeviceAndExitIfFailed(listActiveFuncOption, configuration);

            // Blocks on the query; isSucceeded reports whether the query worked, and devices holds
            // the updated device records.
            var (isSucceeded, devices) = GetLightSolutionMain()
               .GetActivatedLightSolutionFunction(new List<DeviceData> { device }, configuration)
               .Result;

            // Prints the first device's activated functions, or NO_FUNCTIONS_ACTIVATED when that
            // value is null. Nothing is printed when the query failed or returned no devices.
            if (isSucceeded && devices.Any())
            {
                logger.WriteLine(devices[0].ActivatedFunctions ?? Resources.NO_FUNCTIONS_ACTIVATED,
                                 withTimeStamp: true);
            }

            // A failed query is reported as CheckSumError, and PostProcess then exits with that
            // code.
            PostProcess(
                        new()
                        {
                            Result = isSucceeded ? CallbackResult.Success : CallbackResult.CheckSumError,
                            MachineId = device.MachineId
                        });

            return ExitCode.Success;
        }

        /// <summary>
        /// 複数機種の様々な機能の一括有効/無効化
        /// </summary>
        private static Int32 MlistActiveFunc(MlistActiveFuncCommandOption option)
        {
            // Exits before any file is opened when the options are invalid.
            ExitIfInvalidOption(option);

            MlistActiveFuncProfileManager profileManager;

            try
            {
                // Opens the profile with its own password and delimiter; any exception maps to
                // OpenCollectionFileFailure.
                profileManager = new MlistActiveFuncProfileManager
                (option.ProfileFilePath, option.ProfilePassword,
                 CsvDelims.ConvertSubOptionValueToCsvDelimiter(option.CsvDelimiter));
            }
            catch (Exception)
            {
                return ExitCode.ToExitCode(AppLayerResult.OpenCollectionFileFailure);
            }

            // Unlike the other profile managers, this one validates without the command options.
            var (isValidProfile, message) = profileManager.IsValidProfile();
            if (!isValidProfile)
            {
                logger.WriteLine(message, withTimeStamp: true);
                return ExitCode.ToExitCode(AppLayerResult.InvalidCollectionFile);
            }

            var (mcommonProfiles, errorMessage) = profileManager.CreateProfiles();
            if (mcommonProfiles == null)
            {
                logger.WriteLine(errorMessage, withTimeStamp: true);
                return ExitCode.ToExitCode(AppLayerResult.InvalidCollectionFile);
            }

            // Elements that are not MlistActiveFuncProfile become null through the as-cast.
            var profiles = mcommonProfiles.Select((p) => p as MlistActiveFuncProfile).ToList();

            bool hasError = false;
            using (var manager = new MlistActiveFuncManager())
            {
                // A result file that cannot be prepared stops the command before any device is
                // contacted.
                var (resultFileOk, messages) =
                    manager.PrepareResultFile(option, profileManager.GetProfileHeaders());
                if (!resultFileOk)
                {
                    messages.ForEach(m => logger.WriteLine(m, withTimeStamp: true));
                    return ExitCode.ToExitCode(AppLayerResult.InvalidOptionParsed);
                }

                // Passes a new LightSolutionMain that carries this program's product name and
                // version.
                manager.Execute(profiles, GetLightSolutionMain());

                hasError = manager.HasError;
            }

            logger.WriteLine("Result: " + (hasError ? "Error" : "Done"), withTimeStamp: true);

            // Device errors yield ProcessedInMapplyMode, and a clean run yields NoError, as in the
            // other profile commands.
            return ExitCode.ToExitCode(hasError
                                        ? AppLayerResult.ProcessedInMapplyMode
                                        : AppLayerResult.NoError);
        }

        /// <summary>
        /// Changes the administrator password of one device. A profile sends the request to
        /// MsetPassword. Otherwise the new password comes from the deploy key or --newpassword and
        /// must pass the length and weakness checks before the device is contacted.
        /// </summary>
        private static Int32 SetPassword(
            SetPasswordCommandOption setpasswordOption)
        {
            if (setpasswordOption.IsSpecifyingProfile())
            {
                return MsetPassword(setpasswordOption);
            }

            // 対象デバイスが指定されていない場合の処理
            new[]
            {
                ((Func<Boolean>)(() => setpasswordOption.IsSpecifyingTargetDevice()),
                 "You must specify a target device or profile."),
                ((Func<Boolean>)(() => setpasswordOption.NewPassword != null ||
                                        setpasswordOption.DkeyFilePath != null),
                 "Specify new password of the device for --newpassword.")
            }.ToList().ForEach(e => VerifyOptionsAndExitIfNotEnough(e));

            // The deploy key's device password takes priority; --newpassword is used only when no
            // deploy key opens.
            var newpassword = DeployKey.Open(setpasswordOption)?.DevicePassword
                              ?? setpasswordOption.NewPassword;

            // The accepted length is 8 to 32 characters inclusive: 7 characters are rejected and
            // 32 are accepted.
            if (newpassword.Length is < 8 or > 32)
            {
                logger.WriteLine(Resources.PASSWORD_LENGTH_ERROR,
                                 withTimeStamp: true);
                return ExitCode.ToExitCode(AppLayerResult.PasswordLengthIsWrong);
            }

            // Passwords matched by StringUtil's weak-password test are refused with WeakPassword,
            // before any device search.
            if (StringUtil.IsMatchWithWeakPassword(newpassword))
            {
                logger.WriteLine(Resources.PASSWORD_WEAK_ERROR,
                                 withTimeStamp: true);
                return ExitCode.ToExitCode(AppLayerResult.WeakPassword);
            }

            // The device search runs only after the password checks, so an invalid password never
            // contacts a device.
            var (device, fromCache) = SearchDeviceAndExitIfFailed(setpasswordOption, configuration);

            using var cancellationTokenSource = new CancellationTokenSource();
            // The task is started here and awaited through Result below; progress callbacks log
            // State lines.
            var task = PasswordManage.ChangeInitialPasswordAsync(
                                                                 umbrellaCallbackResult =>
                                                                     logger.WriteLine(
                                                                                      $@"State: {umbrellaCallbackResult.Result.ToString()}",
                                                                                      withTimeStamp: true),
                                                                 new List<DeviceData>
                                                                 {
                                                                     device
                                                                 },
                                                                 newpassword,
                                                                 configuration,
                                                                 cancellationTokenSource.Token,
                                                                 fromCache: fromCache);

            // Reading Result blocks until the change finishes; PostProcess exits on any failure.
            PostProcess(task.Result[0]);

            if (task.Result[0].Result != CallbackResult.NotFoundSpecifiedDevice)
            {
                // Writes an AdministratorPasswordSettings status record for the device after a
                // successful change.
                PjlUtil.ExecuteWriteStatus(
                                           device,
                                           LogCategory.AdministratorPasswordSettings);
            }

            return ExitCode.Success;
        }

        /// <summary>
        /// 複数機種への管理者パスワード設定
        /// </summary>
        private static Int32 MsetPassword(MsetPasswordCommandOption option)
        {
            // Invalid options end the process here, before any profile is read.
            ExitIfInvalidOption(option);

            MsetpasswordProfileManager profileManager;

            try
            {
                // The profile manager receives the whole option object together with the
                // delimiter; any constructor exception maps to OpenCollectionFileFailure.
                profileManager = new MsetpasswordProfileManager
                    (option, CsvDelims.ConvertSubOptionValueToCsvDelimiter(option.CsvDelimiter));
            }
            catch (Exception)
            {
                return ExitCode.ToExitCode(AppLayerResult.OpenCollectionFileFailure);
            }

            var (isValidProfile, message) = profileManager.IsValidProfile(option);
            if (!isValidProfile)
            {
                logger.WriteLine(message, withTimeStamp: true);
                return ExitCode.ToExitCode(AppLayerResult.InvalidCollectionFile);
            }

            var (mcommonProfiles, errorMessage) = profileManager.CreateProfiles();

            if (mcommonProfiles == null)
            {
                logger.WriteLine(errorMessage, withTimeStamp: true);
                return ExitCode.ToExitCode(AppLayerResult.InvalidCollectionFile);
            }

            // Non-MsetpasswordProfile elements become null through the as-cast.
            var profiles = mcommonProfiles.Select((p) => p as MsetpasswordProfile).ToList();

            bool hasError = false;
            // The manager's result file is prepared before execution, and HasError is read before
            // the manager is disposed.
            using (var manager = new MsetpasswordManager())
            {
                var (resultFileOk, messages) =
                    manager.PrepareResultFile(option, profileManager.GetProfileHeaders());
                if (!resultFileOk)
                {
                    messages.ForEach(m => logger.WriteLine(m, withTimeStamp: true));
                    return ExitCode.ToExitCode(AppLayerResult.InvalidOptionParsed);
                }

                manager.Execute(profiles);

                hasError = manager.HasError;
            }

            logger.WriteLine("Result: " + (hasError ? "Error" : "Done"), withTimeStamp: true);

            return ExitCode.ToExitCode(hasError
                                        ? AppLayerResult.ProcessedInMapplyMode
                                        : AppLayerResult.NoError);
        }

        /// <summary>
        /// Packs the listed files into one package at the output path, encrypted when a password is
        /// given. The output file name and extension are kept as given.
        /// </summary>
        private static Int32 Pack(
            PackCommandOptions packOption)
        {
            // 必須オプションの処理
            new[]
            {
                ((Func<Boolean>)(() => packOption.OutputFilePath != null),
                 "No output option set. Specify an output path using the --output option."),
                ((Func<Boolean>)(() => packOption.PackTargetFilePath != null),
                 "\"packfiles\" option is not set. Specify the files you want to pack using the --packfiles option.")
            }.ToList().ForEach(e => VerifyOptionsAndExitIfNotEnough(e));

            // 操作
            var settingFileData = packOption
                                 .PackTargetFilePath.ToList()
                                 .ConvertAll(x => new SettingFileData(new(x),
                                                                      null,
                                                                      null));

            // A null Contents is taken to mean the file could not be read; the first such file
            // stops the command with InvalidArgument.
            foreach (var fileData in settingFileData)
            {
                if (fileData.Contents == null)
                {
                    logger.WriteLine("Make sure the file you want exists: "
                                   + fileData.FullName,
                                     withTimeStamp: true);
                    return ExitCode.ToExitCode(CallbackResult.InvalidArgument);
                }
            }

            var outputFileInfo = new FileInfo(
                                              packOption.OutputFilePath);

            var fileName = Path.GetFileNameWithoutExtension(
                                                            outputFileInfo.FullName);

            var outputDir = outputFileInfo.Directory;
            var destination = new StringBuilder();
            destination.Append(
                               fileName);

            // An empty password is treated like no password, producing an unencrypted package.
            FilePackager.EncryptInfo encryptInfo = null;
            if (!String.IsNullOrEmpty(packOption.Password))
            {
                encryptInfo = new(FilePackager.Model.DPK_PLAIN)
                    { Password = packOption.Password };
            }

            // Unlike ConvertSetting, the output keeps the given extension whether or not a
            // password is set, so "a.dpk" with a password is still named "a.dpk".
            destination.Append(
                               outputFileInfo.Extension);

            // The name is rebuilt from the directory, base name and extension, which yields the
            // same path as the output option in full form.
            var filename = Path.Combine(
                                        outputDir.FullName,
                                        destination.ToString());

            // The output directory is created when missing before the package is written.
            if (!Directory.Exists(
                                  outputDir.FullName))
            {
                Directory.CreateDirectory(
                                          outputDir.FullName);
            }

            // Builds the whole package in memory before writing it in one call.
            var dataBytes = FilePackager.ArchiveToDpkData(
                                                          settingFileData,
                                                          encryptInfo);

            FileUtil.WriteAllBytes(
                                   filename,
                                   dataBytes);

            // Success is judged only by the file existing after the write.
            if (File.Exists(
                            filename))
            {
                logger.WriteLine(
                                 "The package file was created.: "
                               + filename,
                                 withTimeStamp: true);
                logger.WriteLine(
                                 @"Result: Done",
                                 withTimeStamp: true);
            }
            else
            {
                logger.WriteLine(
                                 @"Result: Error",
                                 withTimeStamp: true);
                return ExitCode.ToExitCode(
                                           AppLayerResult
                                              .FailedCreateArchiveFile);
            }

            return ExitCode.Success;
        }

        /// <summary>
        /// Extracts every entry of a package into a target directory. Wrong passwords, files that
        /// cannot be read and entry paths outside the directory each map to their own exit code.
        /// </summary>
        private static Int32 Unpack(
            UnpackCommandOptions unpackOption)
        {
            // 必須オプションの処理
            new[]
            {
                ((Func<Boolean>)(() => unpackOption.FilePath != null),
                 "\"file\" option is not set. Specify a packed file using the --file option."),
                ((Func<Boolean>)(() => unpackOption.UnpackTargetDir != null),
                 "\"unpackdir\" option is not set. Specify a path to extract using the --unpackdir option.")
            }.ToList().ForEach(e => VerifyOptionsAndExitIfNotEnough(e));

            var outputDir = new DirectoryInfo(unpackOption.UnpackTargetDir);
            var inputFileInfo = new FileInfo(unpackOption.FilePath);

            // A missing input file returns InvalidArgument before the output directory is created.
            if (!inputFileInfo.Exists)
            {
                logger.WriteLine("Make sure the file you want exists: "
                               + inputFileInfo.FullName,
                                 withTimeStamp: true);
                return ExitCode.ToExitCode(CallbackResult.InvalidArgument);
            }

            // Without a password, extraction runs with no encryption settings.
            FilePackager.EncryptInfo encryptInfo = null;
            if (!String.IsNullOrEmpty(unpackOption.Password))
            {
                encryptInfo = new(FilePackager.Model.DPK_PLAIN)
                { 
                    Password = unpackOption.Password
                };
            }

            // Records the written files so their existence can be checked after extraction.
            var outFiles = new List<FileInfo>();
            try
            {
                // The output directory is created inside the try, so access errors fall into the
                // general catch.
                if (!outputDir.Exists)
                {
                    outputDir.Create();
                }

                // Each entry name is resolved against the output directory before writing, so an
                // entry that would land outside it throws InvalidDataException and is handled by
                // the general catch.
                FilePackager.ExtractDpkData(new SettingFileData(inputFileInfo,
                                                                       null,
                                                                       null).Contents,
                                                   encryptInfo).ForEach(settingFileData =>
                    {
                        // データを復元
                        var fullName =
                            GetEntryPathInDirectory(outputDir.FullName,
                                                    settingFileData.Name);

                        FileUtil.WriteAllBytes(fullName,
                                               settingFileData.Contents);

                        outFiles.Add(new FileInfo(
                                                  fullName));
                    });

                // An empty extraction result is raised as a CryptographicException so it is
                // reported the same way as a wrong password.
                if (!outFiles.Any())
                {
                    throw new CryptographicException();
                }
            }
            catch (CryptographicException)
            {
                // PKCS7AlgorithmError、PKCS7PaddingError、PKCS7UnknownError などの AES IV 不一致 or CRC エラー等
                logger.WriteLine("Package extraction error. Make sure you specified the correct password.",
                                 withTimeStamp: true);
                return ExitCode.ToExitCode(CallbackResult.ExCipherErrorPackageExtraction);
            }
            catch (Exception)
            {
                // Any other failure, including an entry path outside the directory or an I/O
                // error, is reported as ExCipherErrorDpkOpen.
                logger.WriteLine("Package extraction error.  Please check if access to specified pass is properly authorized.",
                                 withTimeStamp: true);
                return ExitCode.ToExitCode(CallbackResult.ExCipherErrorDpkOpen);
            }

            // The loop stops at the first written file that no longer exists, and the command then
            // fails with FailedExtractArchiveFile.
            var unpackResult = true;
            foreach (var outFile in outFiles)
            {
                // 解凍後のファイルの存在を確認する
                if (!outFile.Exists)
                {
                    unpackResult = false;
                    break;
                }
            }

            if (unpackResult)
            {
                logger.WriteLine("The package file was extracted to: "
                               + outputDir.FullName,
                                 withTimeStamp: true);
                logger.WriteLine(@"Result: Done",
                                 withTimeStamp: true);
            }
            else
            {
                logger.WriteLine(@"Cannot extract the package file.",
                                 withTimeStamp: true);
                logger.WriteLine(@"Result: Error",
                                 withTimeStamp: true);
                return ExitCode.ToExitCode(AppLayerResult.FailedExtractArchiveFile);
            }

            return ExitCode.Success;
        }

        /// <summary>
        /// Resolves a package entry name under a base directory and throws InvalidDataException
        /// when the result lies outside it. The base path is given a trailing separator so that a
        /// sibling folder sharing its prefix, such as C:\out2 next to C:\out, does not pass the
        /// prefix check.
        /// </summary>
        private static String GetEntryPathInDirectory(String baseDir, String entryName)
        {
            var basePath = Path.GetFullPath(baseDir);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                basePath += Path.DirectorySeparatorChar;
            }

            // GetFullPath resolves ".." segments. With base "C:\out\", the entry "..\x.txt"
            // resolves to "C:\x.txt", which does not start with "C:\out\" and therefore throws.
            var fullPath = Path.GetFullPath(Path.Combine(basePath, entryName));
            // The prefix test ignores case, as Windows paths do.
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The package entry path is outside of the output directory: " + entryName);
            }

            return fullPath;
        }

        /// <summary>
        /// Sends the bytes of a .pjl file to one device and shows the response as hex, or writes it
        /// to a file. Target device, file and .pjl extension are required, in that order.
        /// </summary>
        private static Int32 Read(
            ReadCommandOptions readOption)
        {
            // 必須オプションの処理
            new[]
            {
                ((Func<Boolean>)(() => readOption.IsSpecifyingTargetDevice()),
                 "You must specify a target device."),
                ((Func<Boolean>)(() =>
                                     readOption.IsSpecifyingSettingFile()),
                 "You must specify a settings file."),
                ((Func<Boolean>)(() => Path.GetExtension(readOption.FilePath)
                                           .ToUpperInvariant() ==
                                       ".PJL"),
                 @"Specify the file whose extension is .pjl for --file.")
            }.ToList().ForEach(e => VerifyOptionsAndExitIfNotEnough(e));

            // When a deploy key opens, its device password replaces the device's password after
            // the search.
            var deployKey = DeployKey.Open(readOption);

            var (device, fromCache) = SearchDeviceAndExitIfFailed(readOption, configuration);
            if (deployKey is not null)
            {
                device.DevicePassword = deployKey.DevicePassword;
            }

            // The whole file is read and sent as raw bytes.
            var data = File.ReadAllBytes(readOption.FilePath);
            // SNMP settings, including any community names set from the options, are converted for
            // the read call.
            var snmpConfig = configuration.SectionSnmp.ConvertToSnmpConfig();
            // Blocks on the PJL read, which returns a result code and the response bytes; the two
            // 3 arguments are passed as given.
            var (readResult, readResponseData) = new Umbrella.PF.BusinessLogic.Send.Send().ReadPjl(device, data, snmpConfig, 3, 3,
                                                                    fromCache).Result;

            // A status record is written even after a failed read, unless the device was not
            // found.
            if (readResult != CallbackResult.NotFoundSpecifiedDevice)
            {
                PjlUtil.ExecuteWriteStatus(device, LogCategory.Send);
            }

            // Any failed read logs the result code and returns it as the exit code.
            if (readResult != CallbackResult.Success)
            {
                logger.WriteLine("Result: " + readResult.ToString(),
                                 withTimeStamp: true);
                return ExitCode.ToExitCode(readResult);
            }

            if (String.IsNullOrEmpty(readOption.OutputFilePath))
            {
                // 標準出力
                logger.WriteLine(String.Join(" ", readResponseData.Select(e => e.ToString("X02",
                                                                                         System.Globalization.CultureInfo.CurrentCulture))),
                                 withTimeStamp: true);
                logger.WriteLine("Result: " + readResult.ToString(),
                                 withTimeStamp: true);
                return ExitCode.Success;
            }
            else
            {
                logger.WriteLine("writing response data ("                                                                              + readResponseData.Length +
                                 @" bytes) to: "
                               + readOption.OutputFilePath,
                                 withTimeStamp: true);

                // The folder of the output file is created when missing before the bytes are
                // written.
                var outputDir = new FileInfo(readOption.OutputFilePath)?.DirectoryName;
                if (!Directory.Exists(outputDir))
                {
                    Directory.CreateDirectory(outputDir);
                }

                FileUtil.WriteAllBytes(readOption.OutputFilePath, readResponseData);
                logger.WriteLine("Result: " + readResult.ToString(),
                                 withTimeStamp: true);
            }

            return ExitCode.Success;
        }

        /// <summary>
        /// Creates a deploy key file holding a device password and an optional EDPK password,
        /// protected by its own password. The .dkey extension, the device password and the key file
        /// password are required.
        /// </summary>
        private static Int32 DkeyCreate(
            DkeyCreateCommandOptions option)
        {
            // 必須オプションの処理
            new[]
            {
                ((Func<Boolean>)(() =>
                                     Path.GetExtension(
                                                       option.OutputFilePath)?.ToUpperInvariant() ==
                                     @".DKEY"),
                 @"Specify the file whose extension is .dkey for --output."),
                ((Func<Boolean>)(() => option.DevicePassword != null),
                 @"Specify the device password for --devicepassword."),
                ((Func<Boolean>)(() =>
                                     option.DkeyPassword != null),
                 @"Specify the password of the deploy key file for --dkeypassword.")
            }.ToList().ForEach(e => VerifyOptionsAndExitIfNotEnough(e));

            // The EDPK password is not required and is stored as given, including null.
            var deployKey = new DeployKey(option.DevicePassword, option.EdpkPassword);
            deployKey.Save(option.OutputFilePath, option.DkeyPassword);

            logger.WriteLine(
                             @"The deploy key file was created to: " +
                             option.OutputFilePath,
                             withTimeStamp: true);
            logger.WriteLine(
                             @"Result: Done",
                             withTimeStamp: true);

            return ExitCode.Success;
        }

        /// <summary>
        /// Records agreement directly when the agree option is set. Otherwise it prints the EULA
        /// and, if no agreement is recorded yet, asks until the user answers Y or N.
        /// </summary>
        private static void Eula(EulaOptions eulaOptions)
        {
            // Any value other than false counts as agreeing, and the EULA text is then not shown.
            if (eulaOptions.Agree != false)
            {
                AgreeEula();
                return;
            }

            Console.WriteLine(Resources.EULA);
            // When agreement already exists, the text is shown and no question is asked.
            if (!IsEulaAgreed())
            {
                while (true)
                {
                    Console.Write(Resources.EULA_ASK_AGREE);
                    // Answers are trimmed and upper-cased, so " y " counts as Y. Any answer other
                    // than Y or N repeats the question.
                    var anAnswer = Console.ReadLine()
                                          .Trim()
                                          .ToUpper(System.Globalization.CultureInfo.CurrentCulture);

                    if (anAnswer == "Y")
                    {
                        AgreeEula();
                        return;
                    }

                    if (anAnswer == "N")
                    {
                        break;
                    }
                }

                // Reached only after an N answer; no marker is written.
                Console.WriteLine(Resources.EULA_AGREE_REQUIRED);
            }
        }
        
        /// <summary>
        /// A missing or unparsable DeploySpecifiedFileOutput setting in app.config counts as false.
        /// </summary>
        private static Boolean GetDeploySpecifiedFileOutput()
        {
            Boolean.TryParse(
                             System.Configuration.ConfigurationManager.AppSettings[
                                 "DeploySpecifiedFileOutput"],
                             out var deploySpecifiedFileOutput);
            return deploySpecifiedFileOutput;
        }

        /// <summary>
        /// When the app setting is on, logs the masked command line and copies the given setting
        /// file into every distinct directory that holds a text log, named by time, target and the
        /// given file name. Errors are only logged, so the calling command always continues.
        /// </summary>
        private static void DeploySpecifiedFileOutput(string filePath,
                                               string fileName,
                                               DeviceData deviceData)
        {
            if (!GetDeploySpecifiedFileOutput())
            {
                return;
            }

            var now = DateTime.Now;

            // Masks differently from the Main log line: when the text so far ends with a secret
            // option name, the next argument is replaced by "****", with the same result.
            logger.WriteLine(
                             $"[{now.ToString()}] " +
                             Environment.GetCommandLineArgs()
                                        .Aggregate((a,b) => SecretOptionNames.Any(s => a.EndsWith(
                                                                                                  s,
                                                                                                  StringComparison.InvariantCultureIgnoreCase))
                                                                ? $"{a} ****"
                                                                : $"{a} {b}"),
                             withTimeStamp: false);

            // With no file, as in Retrieve without --file, only the command line is logged.
            if (String.IsNullOrEmpty(filePath))
            {
                return;
            }

            try
            {
                var data = File.ReadAllBytes(filePath);

                // SNMP devices are named by IP address, USB devices by "USB", and any other type
                // by an empty string, which leaves two underscores in a row in the name.
                var target = deviceData.CommunicationType switch
                {
                    CommunicationType.Snmp => deviceData.Ip,
                    CommunicationType.Usb => "USB",
                    _ => String.Empty
                };

                var textLogFilePaths = Umbrella.Common.Log.Logger.GetTextLogFilePath();

                // Collects each log directory once. The HashSet from ToHashSet already removes
                // duplicates, and the Where filter skips any value already added.
                var textLogFileDirectoryPathHashSet = new HashSet<string>();
                foreach (var textLogFileDirectoryPath in
                         textLogFilePaths
                            .Select(textLogFilePath => new FileInfo(textLogFilePath).Directory?.FullName)
                            .ToHashSet()
                            .Where(textLogFileDirectoryPath =>
                                       !textLogFileDirectoryPathHashSet.Contains(textLogFileDirectoryPath)))
                {
                    textLogFileDirectoryPathHashSet.Add(textLogFileDirectoryPath);
                }

                // Builds a character class of every character not allowed in file names or paths,
                // escaped for the regex.
                var regex = new Regex("[" + Regex.Escape(new String(
                                                                Path.GetInvalidFileNameChars()) +
                                                             new String(
                                                                 Path.GetInvalidPathChars())) +
                                      "]");

                // The invariant-culture timestamp loses its slashes and colons and has its single
                // space replaced by an underscore, which gives a file-name-safe prefix.
                var nowString = regex.Replace(now.ToString(
                                                           System.Globalization.CultureInfo.InvariantCulture),
                                              "")
                                     .Replace(" ", "_");

                // A null log directory is combined as an empty string, which puts the copy in the
                // current directory.
                var filePaths = textLogFileDirectoryPathHashSet.Select(textLogFileDirectoryPath =>
                                                                           Path.Combine(
                                                                                        textLogFileDirectoryPath ??
                                                                                        "",
                                                                                        nowString +
                                                                                        "_" + target +
                                                                                        "_" +
                                                                                        fileName));

                // The same bytes are written to each directory, and each copy is logged with its
                // target.
                foreach (var path in filePaths)
                {
                    logger.WriteLine("TargetDevice: " + target
                                                      + ", Data: " + path,
                                     withTimeStamp: false);
                    FileUtil.WriteAllBytes(
                                           path,
                                           data);
                }
            }
            catch (Exception e)
            {
                // Only the message is logged; the calling command goes on as if the copy had
                // succeeded.
                logger.WriteLine(e.Message,
                                 withTimeStamp: false);
            }
        }

        /// <summary>
        /// Checks existence first and extension second, so a missing file reports InvalidArgument
        /// even when its extension is wrong. Only .csv and .bin are accepted, in any case.
        /// </summary>
        private static (bool isValid, string errorMessage, int resultCode) IsValidEnumTablePath(string enumTablePath)
        {
            // enumtable ファイルの存在確認
            if (!File.Exists(enumTablePath))
            {
                return (false, "The file you specified for --enumtable does not exist.",
                        ExitCode.ToExitCode(CallbackResult.InvalidArgument));
            }

            var extension = Path.GetExtension(enumTablePath).ToUpperInvariant();
            if (extension != ".CSV" && extension != ".BIN")
            {
                return (false, "Specify the file whose extension is .csv or .bin for --enumtable.",
                        ExitCode.ToExitCode(AppLayerResult.InvalidOptionParsed));
            }

            return (true, null, ExitCode.ToExitCode(AppLayerResult.NoError));
        }

        /// <summary>
        /// Same rules as the enum table check, with --pjltable in the messages: existence gives
        /// InvalidArgument, and a wrong extension gives InvalidOptionParsed.
        /// </summary>
        private static (bool isValid, string errorMessage, int resultCode) IsValidPjlTablePath(string pjlTablePath)
        {
            // pjltable ファイルの存在確認
            if (!File.Exists(pjlTablePath))
            {
                return (false, "The file you specified for --pjltable does not exist.",
                        ExitCode.ToExitCode(CallbackResult.InvalidArgument));
            }

            var extension = Path.GetExtension(pjlTablePath).ToUpperInvariant();
            if (extension != ".CSV" && extension != ".BIN")
            {
                return (false, "Specify the file whose extension is .csv or .bin for --pjltable.",
                        ExitCode.ToExitCode(AppLayerResult.InvalidOptionParsed));
            }

            return (true, null, ExitCode.ToExitCode(AppLayerResult.NoError));
        }

        /// <summary>
        /// Agreement is the presence of the marker file for the current EULA text; its contents are
        /// never read.
        /// </summary>
        private static Boolean IsEulaAgreed()
        {
            return File.Exists(
                               Path.Combine(
                                            _myAppDir,
                                            EULA_AGREED_FILE));
        }

        /// <summary>
        /// Creates an empty marker file in the app directory unless one already exists.
        /// </summary>
        private static void AgreeEula()
        {
            var markerFilePath = Path.Combine(
                                              _myAppDir,
                                              EULA_AGREED_FILE);

            if (File.Exists(markerFilePath))
            {
                return;
            }

            // File.Create returns an open stream; disposing it at once releases the handle so the
            // file is not kept locked.
            File.Create(markerFilePath)
                .Dispose();
        }

        /// <summary>
        /// app_settings.json is looked up next to the executing assembly rather than in the current
        /// working directory.
        /// </summary>
        private static String GetAppSettingsJsonPath()
        {
            var mcliLocation = new FileInfo(
                                            Assembly
                                               .GetExecutingAssembly().Location);

            var path = Path.Combine(
                                    mcliLocation.Directory.FullName,
                                    _appSettingsFile);
            return path;
        }

        /// <summary>
        /// Builds a LightSolutionMain from the AssemblyProduct attribute and the assembly version
        /// of this program. The cast assumes the product attribute is present.
        /// </summary>
        internal static LightSolutionMain GetLightSolutionMain()
        {
            var executingAssembly = Assembly.GetExecutingAssembly();
            var productName =
                ((AssemblyProductAttribute)Attribute.GetCustomAttribute(
                                                                        executingAssembly,
                                                                        typeof(AssemblyProductAttribute))).Product;

            var version = executingAssembly.GetName().Version.ToString();
            return new(productName,
                       version);
        }
    }
}
