/*
 * Declares what an application launcher exposes: names, labels, results location, style sheet,
 * spec version, settings, prerequisites and application info.
 */
using Intel.PVT.ApplicationModel.SystemSetting;

namespace Intel.PVT.ApplicationModel
{
	public interface IAppLauncher
	{
		string Name { get; }
		string Label { get; }
		string ResultsDir { get; }
		string ResultsLabel { get; }
		string XsltFileName { get; }
		string SpecVersion { get; }
		ISystemSettings GetSettings();
		ISystemSettings GetPrerequisites();
		IPvtApplication GetAppInfo();
	}
}
