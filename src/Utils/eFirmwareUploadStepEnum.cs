namespace Pelritro.Jaltelio.Commissining.App.Utils
{
	/// <summary>
	/// State of a firmware upload: none running, running, or stopped by the user.
	/// </summary>
	public enum eFirmwareUploadStepEnum
	{
		None,
		Started,
		Stopped
	}
}
