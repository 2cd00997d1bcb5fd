/*
 * Finds up to two BLE weighing bars, connects to them, polls each one for its weight and shows the
 * filtered, rounded total. A repeating timer started in the constructor drives this. Every 0.4 s
 * it moves a numeric status for each bar through scan, found, connect, poll and valid-reading
 * stages, starts the connect and request methods without awaiting them, and refreshes the display.
 * Notification handlers parse each bar's reply into a weight and a battery level and set the
 * status the timer reads on its next tick. Zeroing and calibration write commands to the same
 * characteristic and raise flags that pause polling and force the weights to zero while they run.
 * Settings and the running sum are kept in Preferences.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Plugin.BLE;
using Plugin.BLE.Abstractions.Contracts;
using Xamarin.Essentials;


namespace ble
{
    public partial class MainPage : ContentPage
    {
        IBluetoothLE ble;   //Bluetooth objekt: verfügbar, ausgeschaltet
        IAdapter adapter;   //repräsentiert BLE Verbindung der Hardware

        /// <summary>
        /// The first device whose name passes the discovery filter becomes Balken1. The next one
        /// with a different name suffix becomes Balken2.
        /// </summary>
        IDevice Balken1;
        IDevice Balken2;

        /// <summary>
        /// Filled by the connect methods. Each weight link uses the service at index 3 and its
        /// first characteristic, and every command is written to Characteristics1[0] or
        /// Characteristics2[0].
        /// </summary>
        IList<IService> Services1;
        IList<IService> Services2;

        IList<ICharacteristic> Characteristics1;
        IList<ICharacteristic> Characteristics2;

        /// <summary>
        /// Cleared and rebuilt on every notification, so no bytes carry over from one notification
        /// to the next.
        /// </summary>
        List<byte> Balken1_Buffer = new List<byte>();
        List<byte> Balken2_Buffer = new List<byte>();

        /// <summary>
        /// Restarted by each parsed reply and by the timer's step from status 3 to 4. The timer
        /// drops the bar when too much time has passed since then.
        /// </summary>
        DateTime Balken1_Timer;
        DateTime Balken2_Timer;

        double cmdbreite = 0;
        double cmdhöhe = 0;

        /// <summary>
        /// Set to 1 while a connect for that bar is running. The timer starts no connect for either
        /// bar while either flag is 1, so the bars connect one after the other.
        /// </summary>
        int Balken1_Verbinden_Aktiv = 0;
        int Balken2_Verbinden_Aktiv = 0;
        int Gewichtcounter = 0;
        int Scanmodus = 0;
        int Balkenanzahl = 0;

        /// <summary>
        /// Timer period in seconds. It also scales the reading timeout as Delay * 5.
        /// </summary>
        double Delay;
        /// <summary>
        /// Stage read by the timer. -1 and 0 mean scanning; 1, 1.1 and 1.2 mean found and waiting;
        /// 2 means ready to connect; 3 means connected or reply received; 4 means polling; 5 means
        /// valid weight shown. The fractional values are always assigned from the same literals, so
        /// the == tests on double match.
        /// </summary>
        double Balken1_Status;
        double Balken2_Status;

        /// <summary>
        /// While either flag is true, weight requests are skipped and replies set the bar weight to
        /// 0.
        /// </summary>
        bool Nullsetzen_Aktiv = false;
        bool Kalibrieren_Aktiv = false;
        /// <summary>
        /// Counts calls to scannen. The 30th call shows an alert, and later calls start no scan.
        /// </summary>
        int scanversuche = 0;


        int Balken1_GewichtStatus = 0; //0 = wiegen, 1 = daten aufbereiten
        int Balken2_GewichtStatus = 0; //0 = wiegen, 1 = daten aufbereiten
        /// <summary>
        /// Latest sum of both bars. Gesamt_Gewicht1 to Gesamt_Gewicht5 hold the five previous sums,
        /// newest first, for the moving average in gewichtanzeigen.
        /// </summary>
        float Gesamt_Gewicht = 0;
        float Gesamt_Gewicht1 = 0;
        float Gesamt_Gewicht2 = 0;
        float Gesamt_Gewicht3 = 0;
        float Gesamt_Gewicht4 = 0;
        float Gesamt_Gewicht5 = 0;
        /// <summary>
        /// The filtered and rounded total on screen. Summieren_Clicked adds this value, not the raw
        /// sum.
        /// </summary>
        double Gesamt_Anzeigegewicht = 0;
        float Balken1_Gewicht = 0;
        float Balken2_Gewicht = 0;
        String Balken1_Bufferstring = "";
        String Balken2_Bufferstring = "";
        String Balken1_Gewichtstring = "";
        String Balken2_Gewichtstring = "";
        String Balken1_DeviceName;
        String Balken2_DeviceName;

        /// <summary>
        /// Screen size in device-independent units and the height left for the button block, set by
        /// Positionieren.
        /// </summary>
        public double bildschirmbreite;
        public double bildschirmhöhe;
        public double block2höhe;


        public MainPage()  //Konstruktor
        {
            InitializeComponent();

            DeviceDisplay.KeepScreenOn = true;

            ble = CrossBluetoothLE.Current;
            adapter = CrossBluetoothLE.Current.Adapter;

            // Calibration becomes possible only when the discovery handler finds exactly one bar.
            App.Global_Höchstlast = 0;
            App.Global_Kalibrierungauslösen = false;
            App.Global_Kalibrierungmöglich = false;

            // Stored settings with their defaults. A missing resolution defaults to 3, which
            // gewichtanzeigen treats as whole units.
            App.Global_SummeGewicht = Preferences.Get("bluebeam-SummeGewicht", 0.0); //0.0 = Default
            App.Global_SummeAnzahl = Preferences.Get("bluebeam-SummeAnzahl", 0);
            App.Global_Aufloesung = Preferences.Get("bluebeam-Aufloesung", 3);
            App.Global_Filter = Preferences.Get("bluebeam-Filter", 0);
            App.Global_AutoNull = Preferences.Get("bluebeam-AutoNull", 0);
            App.Global_Einheit = Preferences.Get("bluebeam-Einheit", 0);
            App.Global_Sprache = Preferences.Get("bluebeam-Sprache", 0);
            App.Global_Kalibriergewicht = Preferences.Get("bluebeam-Kalibriergewicht", 500.0);

            summeanzeigen();

            Delay = 0.4; // 400 ms;
            Positionieren();

            // -1 makes the first tick only turn the status into 0, so scanning starts on the
            // second tick.
            Balken1_Status = -1;
            Balken2_Status = -1;

            scanversuche = 0;

            // Runs on the UI thread every Delay seconds. The checks are ordered so a bar moves at
            // most one stage per tick, and async work is started without waiting for it.
            Device.StartTimer(TimeSpan.FromSeconds(Delay), () =>
            {

                //Aktivieren-Deaktivieren Schalter in Abhängigkeit von Status.
                if ((Balken1_Status == 5 && cmdSummieren.IsEnabled==false) && ( Balken2_Status == 5 || Balken2_Status<=0) )
                {
                    // Runs once per change from disabled to enabled, because
                    // cmdSummieren.IsEnabled is true afterwards. Bar 2 must also show a valid
                    // reading unless it was never found (status 0 or below). Auto-zero is tried at
                    // the same moment, so it fires after each connect or recovery.
                    aktivieren();
                    autonullstellen();
                }

                if (Balken1_Status>=4)
                {
                    // Sends a request each tick; the reply comes back through UpdatingValue1.
                    gewichtanfordern1();

                    TimeSpan t;
                    // t.Seconds is only the seconds part of the elapsed time, and Delay * 5 is
                    // 2.0, so the bar is dropped once that part reaches 3. Status 1 then leads
                    // back through 1.1 and 1.2 to a new connect.
                    t = DateTime.Now - Balken1_Timer;
                    if (t.Seconds > (Delay * 5))
                    {
                        deaktivieren();
                        Balken1_Status = 1;
                        Balken1_Gewicht = 0;
                        lblGewicht1.Text = "";
                        imgStatus1.Source = "Status1.png";
                        imgBatt1.Source = "Batt0.png";
                    }
                    // A calibration request is acted on only while bar 1 is polling. The flag is
                    // cleared first so kalibrieren starts once per request.
                    if(App.Global_Kalibrierungauslösen==true)
                    {
                        App.Global_Kalibrierungauslösen = false;
                        kalibrieren();
                    }
                }

                if (Balken2_Status>=4)
                {
                    gewichtanfordern2();

                    TimeSpan t;
                    t = DateTime.Now - Balken2_Timer;
                    if (t.Seconds > (Delay * 5))
                    {
                        deaktivieren();
                        Balken2_Status = 1;
                        Balken2_Gewicht = 0;
                        lblGewicht2.Text = "";
                        imgStatus2.Source = "Status1.png";
                        imgBatt2.Source = "Batt0.png";
                    }
                }

                // Status 3 comes from a finished connect or from a reply that did not parse.
                // Either way the bar moves to polling and its timeout starts again.
                if (Balken1_Status == 3 && Balken1_Verbinden_Aktiv == 0)
                {
                    Balken1_Status = 4;
                    Balken1_Timer = DateTime.Now;
                }

                if (Balken2_Status == 3 && Balken2_Verbinden_Aktiv == 0)
                {
                    Balken2_Status = 4;
                    Balken2_Timer = DateTime.Now;
                }

                // Called every tick, so the moving average takes one sample per tick whether or
                // not a new reading arrived.
                gewichtanzeigen();
                               

                // Verbinden
                if (Balken1_Status == 2 && Balken1_Verbinden_Aktiv == 0 && Balken2_Verbinden_Aktiv == 0)
                {
                    // Not awaited; the busy flags stop a second connect from starting while this
                    // one runs.
                    verbinden1();
                }
                if (Balken2_Status == 2 && Balken2_Verbinden_Aktiv == 0 && Balken1_Verbinden_Aktiv == 0)
                {
                    verbinden2();
                }

                //Status entprellen zum Updaten der Anzeige
                if (Balken1_Status == 1.2)
                {
                    // The checks go from 1.2 down to 1, so a status moves one step per tick and 1
                    // needs three ticks to reach 2. In the reverse order it would go from 1 to 2
                    // in one tick.
                    Balken1_Status = 2;
                }
                if (Balken2_Status == 1.2)
                {
                    Balken2_Status = 2;
                }
                if (Balken1_Status == 1.1)
                {
                    Balken1_Status = 1.2;
                }
                if (Balken2_Status == 1.1)
                {
                    Balken2_Status = 1.2;
                }
                if (Balken1_Status == 1)
                {
                    Balken1_Status = 1.1;
                }
                if (Balken2_Status == 1)
                {
                    Balken2_Status = 1.1;
                }


               //Scannen

                if (Balken1_Status == 0)
                {
                    imgStatus1.Source = "Status0.png";
                    // Scanning covers both bars, so bar 2 is reset along with bar 1.
                    Balken2_Status = 0;
                    imgStatus2.Source = "Status0.png";
                    if (ble.IsAvailable)
                    {
                        if (ble.IsOn)
                        {
                            lblBalken1.Text = "keine Waage";
                            lblBalken2.Text = "keine Waage";
                            // Called every tick while bar 1 is at 0. scannen sets -1 before its
                            // first await, and the check at the end of this tick turns it back to
                            // 0. So 30 tries take about 12 s (30 × 0.4 s).
                            scannen();
                        }
                        else
                        {
                            lblBalken1.Text = "Bluetooth nicht eingeschaltet";
                            lblBalken2.Text = "";
                        }
                    }
                    else
                    {
                        lblBalken1.Text = "kein Bluetooth verfügbar";
                        lblBalken2.Text = "";
                    }
                }

                // At start this skips the first tick's scan. Within a tick it undoes the -1 that
                // scannen has just set.
                if (Balken1_Status == -1)
                {
                    Balken1_Status = 0;
                }

                return true; // True = Repeat again, False = Stop the timer
            });

        }


        /// <summary>
        /// Counts tries, alerts once at the 30th, and below 30 starts a BLE scan if none is
        /// running. Found bars arrive through the discovery handler, not through the awaited call.
        /// A scan error is shown as an alert.
        /// </summary>
        async Task scannen()
        {
            scanversuche++;
            if(scanversuche==30)
            {
                lblBalken1.Text = "";
                await DisplayAlert("Kein Balken gefunden", "Schalten Sie die gewünschten Balken ein und starten Sie die app neu.", "Ok");
            }

            if (scanversuche<30)
            { 
                Balken1_Status = -1;
                lblBalken1.Text = "Waage wird gesucht ...";
                lblBalken2.Text = "-";


                try
                {
                    // The handler is attached once, on the first try; later tries only scan again.
                    if (scanversuche == 1) adapter.DeviceDiscovered += async (s, a) =>
                    {
                        lblBalken1.Text = "Waage wird gesucht ...";

                        // Only named devices longer than 10 characters with the six-character
                        // prefix count. Their last 10 characters serve as the bar's name and
                        // identity.
                        if (a.Device.Name != null)
                        {
                            if (a.Device.Name.Length > 10 && a.Device.Name.Substring(0, 6) == "LEAP D")
                            {
                                // Both checks run for the same event. After the first bar is taken
                                // Balkenanzahl is 1, but the second check sees the same name
                                // suffix and skips it.
                                if (Balkenanzahl == 0)
                                {
                                    Balken1_DeviceName = a.Device.Name.Substring(a.Device.Name.Length - 10, 10);
                                    lblBalken1.Text = Balken1_DeviceName;
                                    Balkenanzahl++;
                                    Balken1 = a.Device;
                                    Balken1_Status = 1;
                                    imgStatus1.Source = "Status1.png";
                                    imgBatt1.Source = "Batt0.png";
                                    // Maximum load for one bar is 1500 in kg or 3300 in lb, and
                                    // two bars double it. autonullstellen takes its thresholds
                                    // from this value.
                                    if(App.Global_Einheit==1)
                                    {
                                        App.Global_Höchstlast = 3300;
                                    }
                                    else
                                    {
                                        App.Global_Höchstlast = 1500;
                                    }
                                    // Allowed with one bar and withdrawn when a second is found;
                                    // kalibrieren writes to bar 1 only.
                                    App.Global_Kalibrierungmöglich = true;

                                }
                                if (Balkenanzahl == 1)
                                {
                                    // A repeated advertisement of bar 1 is ignored by comparing
                                    // name suffixes.
                                    if (a.Device.Name.Substring(a.Device.Name.Length - 10, 10) != Balken1_DeviceName)
                                    {
                                        Balken2_DeviceName = a.Device.Name.Substring(a.Device.Name.Length - 10, 10);
                                        lblBalken2.Text = Balken2_DeviceName;
                                        Balkenanzahl++;
                                        Balken2 = a.Device;
                                        Balken2_Status = 1;
                                        imgStatus2.Source = "Status1.png";
                                        imgBatt2.Source = "Batt0.png";
                                        if (App.Global_Einheit == 1)
                                        {
                                            App.Global_Höchstlast = 6600;
                                        }
                                        else
                                        {
                                            App.Global_Höchstlast = 3000;
                                        }
                                        App.Global_Kalibrierungmöglich = false;

                                        // Scanning is stopped only after the second bar; with one
                                        // bar it keeps running.
                                        await ble.Adapter.StopScanningForDevicesAsync();
                                    }
                                }
                            }
                        }

                    };

                    if (ble.Adapter.IsScanning == false)
                    {
                        await adapter.StartScanningForDevicesAsync();
                    }

                }
                catch (Exception ex)
                {
                    await DisplayAlert("Fehler beim Scannen der BLE Geräte", ex.Message.ToString(), "Ok");
                }
            }

        }


        /// <summary>
        /// Connects bar 1, subscribes to the first characteristic of the service at index 3 and
        /// sets status 3 for the timer. Any failure, including fewer than four services, ends in
        /// the catch, which returns the bar to status 1 so the timer retries after the waiting
        /// steps. The busy flag is cleared on both paths.
        /// </summary>
        async Task verbinden1()
        {
            Balken1_Verbinden_Aktiv = 1;
            try
            {
                lblBalken1.Text = "Verbinden " + Balken1_DeviceName + "...";
                await adapter.ConnectToDeviceAsync(Balken1);

                var services1 = await Balken1.GetServicesAsync();
                Services1 = (IList<IService>)services1;

                var characteristics1 = await Services1[3].GetCharacteristicsAsync();
                Characteristics1 = (IList<ICharacteristic>)characteristics1;
                var characteristic1 = Characteristics1[0];

                // Removing first means a handler left from an earlier connect on this
                // characteristic object is not attached twice.
                characteristic1.ValueUpdated -= UpdatingValue1;
                characteristic1.ValueUpdated += UpdatingValue1;
                await characteristic1.StartUpdatesAsync();

                // The timer turns this into 4 only after the busy flag below is cleared.
                Balken1_Status = 3;
                imgStatus1.Source = "Status3.png";
                imgBatt1.Source = "Batt0.png";
     
            }
            catch (Exception)
            {
                lblBalken1.Text = "Fehler beim Verbinden";
                Balken1_Status = 1;
                Balken1_Gewicht = 0;
                lblGewicht1.Text = "";
                imgStatus1.Source = "Status1.png";
                imgBatt1.Source = "Batt0.png";
            }
            Balken1_Verbinden_Aktiv = 0;
        }

        /// <summary>
        /// Bar 2 version of verbinden1, using Services2, Characteristics2 and UpdatingValue2.
        /// </summary>
        async Task verbinden2()
        {
            Balken2_Verbinden_Aktiv = 1;
            try
            {
                lblBalken2.Text = "Verbinden " + Balken2_DeviceName + "...";
                await adapter.ConnectToDeviceAsync(Balken2);

                var services2 = await Balken2.GetServicesAsync();
                Services2 = (IList<IService>)services2;

                var characteristics2 = await Services2[3].GetCharacteristicsAsync();
                Characteristics2 = (IList<ICharacteristic>)characteristics2;
                var characteristic2 = Characteristics2[0];

                characteristic2.ValueUpdated -= UpdatingValue2;
                characteristic2.ValueUpdated += UpdatingValue2;
                await characteristic2.StartUpdatesAsync();

                Balken2_Status = 3;
                imgStatus2.Source = "Status3.png";
                imgBatt2.Source = "Batt0.png";

            }
            catch (Exception)
            {
                lblBalken2.Text = "Fehler beim Verbinden";
                Balken2_Status = 1;
                Balken2_Gewicht = 0;
                lblGewicht2.Text = "";
                imgStatus2.Source = "Status1.png";
                imgBatt2.Source = "Batt0.png";
            }
            Balken2_Verbinden_Aktiv = 0;
        }


        /// <summary>
        /// Writes the request to the characteristic that also delivers the replies. It is skipped
        /// while zeroing or calibrating, so only that command is written then. The timer starts it
        /// without await, and a failed write shows an alert.
        /// </summary>
        async void gewichtanfordern2()
        {
            if (Nullsetzen_Aktiv == false && Kalibrieren_Aktiv==false)
            {
                String text = "$WEI#";
                byte[] data = System.Text.Encoding.UTF8.GetBytes(text);
                try
                {
                    // Set to 0 before each request; the reply handler sets it to 1.
                    Balken2_GewichtStatus = 0;
                    await Characteristics2[0].WriteAsync(data);
                }
                catch (Exception ex)
                {
                    DisplayAlert("Fehler beim Lesen von Balken" + Balken2_DeviceName, ex.Message.ToString(), "Ok");
                }
            }
        }

        /// <summary>
        /// Bar 1 version of gewichtanfordern2.
        /// </summary>
        async void gewichtanfordern1()
        {
            if (Nullsetzen_Aktiv == false && Kalibrieren_Aktiv == false)
            {
                String text = "$WEI#";
                byte[] data = System.Text.Encoding.UTF8.GetBytes(text);
                try
                {
                    Balken1_GewichtStatus = 0;
                    await Characteristics1[0].WriteAsync(data);
                }
                catch (Exception ex)
                {
                    DisplayAlert("Fehler beim Lesen von Balken" + Balken1_DeviceName, ex.Message.ToString(), "Ok");
                }
            }
        }


        /// <summary>
        /// Handles each bar 1 notification on the UI thread, because it updates controls. Weight,
        /// battery icon and status 5 are set only when the reply passes the format check. A reply
        /// that fails the check leaves status 3, which the timer turns into 4 with a fresh timeout.
        /// </summary>
        void UpdatingValue1(object sender, Plugin.BLE.Abstractions.EventArgs.CharacteristicUpdatedEventArgs args)

        {
            Device.BeginInvokeOnMainThread(() =>
            {
                Balken1_GewichtStatus = 1;

                Balken1_Buffer.Clear();
                Balken1_Bufferstring = "";

                Balken1_Buffer.AddRange(args.Characteristic.Value);

                foreach (byte item in Balken1_Buffer)
                {
                    // Each byte becomes the char with the same code, one char per byte.
                    Balken1_Bufferstring += Convert.ToChar(item).ToString();
                }

                Balken1_Status = 3;
                if (Balken1_Bufferstring.Contains("W") && Balken1_Bufferstring.Contains("V") && Balken1_Bufferstring.Contains(".")
                    && Balken1_Bufferstring.IndexOf("W") < Balken1_Bufferstring.IndexOf(".") && Balken1_Bufferstring.IndexOf(".") < Balken1_Bufferstring.IndexOf("V") && Balken1_Bufferstring.IndexOf("V") < Balken1_Bufferstring.Length - 1)
                {
                    int startpoint = Balken1_Bufferstring.IndexOf("W");
                    int endpoint = Balken1_Bufferstring.IndexOf("V");
                    int decimalpoint = Balken1_Bufferstring.IndexOf(".");

                    // The weight is the text between W and the point plus the digits between the
                    // point and V, so the point is dropped. Example: "W123.4V3" gives "1234",
                    // which is 123.4 kg after dividing by 10. A leading minus stays in. The
                    // condition above passes only W before the point, the point before V and a
                    // character after V, so a message split over notifications is passed over.
                    Balken1_Gewichtstring = Balken1_Bufferstring.Substring(startpoint + 1, decimalpoint - startpoint - 1) + Balken1_Bufferstring.Substring(decimalpoint + 1, endpoint - decimalpoint - 1);

                    if (Nullsetzen_Aktiv == false  && Kalibrieren_Aktiv == false)
                    {
                        // Unit 0 is kg. Otherwise the tenths are converted to lb: 1234 gives 1234
                        // / 1000000 × 220462 ≈ 272.05.
                        if (App.Global_Einheit == 0)
                        {
                            Balken1_Gewicht = float.Parse(Balken1_Gewichtstring) / 10.0F;
                        }
                        else
                        {
                            Balken1_Gewicht = float.Parse(Balken1_Gewichtstring) / 1000000.0F * 220462.0F;
                        }
                    }
                    else
                    {
                        // While zeroing or calibrating, the reply still arrives but the bar counts
                        // as 0.
                        Balken1_Gewicht = 0;
                    }
                    Balken1_Timer = DateTime.Now;
                    imgStatus1.Source = "Status4.png";
                    lblBalken1.Text = Balken1_DeviceName;

                    lblGewicht1.Text = String.Format("{0:0.0}", Balken1_Gewicht);

                    // The battery icon comes from the single character right after V, so "V3"
                    // selects Batt3.png.
                    imgBatt1.Source = "Batt" + Balken1_Bufferstring.Substring(endpoint + 1, 1) + ".png";

                    Balken1_Status = 5;
                }

            });

        }


        /// <summary>
        /// Bar 2 version of UpdatingValue1, with the same parsing, conversion and battery icon.
        /// </summary>
        void UpdatingValue2(object sender, Plugin.BLE.Abstractions.EventArgs.CharacteristicUpdatedEventArgs args)

        {
            Device.BeginInvokeOnMainThread(() =>
            {
                Balken2_GewichtStatus = 1;

                Balken2_Buffer.Clear();
                Balken2_Bufferstring = "";

                Balken2_Buffer.AddRange(args.Characteristic.Value);

                foreach (byte item in Balken2_Buffer)
                {
                    Balken2_Bufferstring += Convert.ToChar(item).ToString();
                }

                Balken2_Status = 3;

                if (Balken2_Bufferstring.Contains("W") && Balken2_Bufferstring.Contains("V") && Balken2_Bufferstring.Contains(".")
                    && Balken2_Bufferstring.IndexOf("W") < Balken2_Bufferstring.IndexOf(".") && Balken2_Bufferstring.IndexOf(".") < Balken2_Bufferstring.IndexOf("V") && Balken2_Bufferstring.IndexOf("V") < Balken2_Bufferstring.Length - 1)
                {
                    int startpoint = Balken2_Bufferstring.IndexOf("W");
                    int endpoint = Balken2_Bufferstring.IndexOf("V");
                    int decimalpoint = Balken2_Bufferstring.IndexOf(".");

                    // Same split as bar 1: "W-12.5V2" gives "-125", which is -12.5 kg with battery
                    // icon 2.
                    Balken2_Gewichtstring = Balken2_Bufferstring.Substring(startpoint + 1, decimalpoint - startpoint - 1) + Balken2_Bufferstring.Substring(decimalpoint + 1, endpoint - decimalpoint - 1);

                    if (Nullsetzen_Aktiv == false && Kalibrieren_Aktiv == false)
                    {
                        if (App.Global_Einheit == 0)
                        {
                            Balken2_Gewicht = float.Parse(Balken2_Gewichtstring) / 10.0F;
                        }
                        else
                        {
                            Balken2_Gewicht = float.Parse(Balken2_Gewichtstring) / 1000000.0F * 220462.0F;
                        }
                    }
                    else
                    {
                        Balken2_Gewicht = 0;
                    }
                    lblBalken2.Text = Balken2_DeviceName;
                    imgStatus2.Source = "Status4.png";
                    Balken2_Timer = DateTime.Now;

                    lblGewicht2.Text = String.Format("{0:0.0}", Balken2_Gewicht);


                    imgBatt2.Source = "Batt" + Balken2_Bufferstring.Substring(endpoint + 1, 1) + ".png";

                    Balken2_Status = 5;
                }
            });

        }




        /// <summary>
        /// Shifts the history, adds the two current bar weights, and averages the last
        /// Global_Filter + 1 sums. Filter values 1 to 5 average 2 to 6 sums, and any other value
        /// shows the raw sum. The result is then rounded to the step chosen by Global_Aufloesung.
        /// </summary>
        void gewichtanzeigen()
        {
            Gesamt_Gewicht5 = Gesamt_Gewicht4;
            Gesamt_Gewicht4 = Gesamt_Gewicht3;
            Gesamt_Gewicht3 = Gesamt_Gewicht2;
            Gesamt_Gewicht2 = Gesamt_Gewicht1;
            Gesamt_Gewicht1 = Gesamt_Gewicht;

            Gesamt_Gewicht = Balken1_Gewicht + Balken2_Gewicht;

            // Filter 2 with sums 10, 11 and 12 shows 11. At start the history is 0, so the first
            // ticks average in zeros.
            switch (App.Global_Filter)
            {
                case 5:
                    Gesamt_Anzeigegewicht = (Gesamt_Gewicht + Gesamt_Gewicht1 + Gesamt_Gewicht2 + Gesamt_Gewicht3 + Gesamt_Gewicht4 + Gesamt_Gewicht5) / 6;
                    break;

                case 4:
                    Gesamt_Anzeigegewicht = (Gesamt_Gewicht + Gesamt_Gewicht1 + Gesamt_Gewicht2 + Gesamt_Gewicht3 + Gesamt_Gewicht4) / 5;

                    break;
                case 3:
                    Gesamt_Anzeigegewicht = (Gesamt_Gewicht + Gesamt_Gewicht1 + Gesamt_Gewicht2 + Gesamt_Gewicht3) / 4;
                    break;
                case 2:
                    Gesamt_Anzeigegewicht = (Gesamt_Gewicht + Gesamt_Gewicht1 + Gesamt_Gewicht2) / 3;
                    break;
                case 1:
                    Gesamt_Anzeigegewicht = (Gesamt_Gewicht + Gesamt_Gewicht1) / 2; 
                    break;
                default:
                    Gesamt_Anzeigegewicht = Gesamt_Gewicht;
                    break;
            }

            // Steps by resolution: 0 → 0.1, 1 → 0.2, 2 → 0.5, 4 → 2, 5 → 5, 6 → 10, any other
            // value → 1. Dividing, rounding and multiplying back snaps to the step. 123.37 with
            // resolution 2 gives 24.674 → 24.7 → 123.5; with resolution 5 it gives 24.674 → 25 →
            // 125.
            switch (App.Global_Aufloesung)
            {
                case 0:
                    Gesamt_Anzeigegewicht = Math.Round(Gesamt_Anzeigegewicht, 1, MidpointRounding.AwayFromZero);
                    txtGewicht.Text = String.Format("{0:0.0}", Gesamt_Anzeigegewicht);
                    break;

                case 1:
                    Gesamt_Anzeigegewicht = Math.Round(Gesamt_Anzeigegewicht / 2.0F, 1, MidpointRounding.AwayFromZero) * 2.0F;
                    txtGewicht.Text = String.Format("{0:0.0}", Gesamt_Anzeigegewicht);
                    break;
                case 2:
                    Gesamt_Anzeigegewicht = Math.Round(Gesamt_Anzeigegewicht / 5.0F, 1, MidpointRounding.AwayFromZero) * 5.0F;
                    txtGewicht.Text = String.Format("{0:0.0}", Gesamt_Anzeigegewicht);
                    break;
                case 4:
                    Gesamt_Anzeigegewicht = Math.Round(Gesamt_Anzeigegewicht / 2.0F, 0, MidpointRounding.AwayFromZero) * 2.0F;
                    txtGewicht.Text = String.Format("{0:0}", Gesamt_Anzeigegewicht);
                    break;
                case 5:
                    Gesamt_Anzeigegewicht = Math.Round(Gesamt_Anzeigegewicht / 5.0F, 0, MidpointRounding.AwayFromZero) * 5.0F;
                    txtGewicht.Text = String.Format("{0:0}", Gesamt_Anzeigegewicht);
                    break;
                case 6:
                    Gesamt_Anzeigegewicht = Math.Round(Gesamt_Anzeigegewicht / 10.0F, 0, MidpointRounding.AwayFromZero) * 10.0F;
                    txtGewicht.Text = String.Format("{0:0}", Gesamt_Anzeigegewicht);
                    break;

                default:
                    Gesamt_Anzeigegewicht = Math.Round(Gesamt_Anzeigegewicht, 0, MidpointRounding.AwayFromZero);
                    txtGewicht.Text = String.Format("{0:0}", Gesamt_Anzeigegewicht);
                    break;
            }
            // The unit label follows Global_Einheit on every tick.
            if (App.Global_Einheit == 0)
            {
                lblGewicht.Text = "kg";
            }
            else
            {
                lblGewicht.Text = "lb";
            }
        }

        /// <summary>
        /// Shows the count and total. The total keeps one decimal for resolutions 0 to 2 and shows
        /// whole numbers otherwise, matching the live display.
        /// </summary>
        void summeanzeigen()

        {

            switch (App.Global_Aufloesung)
            {
                case 0:
                    txtSumme.Text = String.Format("{0:0}", App.Global_SummeAnzahl) + " / " + String.Format("{0:0.0}", App.Global_SummeGewicht);
                    break;

                case 1:
                    txtSumme.Text = String.Format("{0:0}", App.Global_SummeAnzahl) + " / " + String.Format("{0:0.0}", App.Global_SummeGewicht);
                    break;

                case 2:
                    txtSumme.Text = String.Format("{0:0}", App.Global_SummeAnzahl) + " / " + String.Format("{0:0.0}", App.Global_SummeGewicht);
                    break;

                default:
                    txtSumme.Text = String.Format("{0:0}", App.Global_SummeAnzahl) + " / " + String.Format("{0:0}", App.Global_SummeGewicht);
                    break;
            }


        }

        /// <summary>
        /// Converts the display size from pixels to device-independent units by dividing by
        /// density. block2höhe is that height less 2 × 150.
        /// </summary>
        public void Positionieren()
        {

            bildschirmbreite = Convert.ToInt32(Math.Round(DeviceDisplay.MainDisplayInfo.Width / DeviceDisplay.MainDisplayInfo.Density));
            bildschirmhöhe = Convert.ToInt32(Math.Round(DeviceDisplay.MainDisplayInfo.Height / DeviceDisplay.MainDisplayInfo.Density));

            block2höhe = bildschirmhöhe - 150-150;

            // Screens under 600 units high get smaller fonts and a tighter unit label margin.
            if (bildschirmhöhe < 600)
            {
                lblName.FontSize = 18;
                txtGewicht.FontSize = 80;
                lblGewicht.Margin = new Thickness(0, 10,-10,28);

                lblBalken1.FontSize = 14;
                lblBalken2.FontSize = 14;

                lblGewicht1.FontSize = 14;
                lblGewicht2.FontSize = 14;
            }

            // Buttons take 44% of the width and 44% of block2höhe, with the height capped at the
            // width. A 400 × 800 screen gives block2höhe 500 and width 176, and the height of 220
            // is capped to 176.
            cmdbreite = bildschirmbreite * 0.44;
            cmdhöhe = block2höhe * 0.44;
            if (cmdhöhe>cmdbreite)
            {
                cmdhöhe = cmdbreite;
            }

            cmdNullsetzen.WidthRequest = cmdbreite;
            cmdNullsetzen.HeightRequest = cmdhöhe;

            cmdSummieren.WidthRequest = cmdbreite;
            cmdSummieren.HeightRequest = cmdhöhe;

            // block1 is shown only when App.Global_Version_Name is not "Standard", and only then
            // are cmdTierwiegen and cmdTara sized.
            if (App.Global_Version_Name=="Standard")
            {
                block1.IsVisible = false;
            }
            else
            {
                block1.IsVisible = true;

                cmdTierwiegen.WidthRequest = cmdbreite;
                cmdTierwiegen.HeightRequest = cmdhöhe;

                cmdTara.WidthRequest = cmdbreite;
                cmdTara.HeightRequest = cmdhöhe;
            }
        }


        /// <summary>
        /// Enables cmdSummieren, cmdTierwiegen and cmdNullsetzen and shows the weight in black.
        /// cmdSummieren.IsEnabled doubles as the flag the timer checks before calling this again.
        /// </summary>
        void aktivieren()
        {

            cmdSummieren.Source = "Summe.png";
            cmdSummieren.IsEnabled = true;
            cmdSummieren.BackgroundColor = Color.Orange;

            cmdTierwiegen.Source = "Pig.png";
            cmdTierwiegen.IsEnabled = true;
            cmdTierwiegen.BackgroundColor = Color.Orange;

            cmdNullsetzen.Source = "Nullsetzen.png";
            cmdNullsetzen.IsEnabled = true;
            cmdNullsetzen.BackgroundColor = Color.Orange;

            txtGewicht.TextColor = Color.Black;
            lblGewicht.TextColor = Color.Black;

        }

        /// <summary>
        /// Greys out the same three buttons and turns the weight red. The timer calls this when
        /// either bar times out, and aktivieren runs again only after valid readings return.
        /// </summary>
        void deaktivieren()
        {
            cmdSummieren.Source = "Summe_grau.png";
            cmdSummieren.IsEnabled = false;
            cmdSummieren.BackgroundColor = Color.FromHex("#EEEEEE");

            cmdTierwiegen.Source = "Pig_grau.png";
            cmdTierwiegen.IsEnabled = false;
            cmdTierwiegen.BackgroundColor = Color.FromHex("#EEEEEE");

            cmdNullsetzen.Source = "Nullsetzen_grau.png";
            cmdNullsetzen.IsEnabled = false;
            cmdNullsetzen.BackgroundColor = Color.FromHex("#EEEEEE");

            txtGewicht.TextColor = Color.Red;
            lblGewicht.TextColor = Color.Red;
        }

        /// <summary>
        /// Asks the user to load the bar, then writes one calibration command to bar 1 only. The
        /// calibration weight goes into the command as a four-digit zero-padded number (500 becomes
        /// 0500) before the closing #. Kalibrieren_Aktiv pauses requests and zeroes replies until
        /// the method ends.
        /// </summary>
        async void kalibrieren()
        {

            String text = "$TN2203010909W" + String.Format("{0:0000}", App.Global_Kalibriergewicht) + "#";
            byte[] data = Encoding.UTF8.GetBytes(text);
            int fehler = 0;

            await DisplayAlert("Kalibrierung wird vorbereitet.", "Belasten Sie den Balken mit exakt " + String.Format("{0:0}", App.Global_Kalibriergewicht)+  " kg.", "Ok");

            Kalibrieren_Aktiv = true;
            // Thread.Sleep blocks the UI thread for 1 s, so ticks and queued reply handling wait
            // until it ends.
            System.Threading.Thread.Sleep(1000);

            // Written only if bar 1 is polling; otherwise nothing is sent and the flag is simply
            // cleared.
            if (Balken1_Status >= 4)
            {
                try
                {
                    Balken1_GewichtStatus = 1;
                    await Characteristics1[0].WriteAsync(data);

                }
                catch (Exception ex)
                {
                    fehler = 1;
                    Kalibrieren_Aktiv = false;
                    DisplayAlert("Fehler beim Kalibrieren von Balken" + Balken1_DeviceName, ex.Message.ToString(), "Ok");
                }
            }

            if (fehler == 0)
            {
                gewichtanzeigen();

            }

            Kalibrieren_Aktiv = false;

        }

        /// <summary>
        /// Sends the zero command to every bar that is polling, with the zero flag set so requests
        /// pause and replies count as 0. If every write succeeds, the history and both bar weights
        /// are cleared so the average restarts from 0. After a failed write they are kept.
        /// </summary>
        async void nullstellen()
        {
            String text = "$CLE#";
            byte[] data = Encoding.UTF8.GetBytes(text);
            int fehler = 0;

            Nullsetzen_Aktiv = true;
            // Blocks the UI thread for 0.5 s before any write; both callers run on that thread.
            System.Threading.Thread.Sleep(500);

            if (Balken1_Status>=4)
            {
                try
                {
                    Balken1_GewichtStatus = 1;
                    await Characteristics1[0].WriteAsync(data);

                }
                catch (Exception ex)
                {
                    fehler = 1;
                    Nullsetzen_Aktiv = false;
                    DisplayAlert("Fehler beim Nullstellen von Balken" + Balken1_DeviceName, ex.Message.ToString(), "Ok");
                }
            }

            if (Balken2_Status>=4)
            {
                try
                {
                    Balken2_GewichtStatus = 1;
                    await Characteristics2[0].WriteAsync(data);

                }
                catch (Exception ex)
                {
                    fehler = 1;
                    Nullsetzen_Aktiv = false;
                    DisplayAlert("Fehler beim Nullstellen von Balken" + Balken2_DeviceName, ex.Message.ToString(), "Ok");
                }
            }

            if(fehler==0)
            {
                Gesamt_Gewicht5 = 0;
                Gesamt_Gewicht4 = 0;
                Gesamt_Gewicht3 = 0;
                Gesamt_Gewicht2 = 0;
                Gesamt_Gewicht1 = 0;
                Gesamt_Gewicht = 0;
                Balken1_Gewicht = 0;
                Balken2_Gewicht = 0;

                gewichtanzeigen();
            }
            Nullsetzen_Aktiv = false;
        }

        /// <summary>
        /// Zeroes when the current sum is below a share of Global_Höchstlast: 1 → 2%, 2 → 5%, 3 →
        /// 10%, 4 → 20%, 5 → 50%. Setting 6 always zeroes, and any other value never does. One bar
        /// in kg with setting 1 zeroes below 30 kg (1500 × 0.02).
        /// </summary>
        void autonullstellen()
        {
   
            switch (App.Global_AutoNull)
            {
                case 1:
                    if(Balken1_Gewicht + Balken2_Gewicht < App.Global_Höchstlast*0.02)
                    {
                        nullstellen();
                    }
                    break;

                case 2:
                    if (Balken1_Gewicht + Balken2_Gewicht < App.Global_Höchstlast * 0.05)
                    {
                        nullstellen();
                    }
                    break;
                case 3:
                    if (Balken1_Gewicht + Balken2_Gewicht < App.Global_Höchstlast * 0.1)
                    {
                        nullstellen();
                    }
                    break;
                case 4:
                    if (Balken1_Gewicht + Balken2_Gewicht < App.Global_Höchstlast * 0.2)
                    {
                        nullstellen();
                    }
                    break;
                case 5:
                    if (Balken1_Gewicht + Balken2_Gewicht < App.Global_Höchstlast * 0.5)
                    {
                        nullstellen();
                    }
                    break;
                case 6:
                        nullstellen();
                    break;
                default:
                    break;
            }
        }

        void Einstellungen_Clicked(object sender, EventArgs e)
        {
            Navigation.PushModalAsync(new EinstPage());
        }

        void Info_Clicked(object sender, EventArgs e)
        {
            Navigation.PushModalAsync(new InfoPage());
        }

        void Nullsetzen_Clicked(object sender, EventArgs e)
        {
            nullstellen();
        }

        /// <summary>
        /// A shown 0 is not counted. The count and total are stored at once, and the constructor
        /// reads them back on the next start.
        /// </summary>
        void Summieren_Clicked(object sender, EventArgs e)
        {
            if(Gesamt_Anzeigegewicht !=0)
            { 
                App.Global_SummeAnzahl = App.Global_SummeAnzahl + 1;
                App.Global_SummeGewicht = App.Global_SummeGewicht + Gesamt_Anzeigegewicht;
                Preferences.Set("bluebeam-SummeAnzahl", App.Global_SummeAnzahl);
                Preferences.Set("bluebeam-SummeGewicht", App.Global_SummeGewicht);
                summeanzeigen();
            }
        }


        void Tierwiegen_Clicked(object sender, EventArgs e)
        {

        }

        void Tara_Clicked(object sender, EventArgs e)
        {

        }


        /// <summary>
        /// Clears the count and total, stores the cleared values and refreshes the sum display.
        /// </summary>
        void Loeschen_Clicked(object sender, EventArgs e)
        {
            App.Global_SummeAnzahl = 0;
            App.Global_SummeGewicht = 0;
            Preferences.Set("bluebeam-SummeAnzahl", App.Global_SummeAnzahl);
            Preferences.Set("bluebeam-SummeGewicht", App.Global_SummeGewicht);
            summeanzeigen();
        }

    }


}
