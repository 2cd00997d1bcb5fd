using System;

using Xamarin.Forms;

using Plugin.BLE.Abstractions.Contracts;

namespace ble
{
    public partial class App : Application
    {

        public static double Global_Version_Nummer = 1.0;
        public  static string Global_Version_Name = "Standard";
        public static string Global_Version_Datum = "1.03.2022";

        /// <summary>
        /// Static state shared by all pages. MainPage loads the sums from Preferences at start.
        /// </summary>
        public static double Global_SummeGewicht;

        public static int Global_SummeAnzahl;

        // Auslösen der Kalibrierung
        public static Boolean Global_Kalibrierungauslösen;

        public static Boolean Global_Kalibrierungmöglich;

        public static int Global_Höchstlast;
        public static int Global_Aufloesung;

        public static int Global_Filter;
        public static int Global_AutoNull;
        public static int Global_Einheit;

        public static int Global_Sprache;

        public static double Global_Kalibriergewicht;

        public App()
        {
            // Loads App.xaml before MainPage is built, so application resources exist for the
            // page.
            InitializeComponent();

            MainPage = new MainPage ();


        }

        protected override void OnStart()
        {
            // Handle when your app starts
        }

        protected override void OnSleep()
        {
            // Handle when your app sleeps
        }

        protected override void OnResume()
        {
            // Handle when your app resumes
        }
    }
}
