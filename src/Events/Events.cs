/*
 * Prism pub-sub events: one carries the view component type that changed, the other carries a
 * payload pairing the publishing sender with the new preview settings.
 */
using Prism.Events;
using Sage.PL.RMK.ApplicationLayer.ViewModels;

namespace Sage.PL.RMK.ApplicationLayer.Events
{
    public class ComponentChangedEvent : PubSubEvent<RmkViewComponentType> { }

    public class PreviewSettingsChangedEventHandler : PubSubEvent<PreviewSettingsChangedArgs> { }
    public class PreviewSettingsChangedArgs
    {
        public PreviewSettingsChangedArgs(object sender, PreviewSettingsDto previewSettings)
        {
            this.Sender = sender;
            this.PreviewSettings = previewSettings;
        }

        public object Sender { get; }
        public PreviewSettingsDto PreviewSettings { get; }
    }
}
