// Stand-in for Add-in Express (AddinExpress.MSO is not served by a package registry): the members the
// add-in calls, joining its module and components to the Outlook stand-in's host and object model.
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;

namespace AddinExpress.MSO
{
    public delegate void ADXEvents_EventHandler(object sender, EventArgs e);

    public delegate void ADXRibbonCommand_EventHandler(object sender, IRibbonControl control, bool pressed, ADXCancelEventArgs e);

    public delegate void ADXOlExplorer_EventHandler(object sender, object explorer);

    public delegate void ADXOlExplorerInlineResponse_EventHandler(object sender, object itemObject);

    [Flags]
    public enum ADXRibbons { msrOutlookMailRead = 1, msrOutlookExplorer = 2 }

    public enum ADXOfficeHostApp { ohaOutlook = 1 }

    public enum ADXOlDefaultFolders { olFolderSentMail = 5 }

    public class ADXCancelEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public interface IRibbonControl
    {
        string Id { get; }
    }

    internal class RibbonControl : IRibbonControl
    {
        public string Id { get; set; }
    }

    public class ADXAddinModule : Component, IAddin
    {
        public ADXAddinModule() => CurrentInstance = this;

        /// <summary>The module created last.</summary>
        public static ADXAddinModule CurrentInstance { get; private set; }

        public object HostApplication { get; private set; }
        public string AddinName { get; set; }
        public string Description { get; set; }
        public bool HandleShortcuts { get; set; }
        public ADXOfficeHostApp SupportedApps { get; set; }

        public event ADXEvents_EventHandler AddinInitialize, AddinStartupComplete, AddinBeginShutdown;

        public virtual IContainer GetContainer() => null;

        public virtual void UninstallControls() { }

        private static string AddinKey(Type t) => @"Software\Microsoft\Office\Outlook\Addins\" + ((ProgIdAttribute)Attribute.GetCustomAttribute(t, typeof(ProgIdAttribute))).Value;

        /// <summary>Makes Outlook load the add-in of type t at its next start.</summary>
        public static void ADXRegister(Type t)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(AddinKey(t)))
                key.SetValue("LoadBehavior", 3, RegistryValueKind.DWord);
        }

        public static void ADXUnregister(Type t) => Registry.CurrentUser.DeleteSubKeyTree(AddinKey(t), false);

        private T[] Parts<T>() => GetContainer()?.Components.OfType<T>().ToArray() ?? new T[0];

        void IAddin.OnConnection(_Application application)
        {
            HostApplication = application;
            foreach (var events in Parts<ADXOutlookAppEvents>())
                events.Hook(application.ActiveExplorer());
            AddinInitialize?.Invoke(this, EventArgs.Empty);
        }

        void IAddin.OnStartupComplete() => AddinStartupComplete?.Invoke(this, EventArgs.Empty);

        void IAddin.OnBeginShutdown() => AddinBeginShutdown?.Invoke(this, EventArgs.Empty);

        void IAddin.OnDisconnection()
        {
            UninstallControls();
            Dispose();
        }

        bool IAddin.OnBuiltInCommand(string idMso, object window)
        {
            var ribbon = window is Explorer ? ADXRibbons.msrOutlookExplorer : ADXRibbons.msrOutlookMailRead;
            var e = new ADXCancelEventArgs();
            foreach (var command in Parts<ADXRibbonCommand>().Where(c => c.IdMso == idMso && (c.Ribbons & ribbon) != 0))
                command.Raise(new RibbonControl { Id = idMso }, e);
            return e.Cancel;
        }
    }

    /// <summary>Intercepts the built-in ribbon command IdMso in the Ribbons given.</summary>
    public class ADXRibbonCommand : Component
    {
        public ADXRibbonCommand(IContainer container) => container.Add(this);

        public string Id { get; set; }
        public string IdMso { get; set; }
        public ADXRibbons Ribbons { get; set; }

        public event ADXRibbonCommand_EventHandler OnAction;

        internal void Raise(IRibbonControl control, ADXCancelEventArgs e) => OnAction?.Invoke(this, control, false, e);
    }

    public class ADXOutlookAppEvents : Component
    {
        private Explorer explorer;

        public ADXOutlookAppEvents(IContainer container) => container.Add(this);

        public event ADXOlExplorer_EventHandler ExplorerSelectionChange;
        public event ADXOlExplorerInlineResponse_EventHandler ExplorerInlineResponse;

        private void SelectionChange() => ExplorerSelectionChange?.Invoke(this, explorer);

        private void InlineResponse(object item) => ExplorerInlineResponse?.Invoke(this, item);

        internal void Hook(Explorer explorer)
        {
            this.explorer = explorer;
            explorer.SelectionChange += SelectionChange;
            explorer.InlineResponse += InlineResponse;
        }

        protected override void Dispose(bool disposing)
        {
            if (explorer != null)
            {
                explorer.SelectionChange -= SelectionChange;
                explorer.InlineResponse -= InlineResponse;
                explorer = null;
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>Calls ItemAdd for each item put into the default folder it is connected to.</summary>
    public abstract class ADXOutlookItemsEvents : IDisposable
    {
        private readonly ADXAddinModule module;
        private MAPIFolder folder;

        protected ADXOutlookItemsEvents(ADXAddinModule module) => this.module = module;

        /// <summary>
        /// In this stub eventClassReleasesComObject is ignored and nothing is released, whereas in
        /// Add-in Express true makes the event class release the connected COM object when it
        /// disconnects.
        /// </summary>
        public void ConnectTo(ADXOlDefaultFolders folderType, bool eventClassReleasesComObject)
        {
            RemoveConnection();
            folder = ((_Application)module.HostApplication).GetNamespace("MAPI").GetDefaultFolder((OlDefaultFolders)folderType);
            folder.ItemAdd += Added;
        }

        private void Added(object item) => ItemAdd(item, folder);

        public void RemoveConnection()
        {
            if (folder != null)
                folder.ItemAdd -= Added;
            folder = null;
        }

        public void Dispose() => RemoveConnection();

        /// <summary>
        /// This stub calls only ItemAdd, from the folder's ItemAdd event; Add-in Express also
        /// raises ItemChange, ItemRemove, BeforeFolderMove and BeforeItemMove, which never run
        /// here.
        /// </summary>
        public abstract void ItemAdd(object item, object sourceFolder);
        public abstract void ItemChange(object item, object sourceFolder);
        public abstract void ItemRemove(object sourceFolder);
        public abstract void BeforeFolderMove(object moveTo, object sourceFolder, ADXCancelEventArgs e);
        public abstract void BeforeItemMove(object item, object moveTo, object sourceFolder, ADXCancelEventArgs e);
    }

    /// <summary>Calls ProcessReply / ProcessReplyAll when the connected mail is replied to.</summary>
    public abstract class ADXOutlookItemEvents : IDisposable
    {
        private _MailItem item;

        protected ADXOutlookItemEvents(ADXAddinModule module) { }

        public bool IsConnected => item != null;

        /// <summary>
        /// As in the items stub, eventClassReleasesComObject is ignored here, although Add-in
        /// Express uses it to decide whether to release the connected item.
        /// </summary>
        public void ConnectTo(object item, bool eventClassReleasesComObject)
        {
            RemoveConnection();
            this.item = item as _MailItem;
            if (this.item != null)
            {
                this.item.ReplyEvent += Reply;
                this.item.ReplyAllEvent += ReplyAll;
            }
        }

        private void Reply(object response, ref bool cancel) => cancel = Raise(ProcessReply, response, cancel);

        private void ReplyAll(object response, ref bool cancel) => cancel = Raise(ProcessReplyAll, response, cancel);

        private static bool Raise(Action<object, ADXCancelEventArgs> handler, object response, bool cancel)
        {
            var e = new ADXCancelEventArgs { Cancel = cancel };
            handler(response, e);
            return e.Cancel;
        }

        public void RemoveConnection()
        {
            if (item != null)
            {
                item.ReplyEvent -= Reply;
                item.ReplyAllEvent -= ReplyAll;
            }
            item = null;
        }

        public void Dispose() => RemoveConnection();

        public abstract void ProcessReply(object response, ADXCancelEventArgs e);
        public abstract void ProcessReplyAll(object response, ADXCancelEventArgs e);
    }
}
