// Replaces the maker's Umbrella library: the verbs and options of SettingCommand.
using System;
using System.Collections.Generic;
using System.IO;
using CommandLine;

namespace Umbrella.Common.Deployment
{
    public interface ILogOption
    {
        string LogPath { get; }
    }

    public interface INeedEulaAgreed
    {
    }

    public interface INetworkSettingPathOption
    {
        string NetworkSettingPath { get; }
    }

    public interface ICommunityNameGetAndSetOption
    {
        string CommunityNameGet { get; }

        string CommunityNameSet { get; }
    }

    public interface IDeploySubOptions
    {
        bool ForceHttps { get; }
    }

    public interface IApplyCommonOption : IDeploySubOptions
    {
        bool SkipVerify { get; }

        string SchemaPath { get; }

        string PjlTablePath { get; }

        string EnumTablePath { get; }

        bool IgnorePjlError { get; }
    }

    public interface IMultiCommonOptionExceptResultFilePath
    {
        string ProfileFilePath { get; }

        string ProfilePassword { get; }

        string CsvDelimiter { get; }

        (bool isValid, string errorMessage, AppLayerResult resultCode) IsValid();
    }

    public interface IMultiCommonOption : IMultiCommonOptionExceptResultFilePath
    {
        string ResultFilePath { get; }

        string OutputDirPath { get; }
    }

    public abstract class CommonOptions : ILogOption, INeedEulaAgreed, INetworkSettingPathOption, ICommunityNameGetAndSetOption
    {
        [Option("log", HelpText = "Write the command line and every message to this file.")]
        public string LogPath { get; set; }

        [Option("networksettingpath", HelpText = "Network setting file (XML).")]
        public string NetworkSettingPath { get; set; }

        [Option("getcommunity", HelpText = "SNMP read community name.")]
        public string CommunityNameGet { get; set; }

        [Option("setcommunity", HelpText = "SNMP write community name.")]
        public string CommunityNameSet { get; set; }
    }

    public abstract class DeviceIdentificationOption : CommonOptions
    {
        [Option("ip", HelpText = "IP address of the target device.")]
        public string IpAddress { get; set; }

        [Option("nodename", HelpText = "Node name of the target device.")]
        public string NodeName { get; set; }

        [Option("serial", HelpText = "Serial number of the target device.")]
        public string SerialNumber { get; set; }

        [Option("model", HelpText = "Part of the model name of the target device (3 characters or more).")]
        public string ModelName { get; set; }

        [Option("password", HelpText = "Administrator password of the device.")]
        public string Password { get; set; }

        [Option("dkey", HelpText = "Deploy key file (.dkey) holding the passwords.")]
        public string DkeyFilePath { get; set; }

        [Option("dkeypassword", HelpText = "Password of the deploy key file.")]
        public string DkeyPassword { get; set; }

        public bool IsSpecifyingTargetDevice() =>
            !String.IsNullOrEmpty(IpAddress) || !String.IsNullOrEmpty(NodeName) || !String.IsNullOrEmpty(SerialNumber);
    }

    public abstract class MultiCommonOptions : DeviceIdentificationOption, IMultiCommonOption
    {
        [Option("profile", HelpText = "Profile (CSV) naming the target devices.")]
        public string ProfileFilePath { get; set; }

        [Option("profilepassword", HelpText = "Password of the profile zip.")]
        public string ProfilePassword { get; set; }

        [Option("csvdelim", HelpText = "CSV delimiter: colon, comma, equal, space, tab or semicolon.")]
        public string CsvDelimiter { get; set; }

        [Option("result", HelpText = "Result file (CSV).")]
        public string ResultFilePath { get; set; }

        public virtual string OutputDirPath => null;

        public bool IsSpecifyingProfile() => ProfileFilePath != null;

        public (bool isValid, string errorMessage, AppLayerResult resultCode) IsValid()
        {
            if (!File.Exists(ProfileFilePath))
            {
                return (false, "Make sure the profile you specified exists: " + ProfileFilePath,
                        AppLayerResult.OpenCollectionFileFailure);
            }

            return (true, null, AppLayerResult.NoError);
        }
    }

    [Verb("mergeschema", HelpText = "Merge sub schemas into a main schema.")]
    public class MergeSchemaOptions : CommonOptions
    {
        [Option("mainschema", HelpText = "Main schema file (.json).")]
        public string MainSchemaPath { get; set; }

        [Option("subschema", HelpText = "Sub schema files (.json), separated by commas.")]
        public string SubSchemaPath { get; set; }

        [Option("output", HelpText = "Merged schema file.")]
        public string OutputFilePath { get; set; }
    }

    [Verb("convertsetting", HelpText = "Convert a settings file to another schema revision.")]
    public class ConvertSettingOptions : CommonOptions
    {
        [Option("source", HelpText = "Settings file (.json, .dpk or .edpk).")]
        public string Source { get; set; }

        [Option("destination", HelpText = "Converted file.")]
        public string Destination { get; set; }

        [Option("revision", HelpText = "Target schema revision (default: the newest).")]
        public int Version { get; set; }

        [Option("password", HelpText = "Package password.")]
        public string Password { get; set; }
    }

    [Verb("exportprofile", HelpText = "Discover devices and write a profile.")]
    public class ExportProfileCommandOptions : CommonOptions
    {
        [Option("output", HelpText = "Profile file to write.")]
        public string OutputFilePath { get; set; }

        [Option("file", HelpText = "List of the devices to look for.")]
        public string FilePath { get; set; }

        [Option("csvdelim", HelpText = "CSV delimiter: colon, comma, equal, space, tab or semicolon.")]
        public string CsvDelimiter { get; set; }

        [Option("profilepassword", HelpText = "Write the profile as a zip under this password.")]
        public string ProfilePassword { get; set; }
    }

    [Verb("mapply", HelpText = "Apply settings files to the devices of a profile.")]
    public class MapplyCommandOptions : MultiCommonOptions, IApplyCommonOption
    {
        [Option("outputdir", HelpText = "Write the files to send into this folder.")]
        public string OutputDir { get; set; }

        public override string OutputDirPath => OutputDir;

        [Option("createfileonly", HelpText = "Only write the files of --outputdir; send nothing.")]
        public bool CreateFileOnly { get; set; }

        [Option("schema", HelpText = "Schema file to validate the settings with.")]
        public string SchemaPath { get; set; }

        [Option("pjltable", HelpText = "PJL table (.csv or .bin).")]
        public string PjlTablePath { get; set; }

        [Option("enumtable", HelpText = "Enum table (.csv or .bin).")]
        public string EnumTablePath { get; set; }

        [Option("skipverify", HelpText = "Do not read the settings back.")]
        public bool SkipVerify { get; set; }

        [Option("ignorepjlerror", HelpText = "Ignore PJL conversion errors.")]
        public bool IgnorePjlError { get; set; }

        [Option("forcehttps", HelpText = "Use HTTPS.")]
        public bool ForceHttps { get; set; }
    }

    [Verb("apply", HelpText = "Apply a settings file to a device.")]
    public class ApplyCommandOptions : MapplyCommandOptions
    {
        [Option("file", HelpText = "Settings file (.json, .dpk or .edpk).")]
        public string FilePath { get; set; }

        [Option("skipvalidate", HelpText = "Do not validate the settings file.")]
        public bool SkipValidate { get; set; }

        public bool IsSpecifyingSettingFile() => FilePath != null;
    }

    [Verb("applymup", HelpText = "Register the devices of a profile with Universal Print.")]
    public class ApplyMupCommandOptions : MultiCommonOptions
    {
    }

    [Verb("confirmmup", HelpText = "Read the Universal Print registration of the devices of a profile.")]
    public class ConfirmMupCommandOptions : MultiCommonOptions
    {
    }

    [Verb("retrieve", HelpText = "Retrieve the settings of a device into a package.")]
    public class RetrieveCommandOptions : DeviceIdentificationOption, IDeploySubOptions
    {
        [Option("file", HelpText = "Template settings file naming the settings to retrieve.")]
        public string FilePath { get; set; }

        [Option("output", HelpText = "Package to write (.dpk or .edpk).")]
        public string OutputFilePath { get; set; }

        [Option("forcehttps", HelpText = "Use HTTPS.")]
        public bool ForceHttps { get; set; }
    }

    [Verb("activate", HelpText = "Activate a solution licence.")]
    public class ActivateCommandOptions : MultiCommonOptions
    {
        [Option("licensecode", HelpText = "Licence code.")]
        public string LicenseCode { get; set; }

        [Option("activateresult", HelpText = "Folder for the activation results.")]
        public string ActivateResult { get; set; }
    }

    [Verb("mlistactivefunc", HelpText = "List the activated solution functions of the devices of a profile.")]
    public class MlistActiveFuncCommandOption : MultiCommonOptions
    {
    }

    [Verb("listactivefunc", HelpText = "List the activated solution functions of a device.")]
    public class ListActiveFuncCommandOptions : MlistActiveFuncCommandOption
    {
    }

    [Verb("listfilter", HelpText = "List the PJL and PCL filters of a device.")]
    public class ListFilterCommandOptions : MultiCommonOptions
    {
    }

    [Verb("managecertificate", HelpText = "List and renew the certificates of the discovered devices.")]
    public class ManageCertificateCommandOptions : CommonOptions
    {
        [Option("file", HelpText = "List of the devices to look for.")]
        public string FilePath { get; set; }

        [Option("password", HelpText = "Administrator password of the devices.")]
        public string Password { get; set; }

        [Option("period", HelpText = "Days before expiry when a certificate needs action.")]
        public int? Period { get; set; }

        [Option("listonly", HelpText = "Only list the certificates.")]
        public bool ListOnly { get; set; }

        [Option("inputdir", HelpText = "Folder of the new certificate files.")]
        public string InputDir { get; set; }

        [Option("result", HelpText = "Result file (CSV).")]
        public string ResultFilePath { get; set; }

        [Option("csvdelim", HelpText = "CSV delimiter: colon, comma, equal, space, tab or semicolon.")]
        public string CsvDelimiter { get; set; }

        [Option("emailresult", HelpText = "Mail the result file.")]
        public bool EmailResult { get; set; }

        [Option("emailto", Separator = ',', HelpText = "Mail addresses, separated by commas.")]
        public IEnumerable<string> EmailTo { get; set; }

        [Option("emailfrom", HelpText = "Sender address.")]
        public string EmailFrom { get; set; }

        [Option("emailtitle", HelpText = "Mail subject.")]
        public string EmailTitle { get; set; }

        public bool IsSpecifyingResultFilePath() => ResultFilePath != null;

        public bool IsSpecifyingPassword() => Password != null;

        public bool IsSpecifyingPeriod() => Period != null;

        public bool IsSpecifyingListOnlyOrInputDir() => ListOnly || InputDir != null;
    }

    [Verb("msetpassword", HelpText = "Set the administrator password of the devices of a profile.")]
    public class MsetPasswordCommandOption : MultiCommonOptions
    {
    }

    [Verb("setpassword", HelpText = "Change the initial administrator password of a device.")]
    public class SetPasswordCommandOption : MsetPasswordCommandOption
    {
        [Option("newpassword", HelpText = "New administrator password.")]
        public string NewPassword { get; set; }
    }

    [Verb("pack", HelpText = "Pack files into a setting package.")]
    public class PackCommandOptions : CommonOptions
    {
        [Option("packfiles", Separator = ',', HelpText = "Files to pack, separated by commas.")]
        public IEnumerable<string> PackTargetFilePath { get; set; }

        [Option("output", HelpText = "Package to write.")]
        public string OutputFilePath { get; set; }

        [Option("password", HelpText = "Encrypt the package under this password.")]
        public string Password { get; set; }
    }

    [Verb("unpack", HelpText = "Unpack a setting package.")]
    public class UnpackCommandOptions : CommonOptions
    {
        [Option("file", HelpText = "Package to unpack.")]
        public string FilePath { get; set; }

        [Option("unpackdir", HelpText = "Folder to unpack into.")]
        public string UnpackTargetDir { get; set; }

        [Option("password", HelpText = "Package password.")]
        public string Password { get; set; }
    }

    [Verb("dkeycreate", HelpText = "Create a deploy key file.")]
    public class DkeyCreateCommandOptions : CommonOptions
    {
        [Option("devicepassword", HelpText = "Device password to keep in the key.")]
        public string DevicePassword { get; set; }

        [Option("edpkpassword", HelpText = "Package password to keep in the key.")]
        public string EdpkPassword { get; set; }

        [Option("dkeypassword", HelpText = "Password of the deploy key file.")]
        public string DkeyPassword { get; set; }

        [Option("output", HelpText = "Deploy key file to write (.dkey).")]
        public string OutputFilePath { get; set; }
    }

    [Verb("send", HelpText = "Send a file to a device.")]
    public class SendCommandOptions : MultiCommonOptions
    {
        [Option("file", HelpText = "File to send.")]
        public string FilePath { get; set; }

        public bool IsSpecifyingSettingFile() => FilePath != null;
    }

    [Verb("read", HelpText = "Send PJL to a device and read its answer.")]
    public class ReadCommandOptions : DeviceIdentificationOption
    {
        [Option("file", HelpText = "PJL file (.pjl).")]
        public string FilePath { get; set; }

        [Option("output", HelpText = "File for the answer.")]
        public string OutputFilePath { get; set; }

        public bool IsSpecifyingSettingFile() => FilePath != null;
    }

    [Verb("cpsend", HelpText = "Send encrypted PJL (.cpjl) to a device.")]
    public class CpSendCommandOptions : MultiCommonOptions
    {
        [Option("file", HelpText = "Encrypted PJL file (.cpjl).")]
        public string FilePath { get; set; }

        [Option("solutionproviderid", HelpText = "Solution provider id.")]
        public string SolutionProviderId { get; set; }

        public bool IsSpecifyingSettingFile() => FilePath != null;
    }

    public abstract class CustomUILockUnlockCommandOptions : MultiCommonOptions
    {
        [Option("cuilockpassword", HelpText = "Password of the custom UI data write protection.")]
        public string CuiLockPassword { get; set; }
    }

    [Verb("cuilock", HelpText = "Lock the custom UI data of a device.")]
    public class CustomUILockCommandOptions : CustomUILockUnlockCommandOptions
    {
    }

    [Verb("cuiunlock", HelpText = "Unlock the custom UI data of a device.")]
    public class CustomUIUnlockCommandOptions : CustomUILockUnlockCommandOptions
    {
    }

    [Verb("eula", HelpText = "Show the EULA and agree to it.")]
    public class EulaOptions
    {
        [Option("agree", HelpText = "Agree to the EULA without asking.")]
        public bool Agree { get; set; }
    }

    [Verb("license", HelpText = "Show the licence text.")]
    public class LicenseOptions
    {
    }
}
