/*
 * Modal info page that shows the app's version number, name and date from static App values, and
 * shrinks its label fonts on short screens. The constructor builds the XAML controls first, then
 * sizes the fonts, then fills in the version text. The close button pops the modal stack, and the
 * web button hands a fixed address to the system launcher.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ble
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class InfoPage : ContentPage
	{
		public double bildschirmbreite;
		public double bildschirmhöhe;

		public InfoPage ()
		{
			InitializeComponent ();

			// Must follow InitializeComponent, because it sets font sizes on the XAML labels.
			Positionieren ();

			// The version number always shows two decimals, so 1.5 becomes "1.50".
			lblVersionNummer.Text = string.Format ("{0:0.00}", App.Global_Version_Nummer);
			lblVersionName.Text = App.Global_Version_Name;
			lblVersionDatum.Text = App.Global_Version_Datum;

		}

		void ButtonSchliessen_Clicked (object sender, EventArgs e)
		{
			Navigation.PopModalAsync ();
		}

		void ButtonWeb_Clicked (object sender, EventArgs e)
		{
			_ = Launcher.OpenAsync ( new Uri ( "https://www.vendor.example" ) );
		}

		public void Positionieren ()
		{
			// Pixels divided by density give device-independent units, rounded. For example, 1920
			// px at density 3.0 gives 640.
			bildschirmbreite = Convert.ToInt32 ( Math.Round( DeviceDisplay.MainDisplayInfo.Width / DeviceDisplay.MainDisplayInfo.Density));
			bildschirmhöhe = Convert.ToInt32 ( Math.Round( DeviceDisplay.MainDisplayInfo.Height / DeviceDisplay.MainDisplayInfo.Density));
			// Below 600 units tall, headings drop to 18 and the rest to 14. Otherwise the XAML
			// sizes stay.
			if (bildschirmhöhe < 600) {

				lblName.FontSize = 18;
				lblVersion.FontSize = 14;
				lblVersionNummer.FontSize= 14;
				lblVersionDatum.FontSize = 14;
				lblVersionName.FontSize = 14;
				lblImpressum.FontSize = 18;
				lblImpressum1.FontSize = 14;
				lblImpressum2.FontSize = 14;
				lblImpressum3.FontSize = 14;
				lblImpressum4.FontSize= 14;
			}
		}
	}
}
