using Umbrella.PF.BusinessLogic.Deploy.Mapply;

namespace SettingCommand
{
	/// <summary>
	/// As MsetpasswordCommand.
	/// </summary>
	public class MsetpasswordProfile : McommonProfile
	{
		/// <summary>
		/// Gets or sets <see cref="string"/>.
		/// </summary>
		public string NewPassword { get; set; } = "";

		/// <summary>
		/// NewPassword starts as an empty string, so it is never null before assignment.
		/// </summary>
		public MsetpasswordProfile(string[] values = null) : base(values)
		{ }
	}
}
