using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.Shared.Lib.UI.Dialogs;
using R = MelsaRa.DiskImage.Resources.Properties.Resources;

namespace MelsaRa.DiskImage.WinApp.UI.Main.Support;

/// <summary>
/// The single entry point for every premium upsell, built on <see cref="PremiumFeatureDialog"/>.
/// Call sites never build content themselves.
/// </summary>
internal static class PremiumDialog
{
	/// <summary>
	/// Builds the standard upsell dialog without an owner and without showing it: the caller
	/// chooses how to present it.
	/// </summary>
	public static PremiumFeatureDialog Create()
	{
		// The product name is fixed here and inserted into the headline format.
		string product = "ALRITRA DiskImage Premium";
		PremiumFeatureContent content = new PremiumFeatureContent
		{
			Headline = string.Format(R.PremiumUpsell_Headline, product),
			Subtitle = R.PremiumUpsell_Subtitle,
			BuyNowText = string.Format(R.PremiumUpsell_UpgradeButton, "Premium"),
			ProductImage = TryLoadProductImage(),
			Features = new[]
			{
				new PremiumFeatureItem(R.PremiumUpsell_Feature1_Title, R.PremiumUpsell_Feature1_Info),
				new PremiumFeatureItem(R.PremiumUpsell_Feature2_Title, R.PremiumUpsell_Feature2_Info),
				new PremiumFeatureItem(R.PremiumUpsell_Feature3_Title, R.PremiumUpsell_Feature3_Info),
			},
		};
		PremiumFeatureContent content2 = content;
		// The buy button runs SharedGlobals.OpenBuyNow; the dialog is returned unshown.
		return new PremiumFeatureDialog(SharedGlobals.OpenBuyNow, content2);
	}

	/// <summary>
	/// Product icon for the dialog: the frame with the largest pixel width of the icon's
	/// multi-size container, or null if it cannot be loaded.
	/// </summary>
	private static ImageSource TryLoadProductImage()
	{
		try
		{
			BitmapDecoder decoder = BitmapDecoder.Create(new Uri(SharedGlobals.ApplicationIcon, UriKind.RelativeOrAbsolute), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
			// Frames[0] is the starting pick, so a single-frame icon still yields an image.
			BitmapFrame best = decoder.Frames[0];
			foreach (BitmapFrame frame in decoder.Frames)
			{
				if (frame.PixelWidth > best.PixelWidth)
				{
					best = frame;
				}
			}
			return best;
		}
		catch
		{
			return null;
		}
	}
}
