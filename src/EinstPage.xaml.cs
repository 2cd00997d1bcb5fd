/*
 * Settings page shown modally. The constructor fills the pickers and entries from the App.Global_
 * values and disables the calibration controls. Saving copies the picker indices back into those
 * globals and into Preferences, then closes the page. The calibration switch unlocks weight entry
 * only when App.Global_Kalibrierungmöglich is true. Accepting a calibration weight stores it, sets
 * a trigger flag and closes the page. The TextChanged handlers strip unwanted characters from
 * entries, and Positionieren shrinks fonts on short screens.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

namespace ble
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EinstPage : ContentPage
    {

        /// <summary>
        /// Screen size in device-independent units, rounded to whole numbers; both fields are set
        /// by Positionieren.
        /// </summary>
        public double bildschirmbreite;
        public double bildschirmhöhe;

        public EinstPage()
        {
            InitializeComponent();

            // Must run after InitializeComponent, because the labels and pickers it resizes exist
            // only after that call.
            Positionieren();

            // Dropdown-Menü vorbesetzen

            txtEinheit.SelectedIndex = App.Global_Einheit;
            // SelectedIndex is taken directly from the stored number, so each picker's item order
            // must match the index meaning saved in Preferences.
            txtAufloesung.SelectedIndex = App.Global_Aufloesung;
            txtFilter.SelectedIndex = App.Global_Filter;
            txtAutoNull.SelectedIndex = App.Global_AutoNull;
            txtSprache.SelectedIndex = App.Global_Sprache;
            // The weight is shown without decimals and the maximum load with one, e.g. 123.456
            // becomes "123" and "123.5".
            txtKalibriergewicht.Text = string.Format("{0:0}", App.Global_Kalibriergewicht);
            txtHöchstlast.Text = string.Format("{0:0.0}", App.Global_Höchstlast);


            // Kalibrieren deaktivieren

            cmdKalibrierpunkt.IsEnabled = false;
            // The calibration controls stay off until chkkalibrieren is switched on.
            lblKalibriergewicht.IsEnabled = false;
            txtKalibriergewicht.IsEnabled = false;
        }

		private void ButtonSpeichern_Clicked(object sender, EventArgs e)
		{
            // Dropdown-Menü vorbesetzen
            App.Global_Einheit = txtEinheit.SelectedIndex;
            // Each value goes to the App field for the running session and to Preferences under
            // its own key, so it survives a restart.
            Preferences.Set("bluebeam-Einheit", App.Global_Einheit);

            App.Global_Aufloesung = txtAufloesung.SelectedIndex;
            Preferences.Set("bluebeam-Aufloesung", App.Global_Aufloesung);

            App.Global_Filter = txtFilter.SelectedIndex;
            Preferences.Set("bluebeam-Filter", App.Global_Filter);

            App.Global_AutoNull = txtAutoNull.SelectedIndex;
            Preferences.Set("bluebeam-AutoNull", App.Global_AutoNull);

            App.Global_Sprache = txtSprache.SelectedIndex;
            Preferences.Set("bluebeam-Sprache", App.Global_Sprache);

            // The pop is not awaited; the handler returns while the page closes.
            Navigation.PopModalAsync();
        }

        private void ButtonAbbrechen_Clicked(object sender, EventArgs e)
		{
            // Closes without writing anything, so picker changes made on this page are dropped.
            Navigation.PopModalAsync();
		}


        private void ButtonKalibrierpunkt_Clicked(object sender, EventArgs e)
		{
            // If parsing fails, kalibriergewicht is 0 and is still copied to the global before the
            // check.
            Double.TryParse(txtKalibriergewicht.Text, out double kalibriergewicht);
            App.Global_Kalibriergewicht = kalibriergewicht;
            // A weight of 49 or an unparsable text (0) shows the alert and keeps the page open; 50
            // or more is saved and triggers calibration.
            if (App.Global_Kalibriergewicht < 50)
            {
                DisplayAlert("Kalibrierung nicht möglich.", "Sie müssen den Balken mit mindestens 50 kg belasten.", "Ok");
            }
            else
            {
                Preferences.Set("bluebeam-Kalibriergewicht", App.Global_Kalibriergewicht);
                // The flag stays set after this page closes.
                App.Global_Kalibrierungauslösen = true;
                Navigation.PopModalAsync();
            }
        }


        private void Info_Clicked(object sender, EventArgs e)
        {
            // Pushed on top of this modal page, so closing InfoPage returns here.
            Navigation.PushModalAsync(new InfoPage());
        }

        private void chkkalibrieren_Toggled(object sender, EventArgs e)
        {
            // Funktion: Nullstellen durchführen und Kalibriergewicht eingeben
            // Zeitweise: Nur aktivieren, wenn genau 1 Balken verbunden

            if (chkkalibrieren.IsToggled == true)       // wird aktiviert
            {
                if (App.Global_Kalibrierungmöglich == false)
                {
                    // Switching back off raises Toggled again, and the else branch then disables
                    // the calibration controls.
                    chkkalibrieren.IsToggled = false;
                    DisplayAlert("Kalibrierung nicht möglich.", "Die Kalibrierung kann nur mit einem einzelnen verbundenen Balken durchgeführt werden.", "Ok");
                }
                else
                {
                    cmdKalibrierpunkt.IsEnabled = true;
                    cmdKalibrierpunkt.BackgroundColor = Color.Orange;

                    lblKalibriergewicht.IsEnabled = true;
                    txtKalibriergewicht.IsEnabled = true;
                }
            }
            else                                       // wird deaktiviert
            {
                cmdKalibrierpunkt.IsEnabled = false;
                // Restores the grey background set to replace the orange used while calibration is
                // enabled.
                cmdKalibrierpunkt.BackgroundColor = Color.FromHex("#EEEEEE");

                lblKalibriergewicht.IsEnabled = false;
                txtKalibriergewicht.IsEnabled = false;
            }
            

        }


        /// <summary>
        /// Keeps only the digits 0 to 9, e.g. "12a,5" becomes "125".
        /// </summary>
        private void NumKontrolle(object sender, TextChangedEventArgs e)
        {
            var entry = sender as Entry;
            var val = entry.Text; //Um zu Überprüfen, welchen Wert die Entry enthält.
            String SBAU = "";
            foreach (char c in val)
            {
                switch (c.ToString())
                {
                    case "1":
                    case "2":
                    case "3":
                    case "4":
                    case "5":
                    case "6":
                    case "7":
                    case "8":
                    case "9":
                    case "0":
                        SBAU += c.ToString(); //neue Variable soll bestehen bleiben, s.u.
                        break;
                }
            }
            // Setting Text raises TextChanged again; the second pass finds only digits and
            // produces the same string.
            entry.Text = SBAU;
        }

        /// <summary>
        /// Like NumKontrolle but also keeps '.' and ',', e.g. "1,5kg" becomes "1,5"; several
        /// separators are not prevented.
        /// </summary>
        private void NumKontrolleKomma(object sender, TextChangedEventArgs e)
        {
            var entry = sender as Entry;
            var val = entry.Text; //Um zu Überprüfen, welchen Wert die Entry enthält.
            String SBAU = "";
            foreach (char c in val)
            {
                switch (c.ToString())
                {
                    case "1":
                    case "2":
                    case "3":
                    case "4":
                    case "5":
                    case "6":
                    case "7":
                    case "8":
                    case "9":
                    case "0":
                    case ".":
                    case ",":
                        SBAU += c.ToString(); //neue Variable soll bestehen bleiben, s.u.
                        break;
                }
            }
            entry.Text = SBAU;
        }

        /// <summary>
        /// Same filter as NumKontrolle, digits only.
        /// </summary>
        private void NumKontrolleGanzzahl(object sender, TextChangedEventArgs e)
        {
            var entry = sender as Entry;
            var val = entry.Text; //Um zu Überprüfen, welchen Wert die Entry enthält.
            String SBAU = "";
            foreach (char c in val)
            {
                switch (c.ToString())
                {
                    case "1":
                    case "2":
                    case "3":
                    case "4":
                    case "5":
                    case "6":
                    case "7":
                    case "8":
                    case "9":
                    case "0":
                        SBAU += c.ToString(); //neue Variable soll bestehen bleiben, s.u.
                        break;
                }
            }
            entry.Text = SBAU;
        }


        public void Positionieren()
        {
            // Pixels divided by density give device-independent units, e.g. 480 x 800 pixels at
            // density 1.5 gives 320 x 533.
            bildschirmbreite = Convert.ToInt32(Math.Round(DeviceDisplay.MainDisplayInfo.Width / DeviceDisplay.MainDisplayInfo.Density));  // Bildschirmbreite ermitteln
            bildschirmhöhe = Convert.ToInt32(Math.Round(DeviceDisplay.MainDisplayInfo.Height / DeviceDisplay.MainDisplayInfo.Density));  // Bildschirmhöhe ermitteln

            // Below 600 units of height (533 in the example), the headings drop to 18 and the
            // labels and inputs to 14; larger screens keep the sizes from the XAML.
            if (bildschirmhöhe < 600)
            {
                lblName.FontSize = 18;
                lblKalibrieren.FontSize = 18;

                lblHöchstlast.FontSize = 14;
                lblAufloesung.FontSize = 14;
                lblEinheit.FontSize = 14;
                lblFilter.FontSize = 14;
                lblAutoNull.FontSize = 14;
                lblSprache.FontSize = 14;
                lblKalibriergewicht.FontSize = 14;


                txtHöchstlast.FontSize = 14;
                txtAufloesung.FontSize = 14;
                txtEinheit.FontSize = 14;
                txtFilter.FontSize = 14;
                txtAutoNull.FontSize = 14;
                txtSprache.FontSize = 14;
                txtKalibriergewicht.FontSize = 14;


            }

        }

    }

}
