// Stand-in for Outlook's windows, plain WinForms: the Explorer on the Inbox and the Inspector on one item.
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Microsoft.Office.Interop.Outlook
{
    /// <summary>A window with a ribbon row and Outlook's reply and forward commands.</summary>
    public abstract class OutlookWindow : Form
    {
        protected readonly _Application App;
        protected readonly FlowLayoutPanel Ribbon = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };

        protected OutlookWindow(_Application app, string title, bool received)
        {
            App = app;
            Text = title;
            Size = new Size(760, 480);
            KeyPreview = true;
            Controls.Add(Ribbon);
            if (received)
            {
                AddButton("Reply", () => Run("Reply", true));
                AddButton("Reply All", () => Run("ReplyAll", true));
            }
            Activated += (s, e) => App.Active = this;
            FormClosed += (s, e) => App.Active = App.Active == this ? App.Explorer : App.Active;
            KeyDown += (s, e) =>
            {
                if (e.Control && (e.KeyCode == Keys.R || e.KeyCode == Keys.F))
                {
                    e.SuppressKeyPress = true;
                    Run(e.KeyCode == Keys.F ? "Forward" : e.Shift ? "ReplyAll" : "Reply", false);
                }
            };
        }

        /// <summary>The received mail that the commands act on.</summary>
        protected abstract _MailItem Mail { get; }

        protected Button AddButton(string text, Action click)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += (s, e) => click();
            Ribbon.Controls.Add(button);
            return button;
        }

        protected void Fill(Control control)
        {
            control.Dock = DockStyle.Fill;
            Controls.Add(control);
            control.BringToFront();
        }

        /// <summary>A built-in command ("Reply", "ReplyAll", "Forward"). From the ribbon it is first
        /// offered to the add-ins, and one of them may cancel it.</summary>
        internal void Run(string idMso, bool fromRibbon)
        {
            var mail = Mail;
            if (mail == null || fromRibbon && App.Offer(idMso, this))
                return;
            var response = idMso == "Forward" ? mail.Forward() : idMso == "Reply" ? mail.Reply() : mail.ReplyAll();
            if (idMso == "Forward" || !mail.RaiseReply(idMso == "ReplyAll", response))
                Open(response);
        }

        protected virtual void Open(_MailItem response) => response.Display(false);
    }

    public class Explorer : OutlookWindow
    {
        private readonly ListBox inbox = new ListBox();
        private readonly CheckBox readingPane = new CheckBox { Text = "Reading Pane", Checked = true, AutoSize = true };
        private readonly TextBox pane = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Bottom, Height = 220 };
        private readonly Button send;
        private _MailItem inline;

        internal Explorer(_Application app) : base(app, "Inbox - Outlook", true)
        {
            Ribbon.Controls.Add(readingPane);
            send = AddButton("Send", () =>
            {
                inline.Send();
                inline = null;
                ShowPane();
            });
            Controls.Add(pane);
            Fill(inbox);
            inbox.Items.AddRange(app.Session.Inbox.Items.ToArray());
            inbox.SelectedIndexChanged += (s, e) =>
            {
                inline = null;
                ShowPane();
                SelectionChange?.Invoke();
            };
            inbox.DoubleClick += (s, e) => Mail?.Display(false);
            readingPane.CheckedChanged += (s, e) => pane.Visible = readingPane.Checked;
            ShowPane();
        }

        public event Action SelectionChange;

        /// <summary>Raised with a response opened in-line in the Reading Pane.</summary>
        public event Action<object> InlineResponse;

        public Selection Selection => new Selection(inbox.SelectedItems.Cast<object>());

        /// <summary>
        /// The pane argument is ignored in this stub: the Reading Pane check box answers for any
        /// pane.
        /// </summary>
        public bool IsPaneVisible(OlPane pane) => readingPane.Checked;

        protected override _MailItem Mail => inbox.SelectedItem as _MailItem;

        /// <summary>In-line in the Reading Pane when it is shown and pane compose is allowed.</summary>
        protected override void Open(_MailItem response)
        {
            if (!readingPane.Checked || !App.ReadingPaneCompose)
            {
                base.Open(response);
                return;
            }
            inline = response;
            InlineResponse?.Invoke(response);
            ShowPane();
        }

        private void ShowPane()
        {
            pane.Text = (inline ?? Mail)?.Format() ?? "";
            send.Visible = inline != null;
        }
    }

    public class Inspector : OutlookWindow
    {
        private readonly _MailItem item;

        internal Inspector(_Application app, _MailItem item) : base(app, item.Subject, item.Sent)
        {
            this.item = item;
            if (!item.Sent)
                AddButton("Send", () =>
                {
                    item.Send();
                    Close();
                });
            Fill(new TextBox { Multiline = true, ReadOnly = true, Text = item.Format() });
        }

        public object CurrentItem => item;

        protected override _MailItem Mail => item.Sent ? item : null;
    }
}
