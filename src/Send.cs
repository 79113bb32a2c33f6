/*
 * Runs the send command in one of two modes. With a profile, it parses and validates the CSV,
 * prepares a result file and hands all profiles to the batch manager, mapping that manager's error
 * flag to the exit code. Without a profile, it checks the required options and the settings file,
 * finds the single target device, sends the file to it and writes status output. Each failure
 * before sending returns its own exit code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Umbrella.Common.Data.Device;
using Umbrella.Common.Data.Log;
using Umbrella.Common.Data.Result;
using Umbrella.Common.Data.Snmp;
using Umbrella.Common.Deployment;
using Umbrella.PF.BusinessLogic.Deploy.Mapply;
using Umbrella.PF.BusinessLogic.Send;
using Umbrella.PF.BusinessLogic.UsbControl;

namespace SettingCommand
{
	internal class Send
	{
		internal static int Execute(SendCommandOptions option)
		{
			#region Profile Mode

			if (option.IsSpecifyingProfile())
			{
				Program.ExitIfInvalidOption(option);

				MsendProfileManager profileManager;

				try
				{
					// Any exception while reading the profile maps to one exit code; the exception
					// itself is not logged.
					profileManager = new MsendProfileManager(option, CsvDelims.ConvertSubOptionValueToCsvDelimiter(option.CsvDelimiter));
				}
				catch (Exception)
				{
					return ExitCode.ToExitCode(AppLayerResult.PreferenceParameterProcessingFailed);
				}

				var (validity, msg) = profileManager.IsValidProfile(option);

				if (!validity)
				{
					Program.logger.WriteLine(msg);
					return ExitCode.ToExitCode(AppLayerResult.CSVParsingFailed);
				}

				var (profiles, message) = profileManager.CreateProfiles();

				if (profiles == null)
				{
					Program.logger.WriteLine(message);
					return ExitCode.ToExitCode(AppLayerResult.CSVParsingFailed);
				}

				// A profile of any other type becomes null under the as cast.
				var sendProfiles = profiles.Select(p => p as MsendProfile).ToList();

				bool hasError;

				using (var manager = new MsendManager())
				{
					var (result, errorMessages) = manager.PrepareResultFile(option, profileManager.GetProfileHeaders());

					if (!result)
					{
						errorMessages.ForEach(m => Program.logger.WriteLine(m));
						return ExitCode.ToExitCode(AppLayerResult.CreateResultFailed);
					}

					manager.Execute(sendProfiles);

					// Read inside the using block, before the manager is disposed.
					hasError = manager.HasError;
				}

				Program.logger.WriteLine("Result: " + (hasError ? "Error" : "Done"));

				return ExitCode.ToExitCode(hasError ? AppLayerResult.ExecuteError : AppLayerResult.NoError);
			}

			#endregion

			#region Non-Profile Mode

			// The target is checked before the settings file; VerifyOptionsAndExitIfNotEnough is
			// handed each check together with its message.
			new List<(Func<bool> func, string errorMessage)>
			{
				(func: () => option.IsSpecifyingTargetDevice(), errorMessage: "You must specify a target device or profile."),
				(func: () => option.IsSpecifyingSettingFile(), errorMessage: "You must specify a settings file.")
			}
				.ForEach(e =>
				{
					Program.VerifyOptionsAndExitIfNotEnough(e);
				});

			// Checked before the deploy key is opened and the device is searched.
			if (!System.IO.File.Exists(option.FilePath))
			{
				Console.WriteLine(Resources.SPECIFIED_FILE_DOES_NOT_EXIST);
				return ExitCode.ToExitCode(CallbackResult.CsvFileNotFoundException);
			}

			var deployKey = DeployKey.Open(option);

			using var cts = new CancellationTokenSource();

			var (targetDevice, fromCache) = Program.SearchDeviceAndExitIfFailed(option, Program.configuration);

			// A deploy key's password overrides the password on the found device.
			if (deployKey != null)
			{
				targetDevice.DevicePassword = deployKey.DevicePassword;
			}

			var devices = new List<KeyValuePair<DeviceData, string>>();
			devices.Add(new KeyValuePair<DeviceData, string>(targetDevice, option.FilePath));

			var snmpConfig = Program.configuration.SectionSnmp.ConvertToSnmpConfig();

			var sender = new Umbrella.PF.BusinessLogic.Send.Send();

			var task = sender.SendFile(umbrellaCallbackResult =>
			{
				Program.logger.WriteLine("State: " + McommonProfile.ConvertResultToMessage(umbrellaCallbackResult.Result));
			},
			devices, snmpConfig, cts.Token, fromCache);

			// Blocks on the send; with one device, the first result is the only one.
			Program.PostProcess(task.Result[0]);

			// Status is written for every result except SendWaitingNotBeTaken.
			if (task.Result[0].Result != CallbackResult.SendWaitingNotBeTaken)
			{
				PjlUtil.ExecuteWriteStatus(targetDevice, LogCategory.System);
			}

			return ExitCode.Success;

			#endregion
		}
	}
}
