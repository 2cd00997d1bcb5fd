// Stand-in for the phone platform: it starts the app as Forms.Init() and LoadApplication(new App())
// do on a phone, shows the screen as text and takes a person's touches as commands, one a line:
// tap NAME, type NAME TEXT, pick NAME INDEX, toggle NAME, ok, show, quit.
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace FormsHost
{
    public static class Host
    {
        public static void Main() => Run();

        // Runs the app until quit or the end of input, on the calling thread as its main thread.
        public static void Run(TextReader input = null, TextWriter output = null)
        {
            new Session(input ?? Console.In, output ?? Console.Out).Run();
        }
    }

    class Session
    {
        readonly MainLoop loop = new MainLoop();
        readonly Queue<AlertArguments> alerts = new Queue<AlertArguments>();
        readonly TextReader input;
        readonly TextWriter output;
        Application app;
        string screen;

        public Session(TextReader input, TextWriter output)
        {
            this.input = input;
            this.output = output;
        }

        public void Run()
        {
            Device.PlatformServices = new PlatformServices(loop);
            DependencyService.Register<ISystemResourcesProvider, SystemResources>();
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, alert) =>
            {
                alerts.Enqueue(alert);
                // An alert appears only as this text line, unlike a phone, where DisplayAlert
                // shows a dialog with buttons for the person to press.
                output.WriteLine("ALERT " + alert.Title + ": " + alert.Message + " [" + (alert.Accept == null ? "" : alert.Accept + "/") + alert.Cancel + "]");
            });
            loop.Post(Start);
            var reader = new Thread(() =>
            {
                string line;
                while ((line = input.ReadLine()) != null)
                {
                    var command = line;
                    loop.Post(() => Do(command));
                }
                loop.Post(loop.Quit);
            }) { IsBackground = true };
            reader.Start();
            try
            {
                loop.Run(ShowIfChanged);
            }
            finally
            {
                loop.Quit();
                MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
                if (app != null)
                    app.ModalPushing -= EnablePlatform;
            }
        }

        void Start()
        {
            app = new ble.App();
            app.MainPage.IsPlatformEnabled = true;
            app.ModalPushing += EnablePlatform;
        }

        // As a renderer does, so that the page's alerts reach the host.
        static void EnablePlatform(object sender, ModalPushingEventArgs e) => e.Modal.IsPlatformEnabled = true;

        Page TopPage() => app.MainPage.Navigation.ModalStack.LastOrDefault() ?? app.MainPage;

        void ShowIfChanged()
        {
            if (app == null)
                return;
            var now = Screen();
            if (now != screen)
                output.WriteLine(screen = now);
        }

        string Screen()
        {
            var page = TopPage();
            var names = Names(page);
            var lines = new StringBuilder("== " + page.GetType().Name + Environment.NewLine);
            foreach (var element in Visible(page))
            {
                string value = element switch
                {
                    Label label => label.Text,
                    Entry entry => entry.Text,
                    Picker picker => picker.SelectedItem?.ToString(),
                    Switch toggle => toggle.IsToggled ? "on" : "off",
                    Button button => button.Text,
                    ImageButton button => (button.Source as FileImageSource)?.File,
                    Image image => (image.Source as FileImageSource)?.File,
                    _ => null,
                };
                if (value == null && element is Layout)
                    continue;
                lines.Append(element.GetType().Name);
                if (names.TryGetValue(element, out string name))
                    lines.Append(' ').Append(name);
                lines.Append(": ").Append(value);
                if (!element.IsEnabled)
                    lines.Append(" (disabled)");
                lines.AppendLine();
            }
            return lines.ToString();
        }

        // Each visible control of the page, in order.
        static IEnumerable<VisualElement> Visible(Element element)
        {
            foreach (var child in ((IElementController)element).LogicalChildren.OfType<VisualElement>().Where(child => child.IsVisible))
            {
                yield return child;
                foreach (var grandchild in Visible(child))
                    yield return grandchild;
            }
        }

        // The page's x:Name fields, which XamlG writes.
        static Dictionary<Element, string> Names(Page page)
        {
            var names = new Dictionary<Element, string>();
            foreach (var field in page.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (field.GetCustomAttribute<GeneratedCodeAttribute>()?.Tool.Contains("XamlG") == true && field.GetValue(page) is Element element)
                    names[element] = field.Name;
            }
            return names;
        }

        VisualElement Find(string name)
        {
            var page = TopPage();
            return Names(page).FirstOrDefault(named => named.Value == name).Key as VisualElement
                ?? Visible(page).OfType<Button>().FirstOrDefault(button => button.Text == name);
        }

        void Do(string line)
        {
            var words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return;
            string name = words.Length > 1 ? words[1] : "", text = words.Length > 2 ? words[2] : "";
            switch (words[0])
            {
                case "show":
                    output.WriteLine(screen = Screen());
                    return;
                case "ok":
                    if (alerts.Count == 0)
                        output.WriteLine("no alert to answer");
                    else
                    {
                        var alert = alerts.Dequeue();
                        // This always answers with the accept button when the alert has one, so
                        // the cancel choice that a phone's dialog also offers can't be picked
                        // here.
                        alert.SetResult(alert.Accept != null);
                    }
                    return;
                case "quit":
                    loop.Quit();
                    return;
                case "tap":
                case "type":
                case "pick":
                case "toggle":
                    break;
                default:
                    output.WriteLine("unknown command: " + line);
                    return;
            }
            var control = Find(name);
            if (control == null)
            {
                output.WriteLine("no " + name + " on " + TopPage().GetType().Name);
                return;
            }
            if (!control.IsEnabled)
            {
                output.WriteLine(name + " is disabled");
                return;
            }
            switch (words[0], control)
            {
                case ("tap", Button button):
                    // This raises only the click, not the Pressed and Released events that a real
                    // touch on a phone also sends.
                    button.SendClicked();
                    break;
                case ("tap", ImageButton button):
                    button.SendClicked();
                    break;
                case ("type", Entry entry):
                    // This sets the whole text at once and sends no Completed event, unlike typing
                    // on a phone, which changes the text key by key and sends Completed on the
                    // return key.
                    entry.Text = text;
                    break;
                case ("pick", Picker picker) when int.TryParse(text, out int index):
                    picker.SelectedIndex = index;
                    break;
                case ("toggle", Switch toggle):
                    toggle.IsToggled = !toggle.IsToggled;
                    break;
                default:
                    output.WriteLine("can't " + line);
                    break;
            }
        }
    }
}
