using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using ReplyWithAtt;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>The add-in connected to the Outlook stand-in as OUTLOOK.exe connects it, on a copy of
    /// the sample store; the demo notice is answered Cancel by a timer, which counts it.</summary>
    public class JobTests : IDisposable
    {
        private const string Tag = "http://schemas.microsoft.com/mapi/proptag/0x";
        private const string MessageKey = @"Software\Microsoft\Office\16.0\Outlook\Message";
        private readonly string store = Path.GetTempFileName();
        private readonly _Application app;
        private readonly Explorer explorer;
        private readonly Timer closer = new Timer { Interval = 50 };
        private int notices;

        public JobTests()
        {
            // Overwrite must be allowed because GetTempFileName has already created the file.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample-store.txt"), store, true);
            app = new _Application(store);
            explorer = app.ActiveExplorer();
            explorer.Show();
            explorer.Activate();
            // Keys reach only the active window: wait until the window manager has made it so.
            for (int i = 0; i < 500 && Form.ActiveForm != explorer; i++)
            {
                // Pumps messages so the activation can land; after 500 tries of 10 ms, about five
                // seconds, it goes on regardless.
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
            closer.Tick += (s, e) =>
            {
                // ToList copies the forms first, since closing one changes OpenForms during the
                // loop; every form that is not an Outlook window counts as one notice.
                foreach (var box in Application.OpenForms.Cast<Form>().Where(f => !(f is OutlookWindow)).ToList())
                {
                    notices++;
                    box.Close();
                }
            };
            closer.Start();
            app.Connect(new AddinModule());
        }

        public void Dispose()
        {
            closer.Dispose();
            app.Quit();
            foreach (var window in Application.OpenForms.Cast<Form>().ToList())
                window.Close();
            File.Delete(store);
            // Removes the key the pane-compose theory creates; without it ReadingPaneCompose reads
            // true again, so later tests get in-line responses.
            Registry.CurrentUser.DeleteSubKeyTree(MessageKey, false);
        }

        private _MailItem Mail(string entryId) => (_MailItem)app.GetNamespace("MAPI").GetItemFromID(entryId);

        private void Select(int index)
        {
            // Setting SelectedIndex raises SelectedIndexChanged, which refreshes the pane and
            // raises the Explorer's SelectionChange; DoEvents runs what that queued.
            explorer.Controls.OfType<ListBox>().Single().SelectedIndex = index;
            Application.DoEvents();
        }

        /// <summary>
        /// Single fails the test unless the ribbon row holds exactly one button with that text;
        /// PerformClick runs its handler at once.
        /// </summary>
        private static void Click(Form window, string button) =>
            window.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(b => b.Text == button).PerformClick();

        private static Inspector Opened() => Application.OpenForms.OfType<Inspector>().Single();

        /// <summary>The response that the action opens in-line in the Reading Pane, if any.</summary>
        private object Inline(Action action)
        {
            object inline = null;
            // Stays null when the action opened nothing in-line, as when Open falls back to a
            // window.
            explorer.InlineResponse += item => inline = item;
            action();
            return inline;
        }

        [Fact]
        public void RegisterMakesOutlookLoadTheAddinAndUnregisterStopsIt()
        {
            const string key = @"Software\Microsoft\Office\Outlook\Addins\ReplyWithAtt.AddinModule";
            AddinModule.AddinRegister(typeof(AddinModule));
            try
            {
                using (var addin = Registry.CurrentUser.OpenSubKey(key))
                    Assert.Equal(3, addin.GetValue("LoadBehavior"));
            }
            finally
            {
                // In finally, so a failed assertion does not leave the add-in registered for the
                // next Outlook start.
                AddinModule.AddinUnregister(typeof(AddinModule));
            }
            Assert.Null(Registry.CurrentUser.OpenSubKey(key));
        }

        [Fact]
        public void ShutdownStopsWatchingSentItems()
        {
            Select(1);
            Click(explorer, "Reply");
            // Quit disconnects the add-in while the reply window stays open; the test expects that
            // sending afterwards leaves the original without the property, so GetProperty throws
            // KeyNotFoundException.
            app.Quit();
            Click(Opened(), "Send");
            Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() => Mail("00000002").PropertyAccessor.GetProperty(Tag + "10800003"));
        }

        [Fact]
        public void ReplyAllFromTheRibbonOpensAForwardWithTheReplysRecipientsAndSubject()
        {
            var original = Mail("00000001");
            Select(0);
            // From the ribbon the command is first offered to the add-in; the result must open in
            // an Inspector, not in-line, even with the Reading Pane shown.
            Assert.Null(Inline(() => Click(explorer, "Reply All")));
            var forward = (_MailItem)Opened().CurrentItem;
            Assert.Equal(new[] { "report.pdf", "figures.xlsx" }, forward.Attachments);
            // Recipients follow ReplyAll's order: the original's sender first, then its To and Cc
            // entries with their types, 1 for To and 2 for Cc.
            Assert.Equal(new[] { "alice@example.com 1", "me@example.com 1", "bob@example.com 1", "carol@example.com 2" },
                forward.Recipients.Select(r => r.AddressEntry + " " + r.Type));
            Assert.Equal("RE: Quarterly report", forward.Subject);
            Assert.Equal("103", forward.PropertyAccessor.GetProperty(Tag + "6556001E"));
            Assert.Equal("00000001", forward.PropertyAccessor.GetProperty(Tag + "6557001E"));
            Assert.Equal("<q3-report@example.com>", forward.PropertyAccessor.GetProperty(Tag + "6559001E"));
            Assert.Equal(original.PropertyAccessor.GetProperty(Tag + "00710102"), forward.PropertyAccessor.GetProperty(Tag + "00710102"));
        }

        [Fact]
        public void CtrlRWithTheReadingPaneConvertsTheInlineForward()
        {
            Select(1);
            // SendWait types into the active window; Ctrl+R reaches Run with fromRibbon false, so
            // no add-in is offered the command and only the mail's Reply event is raised.
            var forward = (_MailItem)Inline(() => SendKeys.SendWait("^r"));
            Assert.Equal("102", forward.PropertyAccessor.GetProperty(Tag + "6556001E"));
            Assert.Equal(new[] { "beach.jpg" }, forward.Attachments);
            Assert.Empty(Application.OpenForms.OfType<Inspector>());
        }

        [Theory]
        [InlineData(false, 0)]
        [InlineData(true, 1)]
        public void CtrlRWithoutPaneComposeOpensTheForwardInAWindow(bool paneShown, int disableReadingPaneCompose)
        {
            // Case (false, 0) hides the Reading Pane; case (true, 1) keeps it but sets
            // DisableReadingPaneCompose to 1, so ReadingPaneCompose is false; either way Open
            // falls back to a window.
            using (var key = Registry.CurrentUser.CreateSubKey(MessageKey))
                key.SetValue("DisableReadingPaneCompose", disableReadingPaneCompose, RegistryValueKind.DWord);
            explorer.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<CheckBox>().Single().Checked = paneShown;
            Select(1);
            Assert.Null(Inline(() => SendKeys.SendWait("^r")));
            Assert.Equal("102", ((_MailItem)Opened().CurrentItem).PropertyAccessor.GetProperty(Tag + "6556001E"));
        }

        [Fact]
        public void SendingTheConvertedForwardMarksTheOriginalAsReplied()
        {
            Select(1);
            Click(explorer, "Reply");
            Click(Opened(), "Send");
            // A new _Application re-reads the store file, so the asserts see what was saved to
            // disk, not the mail in memory.
            var original = (_MailItem)new _Application(store).GetNamespace("MAPI").GetItemFromID("00000002");
            Assert.Equal(261, original.PropertyAccessor.GetProperty(Tag + "10800003"));
            Assert.Equal(102, original.PropertyAccessor.GetProperty(Tag + "10810003"));
            Assert.Equal("<trip-photos@example.com>", original.PropertyAccessor.GetProperty(Tag + "1042001F"));
        }

        [Fact]
        public void AMailWithoutAttachmentsGetsOutlooksOwnReply()
        {
            Select(2);
            var reply = (_MailItem)Inline(() => SendKeys.SendWait("^r"));
            Assert.Equal("RE: Lunch on Friday?", reply.Subject);
            Assert.DoesNotContain(reply.PropertyAccessor.Keys, k => k.StartsWith(Tag + "65"));
        }

        [Fact]
        public void ASentForwardWithoutTheOriginalsMessageIdMarksNothing()
        {
            Mail("00000002").PropertyAccessor.Remove(Tag + "1035001F");
            Select(1);
            Click(explorer, "Reply");
            Click(Opened(), "Send");
            Assert.DoesNotContain(Tag + "10800003", File.ReadAllText(store));
        }

        [Fact]
        public void TheDemoNoticeComesOnTheFirstAndFourthCommand()
        {
            Select(0);
            // Each of the four clicks records the notice count right after it; the count rises on
            // the first and fourth click only.
            var seen = Enumerable.Range(0, 4).Select(i =>
            {
                Click(explorer, "Reply");
                return notices;
            }).ToArray();
            Assert.Equal(new[] { 1, 1, 1, 2 }, seen);
        }
    }
}
