/*
 * Applies settings files to the devices named in mapply profile rows. IsValidSubOptions requires a
 * profile path. RemoveInValidProfiles drops rows whose settings file is missing or fails
 * Program.IsPnsSettingFile. CopyUniqueFileToOutputDir can write the distinct files to an output
 * directory. Execute looks up each row's device and groups rows into DeployAsync calls, passing
 * every found device to ExitIfDuplicateDevices before any deploy starts, and reports results to
 * OnNotify for the row whose device has the result's MachineId.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Umbrella.Common.Data.ConfigurationControl;
using Umbrella.Common.Data.Deploy;
using Umbrella.Common.Data.Device;
using Umbrella.Common.Data.Result;
using Umbrella.Common.Deployment;
using Umbrella.PF.BusinessLogic.Deploy;
using Umbrella.PF.BusinessLogic.Deploy.Mapply;

namespace SettingCommand
{
    public class MapplyManager : McommonManager
    {
        /// <summary>
        /// Any non-null path counts as specified, including an empty string.
        /// </summary>
        protected override bool IsSpecifiedOutputDir(IMultiCommonOption option)
        {
            return option.OutputDirPath != null;
        }

        /// <summary>
        /// A missing profile path is rejected before option.IsValid() runs; otherwise its tuple is
        /// returned unchanged.
        /// </summary>
        public static (bool isValid, string errorMessage, AppLayerResult resultCode) IsValidSubOptions(MapplyCommandOptions option)
        {
            if (option.ProfileFilePath == null)
            {
                return (false, "You must specify a profile by --profile.", AppLayerResult.InvalidOptionParsed);
            }

            return option.IsValid();
        }

        /// <summary>
        /// Reports the rows whose settings file is missing or is no settings file, and leaves them out.
        /// </summary>
        public List<MapplyProfile> RemoveInValidProfiles(List<MapplyProfile> profiles)
        {
            return profiles.Where(profile =>
            {
                // Existence is checked first, so IsPnsSettingFile is only called for files that
                // exist; each dropped row is reported once.
                if (!profile.SettingFileData.Exists)
                {
                    WriteResultAction(profile, "Make sure the file you want exists: " + profile.SettingFileData.FullName);
                    return false;
                }

                if (!Program.IsPnsSettingFile(profile.SettingFileData.FullName, profile.PackagePassword))
                {
                    WriteResultAction(profile, Resources.YOU_MUST_SPECIFY_A_SETTINGS_FILE);
                    return false;
                }

                return true;
            }).ToList();
        }

        /// <summary>
        /// Rows sharing a file (same FullName) write it once. A different file whose Name was
        /// already written, such as a second s.dpk from another folder, is skipped and lands in
        /// failFiles, so the first in row order wins. Any exception while writing also lands in
        /// failFiles and the loop goes on; success means failFiles is empty.
        /// </summary>
        public (bool isSuccess, List<string> failFiles) CopyUniqueFileToOutputDir(List<MapplyProfile> profiles, string outputDirPath)
        {
            var failFiles = new List<string>();
            var writtenNames = new HashSet<string>();
            profiles.Select(p => p.SettingFileData).GroupBy(f => f.FullName).Select(g => g.First()).ToList().ForEach(file =>
            {
                if (!writtenNames.Add(file.Name))
                {
                    failFiles.Add(file.FullName);
                    return;
                }

                try
                {
                    File.WriteAllBytes(Path.Combine(outputDirPath, file.Name), file.Contents);
                }
                catch (Exception)
                {
                    failFiles.Add(file.FullName);
                }
            });

            return (!failFiles.Any(), failFiles);
        }

        public void Execute(List<MapplyProfile> profiles, DeployOptions deployOptions, ConfigurationControl configuration)
        {
            if (profiles == null)
            {
                throw new ArgumentNullException(nameof(profiles));
            }

            // Rows with equal keys share one DeployAsync call: two rows with the same cache flag,
            // file, password and package password deploy together, while a row differing only in
            // password gets its own call.
            var dic = new Dictionary<(bool fromCache, string filePath, string password, string packagePassword), List<(MapplyProfile profile, DeviceData device)>>();
            var devices = new List<DeviceData>();
            profiles.ForEach(profile =>
            {
                // Rows whose device is not found take no part in the duplicate check or in
                // deploying.
                var (isFound, (device, fromCache)) = SearchDevice(profile, configuration);
                if (!isFound)
                {
                    return;
                }

                devices.Add(device);
                device.DevicePassword = profile.Password;
                var key = (fromCache, profile.SettingFileData.FullName, profile.Password, profile.PackagePassword);
                if (!dic.ContainsKey(key))
                {
                    dic.Add(key, new List<(MapplyProfile, DeviceData)>());
                }

                dic[key].Add((profile, device));
            });

            ExitIfDuplicateDevices(devices);

            using var cts = new CancellationTokenSource();
            // Groups are deployed one at a time: .Result blocks until a group's DeployAsync
            // completes, and its results are reported before the next group starts.
            dic.ToList().ForEach(item =>
            {
                var pairs = item.Value;
                // Every row in a group has the same settings file path by its key, so the first
                // row's SettingFileData stands for the whole group.
                new Deploy().DeployAsync(result =>
                                         {
                                             // Only results that McommonProfile.IsProgress accepts
                                             // are forwarded here; the final results come from the
                                             // returned list below.
                                             if (McommonProfile.IsProgress(result.Result))
                                             {
                                                 OnNotify(pairs.First(p => p.device.MachineId == result.MachineId).profile, result.Result, true);
                                             }
                                         },
                                         pairs.Select(p => p.device).ToList(),
                                         item.Key.password,
                                         pairs.First().profile.SettingFileData,
                                         configuration,
                                         cts.Token,
                                         item.Key.fromCache,
                                         item.Key.packagePassword,
                                         deployOptions)
                            .Result
                            .ForEach(result =>
                            {
                                // With details E1 and E2 the message is the converted result
                                // followed by " E1 E2"; with no details, null is passed as the
                                // message.
                                var details = result.ToErrorDetails().ToList();
                                OnNotify(pairs.First(p => p.device.MachineId == result.MachineId).profile,
                                         result.Result,
                                         true,
                                         details.Any() ? McommonProfile.ConvertResultToMessage(result.Result) + " " + String.Join(" ", details) : null);
                            });
            });
        }
    }
}
