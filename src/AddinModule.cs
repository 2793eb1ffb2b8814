/*
 * Replaces Outlook's built-in Reply and Reply All, for a single selected mail item that has
 * attachments, with a Forward that gets the reply's recipients and subject, so the response keeps
 * the original attachments. A ribbon command or another Reply trigger runs HandleReplies, which
 * calls GetReceivedItem and creates a throwaway Reply or ReplyAll to capture its recipients and
 * subject. It then either shows a Forward rebuilt by ConvertMessage, or sends Ctrl+F and sets
 * flags so that ExplorerInlineResponse rebuilds the inline response instead. ConvertMessage stamps
 * custom properties on the forward, and OutlookItemsEventsClass1.ItemAdd reads them back once the
 * forward reaches Sent Items, then updates properties on the original message. State is shared
 * through module fields: oNS, oRecipients, sSubj, blnReply, blnReplyAll, blnRibbonButtonClicked
 * and blnPreviewPaneVisible.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Outlook = Microsoft.Office.Interop.Outlook;
using AddinExpress.MSO;

namespace ReplyWithAtt
{
    /// <summary>
    /// The Guid and ProgId identify this add-in module for COM registration, which AddinRegister
    /// and AddinUnregister carry out.
    /// </summary>
    [Guid("805A7CC0-3D64-4C67-8C96-0669DC2331D6"), ProgId("ReplyWithAtt.AddinModule")]
    public class AddinModule : ADXAddinModule
    {
        /// <summary>
        /// Owns the ribbon commands and the app-events component built in InitializeComponent, so
        /// they are disposed together in Dispose.
        /// </summary>
        private IContainer components;
        private ADXRibbonCommand adxRibbonCommandReplyAll;
        /// <summary>
        /// Supplies the ExplorerSelectionChange and ExplorerInlineResponse events that drive the
        /// inline-reply path.
        /// </summary>
        private ADXOutlookAppEvents adxOutlookAppEvents1;
        private ADXRibbonCommand adxRibbonCommandReply;

        public AddinModule()
        {
            // http://www.add-express.com/products/visual_studio_net_addins/kb_82_how_to_eliminate_potential_problems_with_ms_outlook_2007.html
            Application.EnableVisualStyles();
            // Creates the components and wires every event handler, so no handler runs before this
            // call completes.
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            // Managed components are disposed only on an explicit dispose, not during
            // finalization.
            if (disposing)
            {
                // used to dispose ADX's container components
                if (components != null)
                    components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the container lazily if InitializeComponent has not run yet, so callers never
        /// get null.
        /// </summary>
        public override IContainer GetContainer()
        {
            // used to return ADX's components container to MSO condainer, see
            // http://www.add-express.com/help/add-in_components_container.html
            if (components == null)
                components = new Container();
            return components;
        }

        [ComRegisterFunction]
        public static void AddinRegister(Type t)
        {
            // Registration is delegated to the Add-in Express base class, using the type passed in
            // by the COM registration tool.
            ADXAddinModule.ADXRegister(t);
        }
        [ComUnregisterFunction]
        public static void AddinUnregister(Type t)
        {
            ADXAddinModule.ADXUnregister(t);
        }

        public static AddinModule CurrentInstance
        {
            get
            {
                // Returns null if the running module instance is not an AddinModule; ItemAdd
                // dereferences this value without checking.
                return ADXAddinModule.CurrentInstance as AddinModule;
            }
        }

        public override void UninstallControls()
        {
            base.UninstallControls();
        }

        public Outlook._Application OutlookApp
        {
            get
            {
                // Null when the host is not Outlook; callers such as GetReceivedItem wrap its use
                // in try blocks.
                return this.HostApplication as Outlook._Application;
            }
        }

        /// <summary>
        /// Registry path for Outlook's message settings, built at startup from the Outlook version;
        /// it stays empty if no version is available, and HandleReplies then skips the registry
        /// read.
        /// </summary>
        private static string sRegPath = string.Empty;
        private static readonly RegistryKey rkey = Registry.CurrentUser;

        /// <summary>
        /// Watches the Sent Items folder, where ItemAdd completes the conversion once a forward has
        /// been sent.
        /// </summary>
        private OutlookItemsEventsClass1 itemsEvents = null;
        /// <summary>
        /// Hooks at most one sent mail item at a time; ExplorerSelectionChange reconnects it.
        /// </summary>
        private OutlookItemEventsClass1 SingleItemEvents = null;
        /// <summary>
        /// MAPI namespace opened at startup; ItemAdd also uses it to look up the received item by
        /// EntryID.
        /// </summary>
        internal Outlook.NameSpace oNS = null;

        /// <summary>
        /// Set by the ribbon handler so that HandleReplies takes the Forward-window path and so
        /// that the next selection change is skipped; HandleReplies clears it when it finishes.
        /// </summary>
        internal bool blnRibbonButtonClicked = false;
        private Outlook.MAPIFolder oSentItemsFolder = null;

        /// <summary>
        /// Cycles 0, 1, 2 so that DemoWarning shows its prompt on the first of every three calls.
        /// </summary>
        private int DemoWarningsCounter = 0;


        private void AddinModule_AddinInitialize(object sender, EventArgs e)
        {
        }

        private void AddinModule_AddinStartupComplete(object sender, EventArgs e)
        {
            // Both event helpers are created before any early exit, so AddinBeginShutdown and the
            // selection handler can rely on them being non-null.
            itemsEvents = new OutlookItemsEventsClass1(this);
            SingleItemEvents = new OutlookItemEventsClass1(this);

            try
            {
                // A failure leaves oNS null, which disables the Sent Items hook and the
                // GetItemFromID lookup in ItemAdd.
                oNS = this.OutlookApp.GetNamespace("MAPI");
            }
            catch
            {
            }

            if (oNS != null)
            {
                try
                {
                    oSentItemsFolder = oNS.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderSentMail);
                }
                catch
                {
                }
                if (oSentItemsFolder != null)
                {
                    // Connects to the default Sent Items folder only if that folder could be
                    // opened.
                    itemsEvents.ConnectTo(AddinExpress.MSO.ADXOlDefaultFolders.olFolderSentMail, true);
                }
            }

            // Fallback used when Version cannot be read or is shorter than four characters, since
            // Substring throws in that case and the assignment is skipped.
            string sOutlookVersion = "16.0";
            try
            {
                // Keeps the major.minor prefix, for example "16.0.5000" gives "16.0", which gives
                // Software\Microsoft\Office\16.0\Outlook\Message.
                sOutlookVersion = this.OutlookApp.Version.Substring(0, 4);
            }
            catch
            {
            }

            if (!String.IsNullOrEmpty(sOutlookVersion))
            {
                sRegPath = "Software\\Microsoft\\Office\\" + sOutlookVersion + "\\Outlook\\Message";
            }


        }

        private void AddinModule_AddinBeginShutdown(object sender, EventArgs e)
        {
            // Disconnects and disposes the event hooks before the COM objects they may depend on
            // are released below.
            if (SingleItemEvents != null)
            {
                SingleItemEvents.RemoveConnection();
                SingleItemEvents.Dispose();
            }

            if (itemsEvents != null)
            {
                itemsEvents.RemoveConnection();
                itemsEvents.Dispose();
            }

            try
            {
                // ReleaseComObject throws on null, so a folder or namespace that never opened is
                // covered by the empty catch.
                Marshal.ReleaseComObject(oSentItemsFolder);
            }
            catch
            {
            }

            try
            {
                Marshal.ReleaseComObject(oNS);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Shared by the Reply and Reply All ribbon commands; the control's Id is passed on as the
        /// action name.
        /// </summary>
        private void adxRibbonCommandReplyAndReplyAll_OnAction(object sender, IRibbonControl control, bool pressed, ADXCancelEventArgs e)
        {
            blnRibbonButtonClicked = true;
            // A true result cancels the built-in command, so Outlook's own reply does not open as
            // well; false lets it run normally.
            e.Cancel = HandleReplies(control.Id);
        }

        /// <summary>
        /// Returns true only when a qualifying received item was found and a reply could be
        /// created. "Reply" selects Reply() and any other value selects ReplyAll(), which also
        /// picks verb "102" or "103".
        /// </summary>
        internal bool HandleReplies(string sAction)
        {
            bool bResult = false;

            // Clears any inline request left over from an earlier call, so a stale flag cannot
            // convert an unrelated inline response.
            blnReply = false;
            blnReplyAll = false;

            // Null unless exactly one mail item with at least one attachment is selected; this
            // method owns the returned item and releases it below.
            Outlook._MailItem oMailItemReceived = GetReceivedItem();

            if (oMailItemReceived != null)
            {
                Outlook._MailItem oMailItemResponse = null;

                try
                {
                    if (sAction == "Reply")
                    {
                        // This reply is never displayed; it only supplies the recipient list and
                        // subject that Outlook computes for a reply.
                        oMailItemResponse = oMailItemReceived.Reply();
                    }
                    else
                    {
                        oMailItemResponse = oMailItemReceived.ReplyAll();
                    }
                }
                catch
                {
                }

                if (oMailItemResponse != null)
                {
                    // Stored in fields rather than locals because ExplorerInlineResponse reads
                    // them in a later event.
                    oRecipients = oMailItemResponse.Recipients;

                    sSubj = oMailItemResponse.Subject;

                    try
                    {
                        Marshal.ReleaseComObject(oMailItemResponse);
                    }
                    catch
                    {
                    }

                    // "102" for Reply, "103" for Reply All; ConvertMessage stamps this value on
                    // the forward, and ItemAdd parses it back to an int.
                    string sPR_LAST_VERB_EXECUTED = "102";
                    if (sAction == "ReplyAll")
                    {
                        sPR_LAST_VERB_EXECUTED = "103";
                    }

                    string sInspectorOrExplorer = "Explorer";
                    // Checks whether the command came from an open message window or from the main
                    // explorer window.
                    object oAnyObject = this.OutlookApp.ActiveWindow();

                    if (oAnyObject is Outlook.Inspector)
                    {
                        sInspectorOrExplorer = "Inspector";
                    }

                    try
                    {
                        Marshal.ReleaseComObject(oAnyObject);
                    }
                    catch
                    {
                    }

                    // Stays 0 when the registry key or the DisableReadingPaneCompose value is
                    // missing, because unboxing a null value throws and the catch leaves the
                    // default.
                    int iComposeInNewWindow = 0;

                    if (!string.IsNullOrEmpty(sRegPath))
                    {
                        RegistryKey rk = null;

                        try
                        {
                            rk = rkey.OpenSubKey(sRegPath);
                        }
                        catch
                        {
                        }

                        if (rk != null)
                        {
                            try
                            {
                                // The cast succeeds only for a DWORD value; any other type is
                                // ignored and the default of 0 is kept.
                                iComposeInNewWindow = (int)rk.GetValue("DisableReadingPaneCompose");
                            }
                            catch
                            {
                            }

                            try
                            {
                                rk.Close();
                            }
                            catch
                            {
                            }
                        }
                    }

                    // For example, Ctrl+R in the explorer with the reading pane shown and the
                    // value unset gives false, false, true and 0, so this branch is taken.
                    if (!blnRibbonButtonClicked && sInspectorOrExplorer == "Explorer" && blnPreviewPaneVisible && (iComposeInNewWindow == 0)) //+ In-Line Reply via mouse double- or triple-click, or pressing Ctrl+R / Ctrl+Shift+R or using a Quick Step (no iComposeInNewWindow from Inspector)
                    {
                        if (sAction == "Reply")
                        {
                            // These flags hand the request to ExplorerInlineResponse, which acts
                            // only while one of them is set.
                            blnReply = true;
                        }
                        else
                        {
                            blnReplyAll = true;
                        }

                        // Sends Ctrl+F, Outlook's forward shortcut, so the inline response that
                        // opens is a forward carrying the attachments; SendWait blocks until the
                        // keystroke has been processed.
                        SendKeys.SendWait("^(f)");
                    }
                    else //- Outlook is responsible for properly setting properties in Inspector + The Reading Pane is not visible + Reply via Ribbon or keyboard (prop. not set) or when property DisableReadingPaneCompose is set
                    {
                        Outlook._MailItem oForwardMailItem = null;

                        try
                        {
                            // Forward copies the original attachments, which a Reply would drop;
                            // ConvertMessage then gives it the reply's recipients and subject.
                            oForwardMailItem = oMailItemReceived.Forward();
                        }
                        catch
                        {
                        }

                        if (oForwardMailItem != null)
                        {
                            ConvertMessage(oRecipients, sSubj, oMailItemReceived, oForwardMailItem, sPR_LAST_VERB_EXECUTED);

                            // Shows the rebuilt forward in its own window for the user to edit and
                            // send; ItemAdd finishes the work after it is sent.
                            oForwardMailItem.Display(Type.Missing);// + UI For Outlook

                            try
                            {
                                Marshal.ReleaseComObject(oForwardMailItem);
                            }
                            catch
                            {
                            }
                        }
                    }

                    // Set even if Forward failed, so the built-in reply is still cancelled once a
                    // reply could be created.
                    bResult = true;
                }

                try
                {
                    Marshal.ReleaseComObject(oMailItemReceived);
                }
                catch
                {
                }
            }

            // Runs on every call, including calls that found no qualifying item.
            DemoWarning();

            // Cleared here so that a later keyboard or Quick Step reply is not treated as a ribbon
            // click.
            blnRibbonButtonClicked = false;

            return bResult;
        }

        private void DemoWarning()
        {
            // Trace: the counter goes 0, then 1, 2, 3, and 3 resets to 0, so the prompt appears on
            // calls 1, 4, 7 and so on.
            if (DemoWarningsCounter == 0)
            {
                if (MessageBox.Show("You are running a DEMO version of ReplyWithAtt add-in.\rClick OK to buy it now.", "ReplyWithAtt", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation) == DialogResult.OK)
                {
                    // Opens the purchase page in the default browser when the user clicks OK.
                    Process.Start("https://www.vendor.example/replywithatt.shtml#prices");
                }
            }

            DemoWarningsCounter++;
            if (DemoWarningsCounter > 2)
            {
                DemoWarningsCounter = 0;
            }
        }

        /// <summary>
        /// Every COM object obtained here is released before returning, except the mail item that
        /// is handed back to the caller.
        /// </summary>
        private Outlook._MailItem GetReceivedItem()
        {
            Outlook._MailItem oMailItemReceived = null;

            Outlook.Explorer oFolderExplorer = null;

            try
            {
                oFolderExplorer = OutlookApp.ActiveExplorer();
            }
            catch
            {
            }
            if (oFolderExplorer != null)
            {
                Outlook.Selection oExplorerSelection = null;

                try
                {
                    oExplorerSelection = oFolderExplorer.Selection;
                }
                catch
                {
                }

                if (oExplorerSelection != null)
                {
                    // Multi-selection and empty selection both return null, leaving the built-in
                    // command to act.
                    if (oExplorerSelection.Count == 1)
                    {
                        Outlook._MailItem oMailItem = null;

                        try
                        {
                            // Non-mail items such as meetings fail the cast and give null.
                            oMailItem = oExplorerSelection[1] as Outlook._MailItem;
                        }
                        catch
                        {
                        }

                        if (oMailItem != null)
                        {
                            Outlook.Attachments oAttachments = null;

                            try
                            {
                                oAttachments = oMailItem.Attachments;
                            }
                            catch
                            {
                            }

                            if (oAttachments != null)
                            {
                                // Messages without attachments are left to the normal reply, since
                                // forwarding them would gain nothing.
                                if (oAttachments.Count > 0)//+ Received Message has 1+ attachments
                                {
                                    oMailItemReceived = oMailItem;
                                }

                                try
                                {
                                    Marshal.ReleaseComObject(oAttachments);
                                }
                                catch
                                {
                                }
                            }

                            // The mail item is released here only when it is not returned;
                            // otherwise the caller owns it.
                            if (oMailItemReceived == null)
                            {
                                try
                                {
                                    Marshal.ReleaseComObject(oMailItem);
                                }
                                catch
                                {
                                }
                            }
                        }
                    }

                    try
                    {
                        Marshal.ReleaseComObject(oExplorerSelection);
                    }
                    catch
                    {
                    }
                }

                try
                {
                    Marshal.ReleaseComObject(oFolderExplorer);
                }
                catch
                {
                }
            }

            return oMailItemReceived;
        }

        /// <summary>
        /// Rebuilds a forward so it looks like a reply, copying the recipients and subject from the
        /// reply and stamping three custom properties that ItemAdd later reads. Used by both the
        /// windowed path and the inline path.
        /// </summary>
        private void ConvertMessage(Outlook.Recipients oRecipients, string sSubj, Outlook._MailItem oMailItemReceived, Outlook._MailItem oMailItemForward, string sPR_LAST_VERB_EXECUTED)
        {
            Outlook.PropertyAccessor oProp = oMailItemReceived.PropertyAccessor;

            string sPR_INTERNET_MESSAGE_ID = null;

            try
            {
                // Reads the received message's Internet message id so it can be carried on the
                // forward and later written back by ItemAdd.
                sPR_INTERNET_MESSAGE_ID = (string)oProp.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x1035001F");
            }
            catch
            {
            }

            if (oRecipients != null)
            {
                // Each recipient is copied with its address entry and To, Cc or Bcc type; a
                // failure skips only that recipient.
                foreach (Outlook.Recipient oRecipient in oRecipients)
                {
                    try
                    {
                        Outlook.Recipient oRecipientNew = oMailItemForward.Recipients.Add(oRecipient.Name);
                        oRecipientNew.AddressEntry = oRecipient.AddressEntry;
                        oRecipientNew.Type = oRecipient.Type;
                    }
                    catch
                    {
                    }
                }

                try
                {
                    // Resolves the copied addresses in one pass; this runs only when a recipient
                    // list was captured.
                    oMailItemForward.Recipients.ResolveAll();
                }
                catch
                {
                }
            }

            oProp = oMailItemForward.PropertyAccessor;

            byte[] oBytes = null;

            try
            {
                // The forward's value for this binary property is read before the subject changes
                // and written back after it, so the subject change does not alter what the forward
                // carries.
                oBytes = (byte[])oProp.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x00710102");
            }
            catch
            {
            }

            oMailItemForward.Subject = sSubj;

            if (oBytes != null)
            {
                try
                {
                    oProp.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x00710102", oBytes);
                }
                catch
                {
                }
            }

            try
            {
                // Stamps the verb "102" or "103" for ItemAdd to find once the item is in Sent
                // Items.
                oProp.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x6556001E", sPR_LAST_VERB_EXECUTED);
            }
            catch
            {
            }

            try
            {
                // Stores the received item's EntryID so ItemAdd can open it again with
                // GetItemFromID.
                oProp.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x6557001E", oMailItemReceived.EntryID);
            }
            catch
            {
            }

            // Skipped when the message id is missing; ItemAdd then ignores the sent item, because
            // it requires all three stamps.
            if (!String.IsNullOrEmpty(sPR_INTERNET_MESSAGE_ID))
            {
                try
                {
                    oProp.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x6559001E", sPR_INTERNET_MESSAGE_ID);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Set by HandleReplies just before Ctrl+F is sent, and cleared by ExplorerInlineResponse;
        /// at most one of the two is true.
        /// </summary>
        bool blnReply = false;
        bool blnReplyAll = false;
        /// <summary>
        /// Recipients and subject captured from the last reply created by HandleReplies, for reuse
        /// by ExplorerInlineResponse.
        /// </summary>
        Outlook.Recipients oRecipients = null;
        string sSubj = null;
        /// <summary>
        /// Updated on each selection change that is not caused by a ribbon click; HandleReplies
        /// uses it to decide whether an inline reply is possible.
        /// </summary>
        internal bool blnPreviewPaneVisible = false;

        private void adxOutlookAppEvents1_ExplorerSelectionChange(object sender, object explorer)
        {
            // A selection change right after a ribbon click is skipped once, and the flag is reset
            // so later changes are handled.
            if (blnRibbonButtonClicked)
            {
                blnRibbonButtonClicked = false;
            }
            else
            {
                Outlook.Explorer oOutlookExplorer = null;

                try
                {
                    oOutlookExplorer = explorer as Outlook.Explorer;
                }
                catch
                {
                }

                if (oOutlookExplorer != null)
                {
                    // Records whether the reading pane is shown, since inline replies need it.
                    blnPreviewPaneVisible = oOutlookExplorer.IsPaneVisible(Outlook.OlPane.olPreview);

                    Outlook.Selection oExplorerSelection = null;

                    try
                    {
                        oExplorerSelection = oOutlookExplorer.Selection;
                    }
                    catch
                    {
                    }

                    if (oExplorerSelection != null)
                    {
                        if (oExplorerSelection.Count == 1)
                        {
                            object oAny = null;

                            try
                            {
                                oAny = oExplorerSelection[1];
                            }
                            catch
                            {
                            }

                            if (oAny != null)
                            {
                                Outlook._MailItem oMailItem = null;

                                try
                                {
                                    oMailItem = oAny as Outlook._MailItem;
                                }
                                catch
                                {
                                }

                                if (oMailItem != null)
                                {
                                    // Only sent items get the single-item hook. It is replaced
                                    // rather than stacked, so at most one item is connected at a
                                    // time. The hook releases the item it holds when its
                                    // connection is removed.
                                    if (oMailItem.Sent)
                                    {
                                        // Removing the old connection first keeps the hook on a
                                        // single item.
                                        if (SingleItemEvents.IsConnected)
                                        {
                                            SingleItemEvents.RemoveConnection();
                                        }
                                        SingleItemEvents.ConnectTo(oMailItem, true);
                                    }
                                    else
                                    {
                                        try
                                        {
                                            Marshal.ReleaseComObject(oMailItem);
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                                else
                                {
                                    try
                                    {
                                        // Selected items that are not mail items are released
                                        // right away, since nothing holds them.
                                        Marshal.ReleaseComObject(oAny);
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }

                        try
                        {
                            // Released in every case once its single item has been inspected.
                            Marshal.ReleaseComObject(oExplorerSelection);
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Converts the inline response only when HandleReplies requested one through blnReply or
        /// blnReplyAll; any other inline reply or forward passes through unchanged.
        /// </summary>
        private void adxOutlookAppEvents1_ExplorerInlineResponse(object sender, object itemObject)
        {
            if (blnReply || blnReplyAll)
            {
                Outlook._MailItem oMailItem = null;

                try
                {
                    oMailItem = itemObject as Outlook._MailItem;
                }
                catch
                {
                }

                if (oMailItem != null)
                {
                    Outlook.Selection oExplorerSelection = null;

                    try
                    {
                        // The received item is taken again from the current selection, which still
                        // holds the message that HandleReplies checked.
                        Outlook.Explorer oOutlookExplorer = OutlookApp.ActiveExplorer();
                        oExplorerSelection = oOutlookExplorer.Selection;

                        Marshal.ReleaseComObject(oOutlookExplorer);
                    }
                    catch
                    {
                    }

                    if (oExplorerSelection != null)
                    {
                        if (oExplorerSelection.Count == 1)
                        {
                            Outlook._MailItem oMailItemReceived = null;

                            try
                            {
                                oMailItemReceived = oExplorerSelection[1] as Outlook._MailItem;
                            }
                            catch
                            {
                            }

                            if (oMailItemReceived != null)
                            {
                                string sPR_LAST_VERB_EXECUTED = "102";

                                // Ensures blnReplyAll gives "103" and blnReply gives "102",
                                // matching the windowed path.
                                if (!blnReply)
                                {
                                    sPR_LAST_VERB_EXECUTED = "103";
                                }

                                // Applies the recipients and subject captured earlier to the
                                // inline item itself.
                                ConvertMessage(oRecipients, sSubj, oMailItemReceived, oMailItem, sPR_LAST_VERB_EXECUTED);

                                try
                                {
                                    Marshal.ReleaseComObject(oMailItemReceived);
                                }
                                catch
                                {
                                }
                            }
                        }

                        try
                        {
                            Marshal.ReleaseComObject(oExplorerSelection);
                        }
                        catch
                        {
                        }
                    }

                    try
                    {
                        Marshal.ReleaseComObject(oMailItem);
                    }
                    catch
                    {
                    }

                    // Counted only when the inline item is a mail item.
                    DemoWarning();
                }

                // Both flags are cleared even if conversion failed, so the request is handled
                // once.
                blnReply = false;
                blnReplyAll = false;
            }
        }

        /// <summary>
        /// Both ribbon commands repurpose the built-in Reply and ReplyAll controls on the explorer
        /// and read-mail ribbons and share one handler; HandleShortcuts is turned on, and the
        /// startup and shutdown events are wired here.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            this.adxRibbonCommandReplyAll = new ADXRibbonCommand(this.components);
            this.adxOutlookAppEvents1 = new ADXOutlookAppEvents(this.components);
            this.adxRibbonCommandReply = new ADXRibbonCommand(this.components);
            //
            // adxRibbonCommandReplyAll
            //
            this.adxRibbonCommandReplyAll.Id = "adxRibbonCommand_23eb2f9e5f5248da8b479e7accae3a25";
            this.adxRibbonCommandReplyAll.IdMso = "ReplyAll";
            this.adxRibbonCommandReplyAll.Ribbons = ADXRibbons.msrOutlookMailRead | ADXRibbons.msrOutlookExplorer;
            this.adxRibbonCommandReplyAll.OnAction += new ADXRibbonCommand_EventHandler(this.adxRibbonCommandReplyAndReplyAll_OnAction);
            //
            // adxOutlookAppEvents1
            //
            this.adxOutlookAppEvents1.ExplorerSelectionChange += new ADXOlExplorer_EventHandler(this.adxOutlookAppEvents1_ExplorerSelectionChange);
            this.adxOutlookAppEvents1.ExplorerInlineResponse += new ADXOlExplorerInlineResponse_EventHandler(this.adxOutlookAppEvents1_ExplorerInlineResponse);
            //
            // adxRibbonCommandReply
            //
            this.adxRibbonCommandReply.Id = "adxRibbonCommand_23eb2f9e5f5248da8b479e7accae3a25";
            this.adxRibbonCommandReply.IdMso = "Reply";
            this.adxRibbonCommandReply.Ribbons = ADXRibbons.msrOutlookMailRead | ADXRibbons.msrOutlookExplorer;
            this.adxRibbonCommandReply.OnAction += new ADXRibbonCommand_EventHandler(this.adxRibbonCommandReplyAndReplyAll_OnAction);
            //
            // AddinModule
            //
            this.AddinName = "ReplyWithAtt";
            this.Description = "This add-in allows you to reply to a message and include the original attachment.";
            this.HandleShortcuts = true;
            this.SupportedApps = ADXOfficeHostApp.ohaOutlook;
            this.AddinInitialize += new ADXEvents_EventHandler(this.AddinModule_AddinInitialize);
            this.AddinStartupComplete += new ADXEvents_EventHandler(this.AddinModule_AddinStartupComplete);
            this.AddinBeginShutdown += new ADXEvents_EventHandler(this.AddinModule_AddinBeginShutdown);
        }
    }

    /// <summary>
    /// Sent Items watcher that completes a conversion once the rebuilt forward has been sent.
    /// </summary>
    public class OutlookItemsEventsClass1 : ADXOutlookItemsEvents
    {
        public OutlookItemsEventsClass1(AddinExpress.MSO.ADXAddinModule module)
            : base(module)
        {
        }

        /// <summary>
        /// When a forward stamped by ConvertMessage reaches Sent Items, opens the received message
        /// by the stored EntryID and writes three properties to it. Sent items without the stamps
        /// are ignored.
        /// </summary>
        public override void ItemAdd(object item, object sourceFolder)
        {
            if (item is Outlook._MailItem)
            {
                Outlook._MailItem oMailItem = null;

                try
                {
                    oMailItem = item as Outlook._MailItem;
                }
                catch
                {
                }

                if (oMailItem != null)
                {
                    Outlook.PropertyAccessor oProp = oMailItem.PropertyAccessor;

                    string sPR_LAST_VERB_EXECUTED = null;
                    try
                    {
                        sPR_LAST_VERB_EXECUTED = (string)oProp.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x6556001E");
                    }
                    catch
                    {
                    }

                    string sEntryIDReceived = null;
                    try
                    {
                        sEntryIDReceived = (string)oProp.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x6557001E");
                    }
                    catch
                    {
                    }

                    string sPR_INTERNET_MESSAGE_ID = null;
                    try
                    {
                        sPR_INTERNET_MESSAGE_ID = (string)oProp.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x6559001E");
                    }
                    catch
                    {
                    }

                    // Acts only on items this add-in converted: it stamped the received item's
                    // EntryID, a verb of "102" or "103", and the source message's Internet
                    // message id onto the forward before it was sent. Any other sent
                    // mail lacks at least one of these and is left alone.
                    if (!String.IsNullOrEmpty(sEntryIDReceived) && (sPR_LAST_VERB_EXECUTED == "102" || sPR_LAST_VERB_EXECUTED == "103") && !String.IsNullOrEmpty(sPR_INTERNET_MESSAGE_ID))
                    {
                        Outlook._MailItem oMailItemReceived = null;

                        try
                        {
                            // Throws if oNS is null or the EntryID no longer resolves; the empty
                            // catch then skips the update.
                            oMailItemReceived = AddinModule.CurrentInstance.oNS.GetItemFromID(sEntryIDReceived) as Outlook._MailItem;
                        }
                        catch
                        {
                        }

                        if (oMailItemReceived != null)
                        {

                            try
                            {
                                oProp = oMailItemReceived.PropertyAccessor;

                                // The value is written exactly as given; the next two lines write
                                // the stored verb and message id.
                                oProp.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x10800003", 261);
                                // The parse cannot fail, because the guard above allows only "102"
                                // or "103".
                                oProp.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x10810003", int.Parse(sPR_LAST_VERB_EXECUTED));
                                oProp.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x1042001F", sPR_INTERNET_MESSAGE_ID);

                                // Save persists the three properties; if any write fails, the
                                // catch skips Save, so no partial save happens.
                                oMailItemReceived.Save();
                            }
                            catch
                            {
                            }

                            try
                            {
                                Marshal.ReleaseComObject(oMailItemReceived);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
        }

        public override void ItemChange(object item, object sourceFolder)
        {
        }

        public override void ItemRemove(object sourceFolder)
        {
        }

        public override void BeforeFolderMove(object moveTo, object sourceFolder, ADXCancelEventArgs e)
        {
        }

        public override void BeforeItemMove(object item, object moveTo, object sourceFolder, ADXCancelEventArgs e)
        {
        }
    }
}
