/*
 * Drives the app end to end through Phone. Each test starts the host with a beams file, and
 * optionally a Bluetooth state and stored preferences. It then sends tap, pick, toggle and type
 * commands and waits for screens that hold the expected label texts. Each WaitFor only looks at
 * output after the screen it last matched, so a run of WaitFor calls asserts the order of the
 * screens. A newline after a value pins the whole value: "123\n" does not match 123.4, and
 * "Summe.png\n" rejects the " (disabled)" suffix.
 */
using System.Diagnostics;
using Xamarin.Essentials;
using Xunit;

namespace ble.Tests
{
    // One test a job of the app, each through the host as a person uses it.
    public class AppTests
    {
        /// <summary>
        /// Two beams of 100.0 kg and 23.4 kg with battery digits 3 and 2; their total of 123.4
        /// shows as 123 at the default resolution.
        /// </summary>
        const string TwoBeams = "LEAP D 0000000001 100.0 3\nLEAP D 0000000002 23.4 2\n";

        [Fact]
        public void Start_shows_the_stored_sum_and_searches_for_beams()
        {
            using var phone = new Phone("");
            // The sum reads count / weight, so 0 / 0 means nothing has been summed yet in this
            // fresh folder.
            phone.WaitFor("== MainPage", "txtSumme: 0 / 0", "lblBalken1: Waage wird gesucht ...");
        }

        [Fact]
        public void Finding_shows_the_last_ten_characters_of_two_beams_and_passes_over_other_devices()
        {
            // The first two lines must not take a label, so both labels go to the LEAP D beams,
            // each showing the trailing ten characters of its name.
            using var phone = new Phone("Phone 12345678901 1.0 1\nLEAP D 1 2.0 1\n" + TwoBeams);
            phone.WaitFor("lblBalken1: 0000000001", "lblBalken2: 0000000002");
        }

        [Fact]
        public void Finding_says_when_bluetooth_is_off_or_missing()
        {
            // A full beam list is given, so only the adapter state the host reads from BLUETOOTH
            // can explain the message.
            using (var phone = new Phone(TwoBeams, "off"))
                phone.WaitFor("lblBalken1: Bluetooth nicht eingeschaltet");
            using (var phone = new Phone(TwoBeams, "none"))
                phone.WaitFor("lblBalken1: kein Bluetooth verfügbar");
        }

        [Fact]
        public void Finding_no_beam_gives_up_after_thirty_tries()
        {
            using var phone = new Phone("");
            // With an empty beams file no device is ever found, so the only way out is the alert
            // after the last try.
            phone.WaitFor("ALERT Kein Balken gefunden: Schalten Sie die gewünschten Balken ein und starten Sie die app neu. [Ok]");
        }

        [Fact]
        public void Weighing_shows_each_beam_and_the_total()
        {
            using var phone = new Phone(TwoBeams);
            // Battery digit 3 shows as Batt3.png and 2 as Batt2.png; Status4.png is the connected
            // state that Status1.png replaces once a beam is lost.
            phone.WaitFor("txtGewicht: 123\n", "lblGewicht: kg", "cmdNullsetzen: Nullsetzen.png\n", "cmdSummieren: Summe.png\n",
                "imgStatus1: Status4.png", "lblGewicht1: 100.0", "imgBatt1: Batt3.png", "lblGewicht2: 23.4", "imgBatt2: Batt2.png");
            // The first half of a message split over two notifications, and the tail of one before the next, are passed over.
            phone.Notify("UpdatingValue1", "W100.0V");
            phone.Notify("UpdatingValue2", "4V2W23.4V2");
            // Only the first beam's load changes, from 100.0 to 90.0, so the total drops to 113.4
            // and shows as 113.
            phone.Beams("LEAP D 0000000001 90.0 3\nLEAP D 0000000002 23.4 2\n");
            phone.WaitFor("txtGewicht: 113\n", "lblGewicht1: 90.0");
        }

        [Fact]
        public void Resolution_rounds_the_total_to_its_step()
        {
            using var phone = new Phone("LEAP D 0000000011 123.3 3");
            // Before any setting is saved, the default resolution shows 123.3 as 123.
            phone.WaitFor("txtGewicht: 123\n", "cmdSummieren: Summe.png\n");
            // Each pair is a resolution picker index and what 123.3 must turn into. For example,
            // index 5, which settings shows as 5,0, gives 125, the nearest multiple of 5, and
            // index 6 gives 120, the nearest multiple of 10.
            foreach (var (step, total) in new[] { (0, "123.3"), (1, "123.4"), (2, "123.5"), (4, "124"), (5, "125"), (6, "120") })
            {
                phone.Send("tap cmdEinstellungen", "pick txtAufloesung " + step, "tap Speichern");
                // Saving returns to MainPage; waiting for that screen makes sure the new step
                // applies before the next round opens settings.
                phone.WaitFor("== MainPage", "txtGewicht: " + total + "\n");
            }
        }

        [Fact]
        public void Filter_averages_the_newest_readings()
        {
            // Filter 5 is stored before the host starts, so it applies from the first reading of a
            // constant 60.0.
            using var phone = new Phone("LEAP D 0000000012 60.0 3", null, ("bluebeam-Filter", 5));
            // The totals climb by 10, which matches averaging the six newest readings while the
            // older slots still count as zero: 60 × k / 6 for k = 1 to 6.
            foreach (var total in new[] { 10, 20, 30, 40, 50, 60 })
                phone.WaitFor("txtGewicht: " + total + "\n");
            phone.Send("tap cmdEinstellungen", "pick txtFilter 1", "tap Speichern");
            phone.WaitFor("== MainPage");
            phone.Beams("LEAP D 0000000012 80.0 3");
            // With filter 1, two readings are averaged: (60 + 80) / 2 = 70, and then two readings
            // of 80 give 80.
            phone.WaitFor("txtGewicht: 70\n");
            phone.WaitFor("txtGewicht: 80\n");
        }

        [Fact]
        public void A_lost_beam_is_disabled_after_three_seconds_and_reconnects()
        {
            const string beam = "LEAP D 0000000013 50.0 3";
            using var phone = new Phone(beam);
            phone.WaitFor("lblGewicht1: 50.0", "cmdSummieren: Summe.png\n");
            // Timing starts just before the beam vanishes from the file.
            var lost = Stopwatch.StartNew();
            phone.Beams("");
            phone.WaitFor("imgStatus1: Status1.png", "cmdSummieren: Summe_grau.png (disabled)", "cmdNullsetzen: Nullsetzen_grau.png (disabled)");
            // The range brackets the three seconds in the test name and leaves room for the 50 ms
            // polling in WaitFor.
            Assert.InRange(lost.Elapsed.TotalSeconds, 2, 5);
            // The connection error comes after the disabling screen, since WaitFor only reads
            // later output.
            phone.WaitFor("lblBalken1: Fehler beim Verbinden");
            phone.Beams(beam);
            // Writing the same line back lets the app find the beam again and re-enable the
            // buttons.
            phone.WaitFor("imgStatus1: Status4.png", "lblGewicht1: 50.0", "cmdSummieren: Summe.png\n");
        }

        [Fact]
        public void Zero_clears_both_beams()
        {
            using var phone = new Phone("LEAP D 0000000021 100.0 3\nLEAP D 0000000022 23.4 2\n");
            phone.WaitFor("txtGewicht: 123\n", "cmdNullsetzen: Nullsetzen.png\n");
            phone.Send("tap cmdNullsetzen");
            // Both beam labels read zero after one tap, so zeroing covers every connected beam and
            // not just the total.
            phone.WaitFor("txtGewicht: 0\n", "lblGewicht1: 0.0", "lblGewicht2: 0.0");
        }

        [Fact]
        public void Auto_zero_at_start_only_under_the_share_of_the_maximum_load()
        {
            // One beam in kg: 2 % of 1500 kg is 30 kg.
            using (var phone = new Phone("LEAP D 0000000031 20.0 3", null, ("bluebeam-AutoNull", 1)))
            {
                // 20 kg is under the 30 kg share, so the first screen with the sum button enabled
                // already shows a total of 0.
                phone.WaitFor("cmdSummieren: Summe.png\n", "txtGewicht: 0\n");
                phone.WaitFor("lblGewicht1: 0.0");
            }
            // 40 kg is over the 30 kg share, so the load stays as read.
            using (var phone = new Phone("LEAP D 0000000032 40.0 3", null, ("bluebeam-AutoNull", 1)))
                phone.WaitFor("cmdSummieren: Summe.png\n", "txtGewicht: 40\n", "lblGewicht1: 40.0");
        }

        [Fact]
        public void Sum_adds_the_shown_total_but_not_zero_keeps_it_over_a_restart_and_clears()
        {
            using var phone = new Phone("LEAP D 0000000041 100.0 3\nLEAP D 0000000042 23.4 2\n");
            phone.WaitFor("txtGewicht: 123\n", "cmdSummieren: Summe.png\n");
            phone.Send("tap cmdSummieren");
            // One tap adds the shown total of 123, not the raw 123.4, and the count becomes 1.
            phone.WaitFor("txtSumme: 1 / 123\n");
            Assert.Equal(123, Preferences.Get("bluebeam-SummeGewicht", 0.0));

            // Restart keeps the folder, so the stored sum survives while the beams are found
            // again.
            phone.Restart();
            phone.WaitFor("txtSumme: 1 / 123\n", "txtGewicht: 123\n", "cmdNullsetzen: Nullsetzen.png\n");
            phone.Send("tap cmdNullsetzen");
            phone.WaitFor("txtGewicht: 0\n", "lblGewicht1: 0.0", "lblGewicht2: 0.0");
            // Summing a zero total must leave the count at 1. Commands run in order, so waiting
            // for InfoPage ensures that tap was handled before the preference is read.
            phone.Send("tap cmdSummieren", "tap cmdInfo");
            phone.WaitFor("== InfoPage");
            Assert.Equal(1, Preferences.Get("bluebeam-SummeAnzahl", 0));

            phone.Send("tap Schließen", "tap cmdLoeschen");
            phone.WaitFor("txtSumme: 0 / 0\n");
            // The defaults of -1 tell a stored 0 apart from a key that was removed.
            Assert.Equal(0, Preferences.Get("bluebeam-SummeAnzahl", -1));
            Assert.Equal(0, Preferences.Get("bluebeam-SummeGewicht", -1.0));
        }

        [Fact]
        public void Settings_show_the_stored_choices_and_store_only_on_Speichern()
        {
            // Stored indexes show as their choices: resolution 5 as 5,0 and auto-zero 2 as bis 5%.
            using var phone = new Phone("LEAP D 0000000051 100.0 3", null, ("bluebeam-Aufloesung", 5), ("bluebeam-Filter", 3), ("bluebeam-AutoNull", 2));
            phone.WaitFor("lblGewicht1: 100.0", "cmdSummieren: Summe.png\n");
            phone.Send("tap cmdEinstellungen");
            phone.WaitFor("txtHöchstlast: 1500.0", "txtAufloesung: 5,0", "txtEinheit: kg", "txtFilter: 3", "txtAutoNull: bis 5%");
            phone.Send("pick txtEinheit 1", "tap Speichern");
            // Switching the unit to index 1 converts the reading: 100 kg shows as 220.5 lb.
            phone.WaitFor("== MainPage", "lblGewicht: lb", "lblGewicht1: 220.5");
            Assert.Equal(1, Preferences.Get("bluebeam-Einheit", 0));

            // Abbrechen drops both picks, so the stored unit and filter stay as they were.
            phone.Send("tap cmdEinstellungen", "pick txtEinheit 0", "pick txtFilter 0", "tap Abbrechen");
            phone.WaitFor("== MainPage", "lblGewicht: lb");
            Assert.Equal(1, Preferences.Get("bluebeam-Einheit", 0));
            Assert.Equal(3, Preferences.Get("bluebeam-Filter", 0));
        }

        [Fact]
        public void Calibration_takes_only_digits_and_at_least_50_and_scales_the_beam()
        {
            using var phone = new Phone("LEAP D 0000000061 120.5 3");
            phone.WaitFor("lblGewicht1: 120.5", "cmdSummieren: Summe.png\n");
            // 40 is refused because the calibration weight must be at least 50.
            phone.Send("tap cmdEinstellungen", "toggle chkkalibrieren", "type txtKalibriergewicht 40", "tap Kalibrieren");
            phone.WaitFor("ALERT Kalibrierung nicht möglich.: Sie müssen den Balken mit mindestens 50 kg belasten.");
            // ok closes the alert; typing 5x00 leaves 500 because non-digits are dropped.
            phone.Send("ok", "type txtKalibriergewicht 5x00");
            phone.WaitFor("txtKalibriergewicht: 500\n");
            phone.Send("tap Kalibrieren");
            phone.WaitFor("ALERT Kalibrierung wird vorbereitet.: Belasten Sie den Balken mit exakt 500 kg.");
            phone.Send("ok");
            // The file still reports 120.5, so showing 500.0 proves the beam reading is scaled to
            // the calibration weight.
            phone.WaitFor("lblGewicht1: 500.0");
            Assert.Equal(500, Preferences.Get("bluebeam-Kalibriergewicht", 0.0));
        }

        [Fact]
        public void Calibration_needs_a_single_beam()
        {
            using var phone = new Phone(TwoBeams);
            phone.WaitFor("lblBalken2: 0000000002");
            // With two beams found, switching calibration on is refused.
            phone.Send("tap cmdEinstellungen", "toggle chkkalibrieren", "show");
            phone.WaitFor("ALERT Kalibrierung nicht möglich.: Die Kalibrierung kann nur mit einem einzelnen verbundenen Balken durchgeführt werden.");
            // The refusal also turns the switch off and keeps the calibration button disabled.
            phone.WaitFor("chkkalibrieren: off", "cmdKalibrierpunkt: Kalibrieren (disabled)");
        }

        [Fact]
        public void Info_shows_the_version_opens_the_web_page_and_goes_back()
        {
            using var phone = new Phone("");
            phone.Send("tap cmdInfo");
            phone.WaitFor("== InfoPage", "lblVersionNummer: 1.00", "lblVersionName: Standard", "lblVersionDatum: 1.03.2022");
            phone.Send("tap www.vendor.example");
            phone.WaitFor("open https://www.vendor.example\n");
            // Opening info from the settings page checks that Schließen returns to the page it
            // came from, here EinstPage.
            phone.Send("tap Schließen", "tap cmdEinstellungen", "tap cmdInfo");
            phone.WaitFor("== InfoPage", "lblVersionName: Standard");
            phone.Send("tap Schließen");
            phone.WaitFor("== EinstPage");
        }
    }
}
