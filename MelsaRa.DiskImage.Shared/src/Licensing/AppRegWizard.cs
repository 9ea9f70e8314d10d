/*
 * Sets up the base registration wizard for this product. It builds its info from the given
 * license, allows overdue trials, and supplies links, icon, name and version. It also passes a
 * callback that invokes the main-window update delegate when that delegate is not null.
 */
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.License.ClientLib;
using MelsaRa.License.RegWizardLib;
using MelsaRa.License.RegWizardLib.Logic;
using MelsaRa.Shared.Lib.Base.Config;
using System;


namespace MelsaRa.DiskImage.Shared.Licensing;

public class AppRegWizard : RegWizard
{
    public AppRegWizard(Func<bool> updateLicenseInMainWindow, AppClientLicense license)
        : base(new RegWizardInfo(license)
        {
            AllowOverdueTrial = true,
            BuyNowCallback = SharedGlobals.OpenBuyNow,
            OpenHomePageCallback = SharedGlobals.OpenHomePage,
            ProductIcon = SharedGlobals.ApplicationIcon,
            ProductName = SharedGlobals.ApplicationNameFull,
            ProductVersion = Product.VersionWithoutRevision
        }, () => updateLicenseInMainWindow?.Invoke())
	{
	}
}
