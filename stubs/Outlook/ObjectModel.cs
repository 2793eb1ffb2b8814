// Stand-in for Outlook's object model (Microsoft.Office.Interop.Outlook is not served and Outlook
// can't run here): the members the add-in and the Add-in Express stand-in call, over a store file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlDefaultFolders { olFolderSentMail = 5, olFolderInbox = 6 }

    public enum OlPane { olPreview = 3 }

    public delegate void ReplyEventHandler(object response, ref bool cancel);

    /// <summary>What the host calls on a loaded add-in.</summary>
    public interface IAddin
    {
        void OnConnection(_Application application);
        void OnStartupComplete();
        void OnBeginShutdown();
        void OnDisconnection();
        /// <summary>A built-in ribbon command is about to run in window; true cancels it.</summary>
        bool OnBuiltInCommand(string idMso, object window);
    }

    public class _Application
    {
        private readonly List<IAddin> addins = new List<IAddin>();
        internal readonly NameSpace Session;
        internal readonly Explorer Explorer;
        internal Form Active;

        public _Application(string storeFile)
        {
            Session = new NameSpace(this, storeFile);
            Active = Explorer = new Explorer(this);
        }

        /// <summary>
        /// A fixed version in this stub, where Outlook reports the installed one;
        /// ReadingPaneCompose takes its first four characters, "16.0", for its registry path.
        /// </summary>
        public string Version => "16.0.0.0";

        /// <summary>
        /// The type argument is ignored in this stub; Outlook accepts only "MAPI".
        /// </summary>
        public NameSpace GetNamespace(string type) => Session;

        public object ActiveWindow() => Active;

        public Explorer ActiveExplorer() => Explorer;

        internal bool ReadingPaneCompose
        {
            get
            {
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\" + Version.Substring(0, 4) + @"\Outlook\Message"))
                    return !(key?.GetValue("DisableReadingPaneCompose") is int value && value == 1);
            }
        }

        internal bool Offer(string idMso, object window) => addins.Any(a => a.OnBuiltInCommand(idMso, window));

        public void Connect(IAddin addin)
        {
            addins.Add(addin);
            addin.OnConnection(this);
            addin.OnStartupComplete();
        }

        public void Quit()
        {
            foreach (var addin in addins)
            {
                addin.OnBeginShutdown();
                addin.OnDisconnection();
            }
            addins.Clear();
        }

        /// <summary>mono OUTLOOK.exe store-file: loads the registered add-ins and shows the Inbox.</summary>
        [STAThread]
        private static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            // An error that an add-in lets through is shown, and Outlook goes on, as over COM.
            Application.ThreadException += (s, e) => MessageBox.Show(e.Exception.Message, "Add-in error");
            var app = new _Application(args[0]);
            using (var addinsKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\Outlook\Addins"))
                foreach (var progId in addinsKey?.GetSubKeyNames() ?? new string[0])
                    using (var addinKey = addinsKey.OpenSubKey(progId))
                    using (var classKey = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + progId))
                        if (addinKey.GetValue("LoadBehavior") is int behavior && behavior == 3 && classKey != null)
                            app.Connect((IAddin)Assembly.LoadFrom((string)classKey.GetValue("CodeBase")).CreateInstance((string)classKey.GetValue("Class")));
            Application.Run(app.Explorer);
            app.Quit();
        }
    }

    /// <summary>The store: Inbox and Sent Items, read from and written back to a text file.</summary>
    public class NameSpace
    {
        private readonly string file;
        internal readonly MAPIFolder Inbox = new MAPIFolder("Inbox"), SentItems = new MAPIFolder("Sent Items");

        internal NameSpace(_Application app, string file)
        {
            this.file = file;
            foreach (var block in Regex.Split(File.ReadAllText(file).Replace("\r", ""), @"\n\s*\n").Where(b => b.Trim() != ""))
            {
                var mail = _MailItem.Parse(app, block, out string folder);
                (folder == SentItems.Name ? SentItems : Inbox).Add(mail);
            }
        }

        public MAPIFolder GetDefaultFolder(OlDefaultFolders folder)
        {
            if (folder == OlDefaultFolders.olFolderInbox)
                return Inbox;
            if (folder == OlDefaultFolders.olFolderSentMail)
                return SentItems;
            // Outlook knows many more default folders; this stub has only the Inbox and Sent Items
            // and throws ArgumentException for any other.
            throw new ArgumentException("No such default folder: " + folder);
        }

        private IEnumerable<_MailItem> Mails => Inbox.Items.Concat(SentItems.Items);

        /// <summary>
        /// An unknown ID makes First throw InvalidOperationException in this stub, where Outlook
        /// raises a COM error.
        /// </summary>
        public object GetItemFromID(string entryId) => Mails.First(m => m.EntryID == entryId);

        internal void Save() => File.WriteAllText(file, string.Concat(Mails.Select(m => m.Format() + "\r\n\r\n")));
    }

    public class MAPIFolder
    {
        internal readonly string Name;
        internal readonly List<_MailItem> Items = new List<_MailItem>();

        internal MAPIFolder(string name) => Name = name;

        /// <summary>Raised with each item put into the folder.</summary>
        public event Action<object> ItemAdd;

        /// <summary>Puts mail into the folder; stored runs before the folder's listeners hear of it.</summary>
        internal void Add(_MailItem mail, Action stored = null)
        {
            mail.Folder = this;
            mail.EntryID = mail.EntryID ?? Guid.NewGuid().ToString("N").ToUpperInvariant();
            Items.Add(mail);
            stored?.Invoke();
            ItemAdd?.Invoke(mail);
        }
    }

    public class Selection : List<object>
    {
        internal Selection(IEnumerable<object> items) : base(items) { }

        public new object this[int index] => base[index - 1];
    }

    /// <summary>
    /// Attachments are bare file names in this stub, not Attachment objects as in Outlook.
    /// </summary>
    public class Attachments : List<string> { }

    public class Recipient
    {
        public string Name { get; set; }
        /// <summary>
        /// A plain string in this stub; in Outlook AddressEntry is an AddressEntry object.
        /// </summary>
        public string AddressEntry { get; set; }
        /// <summary>1 To, 2 CC, 3 BCC.</summary>
        public int Type { get; set; } = 1;

        internal static Recipient Parse(string text, int type)
        {
            var match = Regex.Match(text.Trim(), @"^(.*?)\s*<(.*)>$");
            return match.Success ? new Recipient { Name = match.Groups[1].Value, AddressEntry = match.Groups[2].Value, Type = type } : new Recipient { Name = text.Trim(), Type = type };
        }

        public override string ToString() => AddressEntry == null ? Name : Name + " <" + AddressEntry + ">";
    }

    public class Recipients : List<Recipient>
    {
        public Recipient Add(string name)
        {
            var recipient = new Recipient { Name = name };
            Add(recipient);
            return recipient;
        }

        /// <summary>Gives a recipient without an address its name when that is an address.</summary>
        public bool ResolveAll()
        {
            // No address book is consulted here, unlike Outlook's ResolveAll.
            foreach (var recipient in this.Where(r => r.AddressEntry == null && r.Name.Contains("@")))
                recipient.AddressEntry = recipient.Name;
            return TrueForAll(r => r.AddressEntry != null);
        }
    }

    /// <summary>An item's MAPI properties, keyed by their proptag schema name.</summary>
    public class PropertyAccessor : Dictionary<string, object>
    {
        internal const string Tag = "http://schemas.microsoft.com/mapi/proptag/0x";

        /// <summary>
        /// A property the item lacks throws KeyNotFoundException in this stub; Outlook raises a COM
        /// error for a property it cannot find.
        /// </summary>
        public object GetProperty(string schemaName) => this[schemaName];

        public void SetProperty(string schemaName, object value) => this[schemaName] = value;
    }

    public class _MailItem
    {
        private const string MessageId = PropertyAccessor.Tag + "1035001F", ConversationIndex = PropertyAccessor.Tag + "00710102";
        private readonly _Application app;
        private string subject;
        internal MAPIFolder Folder;
        internal string From;

        internal _MailItem(_Application app) => this.app = app;

        public event ReplyEventHandler ReplyEvent, ReplyAllEvent;

        public string EntryID { get; internal set; }
        public bool Sent { get; internal set; }
        public Recipients Recipients { get; } = new Recipients();
        public Attachments Attachments { get; } = new Attachments();
        public PropertyAccessor PropertyAccessor { get; } = new PropertyAccessor();

        /// <summary>A new subject starts a new conversation, with a new conversation index.</summary>
        public string Subject
        {
            get => subject;
            set
            {
                subject = value;
                PropertyAccessor[ConversationIndex] = Guid.NewGuid().ToByteArray();
            }
        }

        private _MailItem Response(string prefix)
        {
            var response = new _MailItem(app) { subject = prefix + subject };
            if (PropertyAccessor.TryGetValue(ConversationIndex, out var index))
                response.PropertyAccessor[ConversationIndex] = index;
            return response;
        }

        /// <summary>
        /// Calling Reply does not raise ReplyEvent in this stub, while Outlook raises the Reply
        /// event for the method too; here only RaiseReply, from the window commands, raises it.
        /// </summary>
        public _MailItem Reply()
        {
            var reply = Response("RE: ");
            reply.Recipients.Add(Recipient.Parse(From ?? "", 1));
            return reply;
        }

        public _MailItem ReplyAll()
        {
            var reply = Reply();
            reply.Recipients.AddRange(Recipients.Where(r => r.Type != 3).Select(r => new Recipient { Name = r.Name, AddressEntry = r.AddressEntry, Type = r.Type }));
            return reply;
        }

        public _MailItem Forward()
        {
            var forward = Response("FW: ");
            forward.Attachments.AddRange(Attachments);
            return forward;
        }

        /// <summary>
        /// The modal argument is ignored in this stub and the Inspector is always modeless, where
        /// Outlook shows it modally for true.
        /// </summary>
        public void Display(object modal)
        {
            var inspector = new Inspector(app, this);
            inspector.Show();
            inspector.Activate();
            app.Active = inspector;
        }

        /// <summary>
        /// This stub writes every mail of the store file back, not just this item.
        /// </summary>
        public void Save() => app.Session.Save();

        internal void Send()
        {
            Sent = true;
            app.Session.SentItems.Add(this, app.Session.Save);
        }

        /// <summary>Raises the reply or reply-all event with the response; true when it was cancelled.</summary>
        internal bool RaiseReply(bool all, _MailItem response)
        {
            bool cancel = false;
            (all ? ReplyAllEvent : ReplyEvent)?.Invoke(response, ref cancel);
            return cancel;
        }

        /// <summary>One block of the store file.</summary>
        internal static _MailItem Parse(_Application app, string block, out string folder)
        {
            var mail = new _MailItem(app) { Sent = true };
            folder = null;
            foreach (var line in block.Split('\n'))
            {
                int colon = line.IndexOf(": ");
                if (colon < 0)
                    continue;
                string name = line.Substring(0, colon), value = line.Substring(colon + 2).Trim();
                var list = value.Split(';').Select(v => v.Trim()).Where(v => v != "");
                if (name == "Folder") folder = value;
                else if (name == "From") mail.From = value;
                else if (name == "To" || name == "Cc") mail.Recipients.AddRange(list.Select(r => Recipient.Parse(r, name == "To" ? 1 : 2)));
                else if (name == "Subject") mail.subject = value;
                else if (name == "Attachments") mail.Attachments.AddRange(list);
                else if (name == "EntryID") mail.EntryID = value;
                else if (name == "Message-ID") mail.PropertyAccessor[MessageId] = value;
                else if (name.StartsWith(PropertyAccessor.Tag))
                    mail.PropertyAccessor[name] = name.EndsWith("0003") ? int.Parse(value) : name.EndsWith("0102")
                        ? Enumerable.Range(0, value.Length / 2).Select(i => Convert.ToByte(value.Substring(i * 2, 2), 16)).ToArray() : (object)value;
            }
            return mail;
        }

        internal string Format()
        {
            var lines = new List<string> { "Folder: " + Folder?.Name, "From: " + From, "To: " + string.Join("; ", Recipients.Where(r => r.Type == 1)),
                "Cc: " + string.Join("; ", Recipients.Where(r => r.Type == 2)), "Subject: " + subject, "Attachments: " + string.Join("; ", Attachments), "EntryID: " + EntryID };
            lines.AddRange(PropertyAccessor.Select(p => (p.Key == MessageId ? "Message-ID" : p.Key) + ": "
                + (p.Value is byte[] bytes ? BitConverter.ToString(bytes).Replace("-", "") : p.Value)));
            return string.Join("\r\n", lines.Where(l => !l.EndsWith(": ")));
        }

        public override string ToString() => From + "    " + subject + "    (" + Attachments.Count + " attachments)";
    }
}
