/*
 * Hands Outlook's Reply and Reply All on the connected mail to the add-in module's HandleReplies,
 * naming the command, and cancels Outlook's own response when it returns true.
 */
using AddinExpress.MSO;

namespace ReplyWithAtt
{
    public class OutlookItemEventsClass1 : ADXOutlookItemEvents
    {
        public OutlookItemEventsClass1(AddinExpress.MSO.ADXAddinModule module)
            : base(module)
        {
        }

        public override void ProcessReply(object response, ADXCancelEventArgs e)
        {
            e.Cancel = AddinModule.CurrentInstance.HandleReplies("Reply");
        }

        public override void ProcessReplyAll(object response, ADXCancelEventArgs e)
        {
            e.Cancel = AddinModule.CurrentInstance.HandleReplies("ReplyAll");
        }
    }
}
