// Replaces the maker's Umbrella library: result codes, exit codes and the text log.
using System;
using System.Collections.Generic;
using System.IO;

namespace Umbrella.Common.Data.Result
{
    public enum CallbackResult
    {
        Success,
        SUCCESS = Success,
        PreSearch,
        Processing,
        PROCESSING = Processing,
        NotFoundSpecifiedDevice,
        AuthError,
        InvalidArgument,
        UnknownError,
        NotSupported,
        NOT_SUPPORT = NotSupported,
        ProhibitedOperationBecauseConfigurationControl,
        ExCipherErrorPackageExtraction,
        ExCipherErrorDpkOpen,
        ExFileMgmtMissingMandatoryArgument,
        CheckSumError,
        CsvFileNotFoundException,
        SendWaitingNotBeTaken,
        MopyLicense,
        OK_WarningOccurred,
        Failure,
        FAILURE = Failure,
        FailureFileNotFound,
        FAILURE_FILE_NOT_FOUND = FailureFileNotFound,
        GetInformationFailed,
        GET_INFORMATION_FAILED = GetInformationFailed,
        ValidationError,
        VerifyError,
        LicenseError
    }

    public class UmbrellaCallbackResult
    {
        public string ClientId { get; set; }

        public string MachineId { get; set; }

        public CallbackResult Result { get; set; }
    }
}

namespace Umbrella.Common.Data.Log
{
    public enum LogCategory
    {
        General,
        SettingCommand,
        Deploy,
        Send,
        System,
        CryptPjl,
        LevelInfo,
        SolutionLicense,
        ElectronicConfirmation,
        AdministratorPasswordSettings
    }
}

namespace Umbrella.Common.Deployment
{
    using Umbrella.Common.Data.Result;

    public enum AppLayerResult
    {
        NoError = 0,
        OK = NoError,
        Success = NoError,
        SUCCESS = NoError,
        InvalidOptionParsed = 1,
        CommandLineOptionsNeeded = InvalidOptionParsed,
        EulaNotAgreed = 2,
        FailedLoadCollectionFile = 3,
        MergeSchemaSchemaParseError = 4,
        MergeSchemaError = 5,
        FailedSchemaConvert = 6,
        FailedExtractArchiveFile = 7,
        FailedCreateArchiveFile = 8,
        OpenCollectionFileFailure = 9,
        ProfileOpenError = OpenCollectionFileFailure,
        NotReadableProfile = OpenCollectionFileFailure,
        ErrInvalidFormatCsvFile = OpenCollectionFileFailure,
        PreferenceParameterProcessingFailed = OpenCollectionFileFailure,
        InvalidCollectionFile = 10,
        InvalidProfile = InvalidCollectionFile,
        ErrArgumentValue = InvalidCollectionFile,
        CSVParsingFailed = InvalidCollectionFile,
        NotSupportedFileFormat = InvalidCollectionFile,
        ProcessedInMapplyMode = 11,
        ErrPartially = ProcessedInMapplyMode,
        RuntimeError = ProcessedInMapplyMode,
        ExecuteError = ProcessedInMapplyMode,
        Error = ProcessedInMapplyMode,
        DEPLOY_FAILED = ProcessedInMapplyMode,
        ErrResultCsvFileCreate = 12,
        ResultFileError = ErrResultCsvFileCreate,
        CreateResultFailed = ErrResultCsvFileCreate,
        NotWritableResultPath = ErrResultCsvFileCreate,
        DEPLOY_FAILED_RESULT_FILE_OPEN = ErrResultCsvFileCreate,
        PasswordLengthIsWrong = 13,
        WeakPassword = 14,
        OpeArgErrorNotSupported = 15,
        DEPLOY_OK_WARNING_EXISTS = 16,
        DuplicateDevices = 17
    }

    public static class ExitCode
    {
        public const int Success = 0;

        public static int ToExitCode(AppLayerResult result) => (int)result;

        public static int ToExitCode(CallbackResult result) => result == CallbackResult.Success ? 0 : 100 + (int)result;
    }
}

namespace Umbrella.Common.Log
{
    using Umbrella.Common.Data.Log;

    /// <summary>
    /// The text log of the Umbrella libraries: a file under the user's local application data.
    /// </summary>
    public static class Logger
    {
        private static readonly object Sync = new object();

        private static string TextLogFilePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                                                   Environment.SpecialFolderOption.Create),
                         "SettingCommand", "Log", "SettingCommand.log");

        public static IEnumerable<string> GetTextLogFilePath() => new[] { TextLogFilePath };

        public static void Debug(LogCategory category, string message)
        {
            if (Umbrella.Common.Util.SettingDebugger.Enabled)
            {
                Write("DEBUG", category, message);
            }
        }

        public static void Inform(LogCategory category, string message) => Write("INFO", category, message);

        public static void Error(LogCategory category, string message) => Write("ERROR", category, message);

        private static void Write(string level, LogCategory category, string message)
        {
            lock (Sync)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(TextLogFilePath));
                    File.AppendAllText(TextLogFilePath, $"[{DateTime.Now:O}] {level} {category}: {message}{Environment.NewLine}");
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }
}
