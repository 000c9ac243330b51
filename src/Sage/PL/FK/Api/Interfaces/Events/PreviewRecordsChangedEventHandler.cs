/*
 * A Prism publish/subscribe event signalling that preview records changed; its arguments carry
 * only the publishing object.
 */
using Prism.Events;

namespace Sage.PL.FK.Api.Interfaces.Events
{
    public class PreviewRecordsChangedEventHandler : PubSubEvent<PreviewRecordsChangedArgs>
    {
    }

    public class PreviewRecordsChangedArgs
    {
        public object Sender { get; }

        public PreviewRecordsChangedArgs(object sender)
        {
            this.Sender = sender;
        }
    }
}
