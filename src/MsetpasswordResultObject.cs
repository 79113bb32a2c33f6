/*
 * Result type for password-setting profiles; adds nothing to its base.
 */
using Umbrella.PF.BusinessLogic.Deploy.Mapply;

namespace SettingCommand
{
	public class MsetpasswordResultObject : McommonResultObject
	{

	}
}
