/*
 * XAML markup extension that returns the localized resource string named by Text, which can be
 * given as element content; a null Text yields an empty string.
 */
using System;
using Seagull.Mobile.PrintPortal.Properties;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Seagull.Mobile.PrintPortal
{
	[ContentProperty("Text")]
	public class ResourcesExtension : IMarkupExtension
	{
		public string Text { get; set; }

		public object ProvideValue(IServiceProvider serviceProvider)
		{
			if (Text == null)
				return string.Empty;

			return AppResources.ResourceManager.GetString (Text);
		}
	}
}
